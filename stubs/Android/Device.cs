// The stand-in device's working parts, shared by the device program (stubs/Device) and the tests:
// the UI thread's looper, the activity stack and the dialogs on screen, the app's resources and
// manifest, the user's hands (tap, type, Search, menu, Back) and the screen as text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Android.Host
{
    public static class Device
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        static Looper _looper;
        static Assembly _app;
        static Type _resource;

        public static readonly List<Activity> Activities = new List<Activity>();
        internal static readonly List<AlertDialog> Dialogs = new List<AlertDialog>();
        /// <summary>Toasts, what is handed to the system, HockeyApp events and crashes, as they happen.</summary>
        public static readonly List<string> Log = new List<string>();
        public static Action<string> Output;
        internal static string PackageName;
        internal static PackageInfo Package;

        public static Activity Top => Activities.LastOrDefault();
        public static bool Running => Activities.Count > 0;
        static AlertDialog TopDialog => Dialogs.LastOrDefault(d => d.Context == Top);

        /// <summary>A folder of this machine set by an environment variable, by default under the temp folder.</summary>
        public static string Folder(string variable, string name) =>
            System.Environment.GetEnvironmentVariable(variable) ?? Path.Combine(Path.GetTempPath(), "android-standin", name);

        /// <summary>Starts the app's MainLauncher activity, or the activity the intent names.</summary>
        public static void Start(Assembly app, Intent intent = null)
        {
            _app = app;
            _resource = app.GetType(app.GetCustomAttribute<ResourceDesignerAttribute>().FullName);
            var manifest = XElement.Load(Resource("AndroidManifest.xml"));
            PackageName = (string)manifest.Attribute("package");
            Package = new PackageInfo { VersionCode = (int)manifest.Attribute(AndroidNs + "versionCode"), VersionName = (string)manifest.Attribute(AndroidNs + "versionName") };
            Activities.Clear();
            Dialogs.Clear();
            lock (Log)
            {
                Log.Clear();
            }
            _looper = new Looper();
            if (intent == null)
            {
                intent = new Intent(Application.Context, app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)) { Action = Intent.ActionMain };
                intent.Categories.Add(Intent.CategoryLauncher);
            }
            Post(() => Launch(intent, 0));
        }

        public static void Report(string line)
        {
            lock (Log)
            {
                Log.Add(line);
            }
            Output?.Invoke(line);
        }

        /// <summary>Runs the UI loop until done holds; false when the time ran out first.</summary>
        public static bool RunUntil(Func<bool> done, int timeoutMs = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                RunOne(20);
            }
            return true;
        }

        /// <summary>Runs the UI loop until nothing has come to it for idleMs (30 s at most).</summary>
        public static void RunUntilIdle(int idleMs = 500)
        {
            var idle = Stopwatch.StartNew();
            var clock = Stopwatch.StartNew();
            while (idle.ElapsedMilliseconds < idleMs && clock.ElapsedMilliseconds < 30000)
            {
                if (RunOne(20))
                {
                    idle.Restart();
                }
            }
        }

        public static bool WaitFor(string text, int timeoutMs = 30000) => RunUntil(() => Screen().Contains(text), timeoutMs);

        static bool RunOne(int timeoutMs)
        {
            if (!_looper.Queue.TryTake(out var work, timeoutMs))
            {
                return false;
            }
            Do(work);
            return true;
        }

        /// <summary>Runs work on the UI thread; an exception that escapes it is the app's crash.</summary>
        static void Do(Action work)
        {
            SynchronizationContext.SetSynchronizationContext(_looper);
            try
            {
                work();
            }
            catch (Exception ex)
            {
                // The exception is only logged and the loop goes on, whereas on Android an
                // uncaught exception on the main thread ends the app's process.
                Report("Crash: " + ex);
            }
        }

        static void Post(Action work) => _looper.Post(_ => work(), null);

        /// <summary>The N-th view on screen with that id on top (the topmost dialog, else the activity); waits 30 s at most.</summary>
        public static View Find(string id, int n = 1)
        {
            View found = null;
            if (!RunUntil(() => (found = (TopDialog?.Root ?? Top?.Content)?.Tree(true).Where(v => v.Id != 0 && Name("Id", v.Id) == id).Skip(n - 1).FirstOrDefault()) != null))
            {
                throw new InvalidOperationException("No view " + id + (n > 1 ? " #" + n : "") + " on the screen");
            }
            return found;
        }

        public static void Tap(string id, int n = 1)
        {
            var view = Find(id, n);
            Do(view.Tap);
        }

        /// <summary>Presses the positive or negative button of the dialog on top.</summary>
        public static void Press(DialogButtonType which)
        {
            Button button = null;
            if (!RunUntil(() => (button = TopDialog?.Buttons[-1 - (int)which]) != null))
            {
                throw new InvalidOperationException("No dialog with a " + which + " button on the screen");
            }
            Do(button.Tap);
        }

        public static void Type(string id, string text)
        {
            var view = (TextView)Find(id);
            Do(() =>
            {
                view.RequestFocus();
                view.Text = text;
            });
        }

        /// <summary>The keyboard's Search action on a text field.</summary>
        public static void Search(string id)
        {
            var view = (TextView)Find(id);
            Do(() => view.OnEditorAction(ImeAction.Search));
        }

        /// <summary>Chooses an options-menu item by id name; "home" is the Up button.</summary>
        public static void Menu(string id)
        {
            RunUntil(() => Top?.Menu != null);
            var item = id == "home" ? new MenuItem(Android.Resource.Id.Home, null) : ((Menu)Top?.Menu)?.Items.FirstOrDefault(i => Name("Id", i.ItemId) == id);
            if (item == null)
            {
                throw new InvalidOperationException("No menu item " + id);
            }
            Do(() => Top.OnOptionsItemSelected(item));
        }

        /// <summary>The Back key: to the dialog on top (its key listener, else it closes if cancelable), else the activity.</summary>
        public static void Back() => Do(() =>
        {
            var dialog = TopDialog;
            if (dialog == null)
            {
                Top?.OnBackPressed();
                return;
            }
            var listener = dialog.KeyListener;
            if (listener != null)
            {
                var down = listener.OnKey(dialog, Keycode.Back, new KeyEvent(KeyEventActions.Down, Keycode.Back));
                if (listener.OnKey(dialog, Keycode.Back, new KeyEvent(KeyEventActions.Up, Keycode.Back)) || down)
                {
                    return;
                }
            }
            if (dialog.Cancelable)
            {
                dialog.Dismiss();
            }
        });

        /// <summary>The top activity's title and views, list rows numbered, then its dialogs.</summary>
        public static string Screen()
        {
            var top = Top;
            if (top == null)
            {
                return "(the app has ended)\n";
            }
            var screen = new StringBuilder("== " + ((top as AppCompatActivity)?.SupportActionBar?.Title ?? top.GetType().GetCustomAttribute<ActivityAttribute>()?.Label) + " ==\n");
            Print(screen, top.Content, "");
            foreach (var dialog in Dialogs.Where(d => d.Context == top).ToList())
            {
                screen.Append("-- dialog: " + dialog.Title + "\n");
                if (dialog.Message != null)
                {
                    screen.Append(dialog.Message + "\n");
                }
                Print(screen, dialog.Root, "  ");
                screen.Append(string.Join(" ", dialog.Buttons.Where(b => b != null).Select(Describe)) + "\n");
            }
            return screen.ToString();
        }

        static void Print(StringBuilder screen, View view, string indent)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                return;
            }
            var line = Describe(view);
            if (line != "")
            {
                screen.Append(indent + line + "\n");
            }
            var row = 0;
            foreach (var child in (view as ViewGroup)?.Children.ToList() ?? new List<View>())
            {
                if (view is ListView list && !list.Headers.Contains(child))
                {
                    screen.Append(indent + "row " + ++row + ":\n");
                    Print(screen, child, indent + "  ");
                }
                else
                {
                    Print(screen, child, indent);
                }
            }
        }

        static string Describe(View view)
        {
            var parts = new List<string>();
            if (view.Id != 0)
            {
                parts.Add(Name("Id", view.Id));
            }
            if (view is TextView text && text.Text != "")
            {
                parts.Add(view is Button ? "[" + text.Text + "]" : "\"" + text.Text + "\"");
            }
            if (view is CompoundButton compound)
            {
                parts.Add(compound.Checked ? "(on)" : "(off)");
            }
            if (view is ImageView image && image.Image != null)
            {
                parts.Add("<" + image.Image + ">");
            }
            if (view is ProgressBar progress)
            {
                parts.Add(progress.Indeterminate ? "(busy)" : "(" + progress.Progress + "%)");
            }
            if (parts.Count > 0 && !view.Enabled)
            {
                parts.Add("(disabled)");
            }
            return string.Join(" ", parts);
        }

        internal static void StartActivity(Intent intent)
        {
            if (intent.Component == null)
            {
                // An intent with no component is only logged and never resolved, where Android
                // hands it to a matching app or throws ActivityNotFoundException when there is
                // none.
                Report("System opens: " + intent.Action + " " + intent.Data + (intent.Type == null ? "" : " (" + intent.Type + ")"));
                return;
            }
            // The new activity always goes on top, whatever its LaunchMode, so SingleTop never
            // reuses the top instance through OnNewIntent as on Android, and the activity it
            // covers gets no OnPause.
            Post(() => Launch(intent, Activities.Count));
        }

        static void Launch(Intent intent, int index)
        {
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            Activities.Insert(index, activity);
            activity.OnCreate(null);
            if (!activity.Finished)
            {
                activity.OnStart();
                activity.OnResume();
                activity.OnCreateOptionsMenu(activity.Menu = new Menu());
            }
        }

        /// <summary>The activity leaves the stack with its dialogs; the one below resumes, or a new one takes its place.</summary>
        internal static void Finish(Activity activity, bool recreate)
        {
            if (activity.Finished)
            {
                return;
            }
            activity.Finished = true;
            Post(() =>
            {
                var index = Activities.IndexOf(activity);
                Activities.Remove(activity);
                // OnDestroy runs without OnPause or OnStop before it, unlike Android.
                activity.OnDestroy();
                Dialogs.RemoveAll(d => d.Context == activity);
                if (recreate)
                {
                    Launch(activity.Intent, index);
                }
                else if (index == Activities.Count)
                {
                    // The activity below gets only OnResume, where Android calls OnRestart,
                    // OnStart and then OnResume.
                    Top?.OnResume();
                }
            });
        }

        internal static int Id(string name) => (int)_resource.GetNestedType("Id").GetField(name).GetRawConstantValue();

        internal static string Name(string group, int id) => _resource.GetNestedType(group).GetFields().FirstOrDefault(f => (int)f.GetRawConstantValue() == id)?.Name;

        /// <summary>A layout or menu resource of the app, by its id.</summary>
        internal static XElement Xml(string folder, int id) => XElement.Load(Resource("." + folder + "." + Name(folder == "layout" ? "Layout" : "Menu", id) + "."));

        static Stream Resource(string part) => _app.GetManifestResourceStream(_app.GetManifestResourceNames().First(n => n.Contains(part)));

        sealed class Looper : SynchronizationContext
        {
            internal readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state) => Queue.Add(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
