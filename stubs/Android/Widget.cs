// Stand-in for the Android widgets and support widgets that the app calls (Android.Widget,
// Android.Support.V7.Widget), written from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    public enum ChoiceMode
    {
        Single = 1,
    }

    public enum ToastLength
    {
        Short,
        Long,
    }

    public class TextView : View
    {
        string _text = "";

        /// <summary>Null reads back as ""; every set is a change that AfterTextChanged hears.</summary>
        public string Text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs());
            }
        }

        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        internal void OnEditorAction(ImeAction action) => EditorAction?.Invoke(this, new EditorActionEventArgs(action));

        public class EditorActionEventArgs : EventArgs
        {
            internal EditorActionEventArgs(ImeAction actionId)
            {
                ActionId = actionId;
            }

            public ImeAction ActionId { get; }
            public bool Handled { get; set; }
        }
    }

    public class EditText : TextView
    {
    }

    public class Button : TextView
    {
        public Button()
        {
            Clickable = true;
        }
    }

    public class CompoundButton : Button
    {
        bool _checked;

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked != value)
                {
                    _checked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            internal CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class ImageView : View
    {
        /// <summary>What the view shows: a drawable's name, or the image a loader put in.</summary>
        internal string Image;

        public void SetImageResource(int resId) => Image = Device.Name("Drawable", resId);
    }

    public class ImageButton : ImageView
    {
        public ImageButton()
        {
            Clickable = true;
        }
    }

    public class ProgressBar : View
    {
        public bool Indeterminate { get; set; }
        public int Progress { get; set; }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        internal event Action Changed;

        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    /// <summary>Its children are its header views, then a row from the adapter for each item.</summary>
    public class ListView : ViewGroup
    {
        internal readonly List<View> Headers = new List<View>();
        BaseAdapter _adapter;

        public ChoiceMode ChoiceMode { get; set; }
        public bool ItemsCanFocus { get; set; }

        public BaseAdapter Adapter
        {
            get => _adapter;
            set
            {
                if (_adapter != null)
                {
                    _adapter.Changed -= Refresh;
                }
                _adapter = value;
                // A null adapter throws NullReferenceException in this stub; Android accepts null
                // and shows no items.
                _adapter.Changed += Refresh;
                Refresh();
            }
        }

        public void AddHeaderView(View v, Java.Lang.Object data, bool isSelectable)
        {
            Headers.Add(v);
            Refresh();
        }

        /// <summary>
        /// Does nothing here; Android selects the first item after the header views.
        /// </summary>
        public void SetSelectionAfterHeaderView()
        {
        }

        void Refresh()
        {
            Children.Clear();
            // Every row is built at once with no convertView to reuse, unlike Android, which makes
            // views only for visible rows and recycles them.
            foreach (var view in Headers.Concat(Enumerable.Range(0, _adapter?.Count ?? 0).Select(i => _adapter.GetView(i, null, this))).ToList())
            {
                AddView(view);
            }
        }
    }

    public class Toast
    {
        readonly string _text;

        Toast(string text)
        {
            _text = text;
        }

        /// <summary>
        /// The duration is ignored and SetGravity does nothing; Show only reports the text instead
        /// of displaying it for a time.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset)
        {
        }

        public void Show() => Device.Report("Toast: " + _text);
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
    }

    public class SwitchCompat : Android.Widget.CompoundButton
    {
    }
}
