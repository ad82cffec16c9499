// Stand-in for Android's activities and application and the support library's AppCompat
// activity, action bar and alert dialog (Android.App, Android.Support.V7.App), written from the
// app's calls. The activity stack and the dialogs on screen are kept by Android.Host.Device.
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public bool HardwareAccelerated { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
        }

        public string[] Categories { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        internal View Content;
        internal IMenu Menu;
        internal bool Finished;

        public Intent Intent { get; internal set; }
        public bool IsTaskRoot => Device.Activities.FirstOrDefault() == this;
        public Application Application => (Application)Application.Context;
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public MenuInflater MenuInflater => new MenuInflater();
        public View CurrentFocus => Content?.Focused;

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed() => Finish();

        public void SetContentView(int layoutResID) => Content = LayoutInflater.Inflate(layoutResID, null);

        public T FindViewById<T>(int id) where T : View => Content?.FindViewById<T>(id);

        public void Finish() => Device.Finish(this, false);

        /// <summary>
        /// Finishes every activity on the stack, including any above this one, whereas Android
        /// finishes only this activity and those below it in its task that share its affinity.
        /// </summary>
        public void FinishAffinity()
        {
            foreach (var activity in Device.Activities.ToList())
            {
                activity.Finish();
            }
        }

        /// <summary>
        /// The new instance takes the same place on the stack and gets a null Bundle in OnCreate,
        /// whereas Android passes it the state saved before recreating.
        /// </summary>
        public void Recreate() => Device.Finish(this, true);
    }
}

namespace Android.Support.V7.App
{
    using Android.App;

    public class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; private set; }

        /// <summary>
        /// The toolbar is ignored, and the bar's Title starts null rather than taking the
        /// activity's label as Android's bar does.
        /// </summary>
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar) => SupportActionBar = new ActionBar();
    }

    public class ActionBar
    {
        public string Title { get; set; }

        public void SetDisplayShowHomeEnabled(bool showHome)
        {
        }

        public void SetDisplayUseLogoEnabled(bool useLogo)
        {
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
        }

        public void SetLogo(int resId)
        {
        }
    }

    public class AlertDialog : Java.Lang.Object, IDialogInterface
    {
        internal readonly Context Context;
        internal readonly ViewGroup Root = new ViewGroup();
        internal readonly Button[] Buttons = new Button[2];
        internal string Title;
        internal string Message;
        internal bool Cancelable = true;
        internal IDialogInterfaceOnKeyListener KeyListener;

        AlertDialog(Context context)
        {
            Context = context;
        }

        public event EventHandler DismissEvent;

        public bool IsShowing { get; private set; }
        public Window Window { get; } = new Window();

        public void SetCancelable(bool flag) => Cancelable = flag;

        public void SetOnKeyListener(IDialogInterfaceOnKeyListener onKeyListener) => KeyListener = onKeyListener;

        /// <summary>
        /// A neutral button (-3) maps to index 2 and throws here, where Android returns null for a
        /// button the dialog does not have.
        /// </summary>
        public Button GetButton(int whichButton) => Buttons[-1 - whichButton];

        public void Show()
        {
            if (!IsShowing)
            {
                IsShowing = true;
                Device.Dialogs.Add(this);
            }
        }

        public void Dismiss()
        {
            if (IsShowing)
            {
                IsShowing = false;
                Device.Dialogs.Remove(this);
                DismissEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>A press runs the listener and dismisses, unless the app put its own Click on the button.</summary>
        void SetButton(int index, string text, EventHandler<DialogClickEventArgs> handler)
        {
            Buttons[index] = new Button { Context = Context, Text = text };
            Buttons[index].DefaultClick = () =>
            {
                handler?.Invoke(this, new DialogClickEventArgs());
                Dismiss();
            };
        }

        public class Builder
        {
            readonly AlertDialog _dialog;

            public Builder(Context context)
            {
                _dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                _dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                _dialog.Message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                _dialog.Root.AddView(view);
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                _dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.SetButton(0, text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.SetButton(1, text, handler);
                return this;
            }

            /// <summary>
            /// Each call returns the same dialog, whereas Android's Builder makes a new dialog on
            /// every Create.
            /// </summary>
            public AlertDialog Create() => _dialog;
        }
    }
}
