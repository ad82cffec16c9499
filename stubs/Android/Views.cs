// Stand-in for Android's views, inflaters, menus, windows, input events and graphics that the app
// calls (Android.Views, Android.Views.InputMethods, Android.Text, Android.Graphics), written from
// the app's calls. Layouts and menus are read from the app's own resource files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.OS;

namespace Android.Graphics
{
    public struct Color
    {
        readonly uint _argb;

        Color(uint argb)
        {
            _argb = argb;
        }

        public static Color Orange => new Color(0xFFFFA500);
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public class LightingColorFilter : ColorFilter
    {
        /// <summary>
        /// Both colours are ignored in this stub; Android's LightingColorFilter multiplies each
        /// pixel's RGB by mul and then adds add.
        /// </summary>
        public LightingColorFilter(Color mul, Color add)
        {
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left { get; set; }
        public int Top { get; set; }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        /// <summary>
        /// Alpha and colour filter are dropped in this stub; on Android they change how the
        /// drawable is drawn.
        /// </summary>
        public void SetAlpha(int alpha)
        {
        }

        public void SetColorFilter(ColorFilter cf)
        {
        }
    }
}

namespace Android.Text
{
    public class AfterTextChangedEventArgs : EventArgs
    {
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Search = 3,
    }

    [Flags]
    public enum HideSoftInputFlags
    {
        NotAlways = 2,
    }

    /// <summary>The device has no soft keyboard: hiding it always succeeds.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        Right = 5,
        Top = 48,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        NotFocusable = 8,
        AltFocusableIm = 131072,
    }

    public enum MotionEventActions
    {
        Down,
        Up,
    }

    public enum KeyEventActions
    {
        Down,
        Up,
    }

    public enum Keycode
    {
        Back = 4,
    }

    public class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action)
        {
            Action = action;
        }

        public MotionEventActions Action { get; }
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public class Window : Java.Lang.Object
    {
        public void ClearFlags(WindowManagerFlags flags)
        {
        }

        public void SetGravity(GravityFlags gravity)
        {
        }
    }

    public class View : Java.Lang.Object
    {
        EventHandler _click;
        View _focused;

        public int Id { get; set; }
        public Context Context { get; internal set; }
        public ViewGroup Parent { get; internal set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public Drawable Background { get; } = new Drawable();
        /// <summary>
        /// Always null in this stub; on Android a view attached to a window returns that window's
        /// token.
        /// </summary>
        public IBinder WindowToken => null;
        internal Action DefaultClick;

        /// <summary>As on Android, a click listener makes the view clickable.</summary>
        public event EventHandler Click
        {
            add
            {
                _click += value;
                Clickable = true;
            }
            remove => _click -= value;
        }

        public event EventHandler<TouchEventArgs> Touch;

        internal View Root => Parent == null ? this : Parent.Root;

        /// <summary>The focused view of the window whose root this view is.</summary>
        internal View Focused => _focused;

        public T FindViewById<T>(int id) where T : View => (T)Tree().FirstOrDefault(v => v.Id == id);

        /// <summary>This view and the views inside it; with shown, only those on the screen.</summary>
        internal virtual IEnumerable<View> Tree(bool shown = false)
        {
            if (!shown || Visibility == ViewStates.Visible)
            {
                yield return this;
            }
        }

        public bool RequestFocus()
        {
            Root._focused = this;
            return true;
        }

        public void ClearFocus()
        {
            if (Root._focused == this)
            {
                Root._focused = null;
            }
        }

        public virtual bool PerformClick()
        {
            if (_click == null)
            {
                DefaultClick?.Invoke();
                return DefaultClick != null;
            }
            _click(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// A tap: Touch Down and Up go to a view with Touch handlers; unhandled, a clickable view
        /// clicks when enabled; a view that is neither hands the tap to its parent.
        /// </summary>
        internal void Tap()
        {
            for (var view = this; view != null; view = view.Parent)
            {
                if (view.Touch != null)
                {
                    view.Touch(view, new TouchEventArgs(MotionEventActions.Down));
                    var up = new TouchEventArgs(MotionEventActions.Up);
                    view.Touch(view, up);
                    if (up.Handled)
                    {
                        return;
                    }
                }
                if (view.Clickable)
                {
                    if (view.Enabled)
                    {
                        view.PerformClick();
                    }
                    return;
                }
            }
        }

        public void Invalidate()
        {
        }

        /// <summary>
        /// This stub leaves r unchanged and returns true; Android fills r with the visible area,
        /// returning false if none shows.
        /// </summary>
        public bool GetGlobalVisibleRect(Rect r) => true;

        public class TouchEventArgs : EventArgs
        {
            internal TouchEventArgs(MotionEventActions action)
            {
                Event = new MotionEvent(action);
            }

            public MotionEvent Event { get; }
            public bool Handled { get; set; }
        }
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        internal void AddView(View child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        internal override IEnumerable<View> Tree(bool shown = false)
        {
            if (shown && Visibility != ViewStates.Visible)
            {
                yield break;
            }
            yield return this;
            foreach (var view in Children.ToList().SelectMany(c => c.Tree(shown)))
            {
                yield return view;
            }
        }
    }

    public class LayoutInflater
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Context _context;

        internal LayoutInflater(Context context)
        {
            _context = context;
        }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Build(Device.Xml("layout", resource));
            // With a null root this stub throws NullReferenceException, where Android skips
            // attaching and returns the inflated view.
            if (attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        /// <summary>Element name to view class (a container of another name is a plain ViewGroup).</summary>
        View Build(XElement element)
        {
            var name = element.Name.LocalName.Split('.').Last();
            var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(View).IsAssignableFrom(t)) ?? typeof(ViewGroup);
            var view = (View)Activator.CreateInstance(type);
            view.Context = _context;
            string Attribute(string attribute) => (string)element.Attribute(AndroidNs + attribute);
            if (Attribute("id") is string id)
            {
                view.Id = Device.Id(id.Substring(id.IndexOf('/') + 1));
            }
            if (Attribute("text") is string text && view is Android.Widget.TextView textView)
            {
                // The attribute is set as written; Android would resolve a reference such as
                // @string/name to its text.
                textView.Text = text;
            }
            if (Attribute("visibility") is string visibility)
            {
                // Only visible and gone parse here, so invisible, which Android accepts, throws
                // ArgumentException.
                view.Visibility = (ViewStates)Enum.Parse(typeof(ViewStates), visibility, true);
            }
            view.Enabled = Attribute("enabled") != "false";
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Build(child));
            }
            return view;
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        Drawable Icon { get; }
    }

    class Menu : IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    class MenuItem : IMenuItem
    {
        internal MenuItem(int id, Drawable icon)
        {
            ItemId = id;
            Icon = icon;
        }

        public int ItemId { get; }
        public Drawable Icon { get; }
    }

    public class MenuInflater
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (var item in Device.Xml("menu", menuRes).Elements("item"))
            {
                // Only id and icon are read; an item without android:id throws here, whereas
                // Android allows it, and the icon is a blank Drawable, not the resource.
                var id = (string)item.Attribute(AndroidNs + "id");
                var icon = item.Attribute(AndroidNs + "icon") == null ? null : new Drawable();
                ((Menu)menu).Items.Add(new MenuItem(Device.Id(id.Substring(id.IndexOf('/') + 1)), icon));
            }
        }
    }
}
