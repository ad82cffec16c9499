/*
 * Shows the task list for an entered code, built from JSON handed in through the launching intent.
 * OnCreate sets up the toolbar and list view. ProcessInitLogic then reads the "Config" and
 * "Options" extras, fills the header text, wires the filter box and builds the TasksListAdapter.
 * It then shows up to two timed dialogs, one after the other. The filter text is kept in default
 * shared preferences and reorders the list only in test mode; otherwise the clear button blanks it
 * and shows an upgrade prompt. Back and the toolbar Home button both ask for confirmation and
 * cancel all web clients on the application object before finishing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Zenlanor.Adapter;
using Zenlanor.App;
using Zenlanor.Items;
using Zenlanor.Tools;
using Java.IO;
using Java.Lang;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Square.Picasso;
using File = Java.IO.File;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Uri = Android.Net.Uri;
using HockeyApp;

namespace Zenlanor
{
    /// <summary>
    /// The listed ConfigurationChanges make the system call OnConfigurationChanged instead of
    /// recreating the activity on rotation, resize or keyboard changes, so the built list and any
    /// open dialog survive. SingleTop reuses an instance already on top of the stack rather than
    /// stacking another.
    /// </summary>
    [Activity(Label = "Tasks", 
        Name = "com.aot.zenlanor.Tasks", 
        Exported = false, 
        AlwaysRetainTaskState = true, 
        HardwareAccelerated = false, 
        LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.KeyboardHidden)]
    public class TasksActivity : AppCompatActivity
    {
        /// <summary>
        /// Shared by the Back and toolbar Home confirmation dialogs so both ask the same question.
        /// </summary>
        private string _goBackTitle = "Enter a new Code";
        private string _goBackMessage = "Are you sure you want to enter a new code? The current state will be deleted.";

        /// <summary>
        /// Assigned in OnCreate before ProcessInitLogic runs, which relies on it being set.
        /// </summary>
        private ListView _listView;
        private IParcelable _state;


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // First check to see if this is not really the first activity to be run.
            // If so, then just quietly close down this extra instance and go back to the
            // activity that was already active. Don't want it to look like we have multiple
            // windows open for the same thing. Results in a linked list of tasks/activities 
            // to back up through each time the user pressed Back and you don't want that.
            if (!IsTaskRoot && Intent.HasCategory(Intent.CategoryLauncher) && Intent.Action != null && Intent.Action.Equals(Intent.ActionMain))
            {
                // Returning here skips all setup below, so the duplicate instance never parses
                // extras or builds a list.
                Finish();
                return;
            }

            // Adds a process-wide ServicePointManager callback that accepts a server certificate
            // only when no SSL policy error was reported, which affects requests made through
            // ServicePointManager outside this activity too.
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };

            SetContentView(Resource.Layout.tasks);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.tasks_toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = "Enter New Code";
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _listView = FindViewById<ListView>(Resource.Id.tasksListView);

            // ProcessInitLogic is async void, so OnCreate returns once it reaches its first await;
            // by then the adapter is already set and only the timed dialogs are pending.
            ProcessInitLogic();
        }

        private async void ProcessInitLogic()
        {
            Stopwatch tasksloadStopWatch = Stopwatch.StartNew();

            _listView.ChoiceMode = ChoiceMode.Single;

            // Inflated with the list as parent so its layout params resolve, but not attached;
            // AddHeaderView attaches it as non-selectable, and it is added before the adapter is
            // set further down.
            View tasksHeader = LayoutInflater.Inflate(Resource.Layout.taskslistheader, _listView, false);
            _listView.AddHeaderView(tasksHeader, null, false);
            _listView.ItemsCanFocus = true;

            // The Config extra must be a JSON object; package_name, package_description, apks and
            // the package_message_* fields are read from it in this method.
            dynamic configData = JObject.Parse(Intent.GetStringExtra("Config"));

            // A missing field or view here is only tracked as PackageTitleReadException, and
            // loading continues without a title.
            try
            {

                var titleTextView = FindViewById<TextView>(Resource.Id.titleTextView);
                titleTextView.Text = configData.package_name;

                var descriptionTextView = FindViewById<TextView>(Resource.Id.descriptionTextView);
                descriptionTextView.Text = configData.package_description;
            }
            catch (System.Exception ex)
            {
                MetricsManager.TrackEvent("PackageTitleReadException",
                                new Dictionary<string, string>
                                {
                                    { "Error", ex.Message }
                                },
                                new Dictionary<string, double>
                                {
                                    { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });
            }

            // The apks array becomes the list that is sorted and handed to TasksListAdapter; this
            // line is outside any try block.
            List<TaskInfo> tasks = configData.apks.ToObject<List<TaskInfo>>();

            // Set Influencer Flags and Timeout values-------------------------------------------------------
            // Receives Options from main
            bool messageStatus = false;
            string messageTitle = string.Empty;
            string messageText = string.Empty;
            string message_button_label = string.Empty;
            string message_button_link = string.Empty;
            int messageDelay = 0;
            int influencerDelay = 0;

            var optionsJson = Intent.GetStringExtra("Options");
            // The Options extra supplies the test-mode switch, the dynamic-message fields and both
            // timers.
            dynamic optionsData = JObject.Parse(optionsJson);

            // messageStatus is true only when message_status is exactly "on"; both timers are
            // later passed to Task.Delay as milliseconds.
            messageStatus = optionsData.message_status == "on";
            messageDelay = optionsData.message_timer;
            influencerDelay = optionsData.influencer_timer;
            messageTitle = optionsData.message_title;
            messageText = optionsData.message_text;
            message_button_label = optionsData.message_button_label;
            message_button_link = optionsData.message_link;

            // ----------------------------------------------------------------------------------------------

            try
            {
                EditText filterText = FindViewById<EditText>(Resource.Id.filterText);
                ImageButton filterClearButton = FindViewById<ImageButton>(Resource.Id.filterClearButton);

                // Restores the filter text saved by the AfterTextChanged handler, so the last
                // filter carries over to the next launch.
                filterText.Text = PreferenceManager.GetDefaultSharedPreferences(this).GetString("Filter_Text", "");

                // Tapping clear is the single place a filter is applied; the Search action on the
                // keyboard routes here through PerformClick.
                filterClearButton.Click += (sender, args) =>
                {
                    if ((string)optionsData.testmode == "on")
                    {
                        // Sorts by descending match position: with filter "ab", names "xab" (index
                        // 1), "abc" (0) and "zz" (-1) come out as xab, abc, zz. An empty filter
                        // gives index 0 for every name, and the stable sort keeps the current
                        // order.
                        tasks = tasks.OrderByDescending(x => x.Name.IndexOf(filterText.Text, StringComparison.CurrentCultureIgnoreCase)).ToList();
                        // A new adapter is built from the reordered list instead of refreshing the
                        // old one; the flag passes test mode through to it.
                        _listView.Adapter = new TasksListAdapter(this, tasks, optionsData.testmode == "on");
                        filterClearButton.RequestFocus();
                    }
                    else
                    {
                        // Outside test mode the filter is blanked and an upgrade prompt is shown
                        // instead of filtering.
                        filterText.Text = string.Empty;
                        Dialogs.ShowGetPro(this, "Filter Files is a Zenlanor Pro feature. Get Zenlanor Pro license key right now.\n\nhttps://www.zenlanor.example/", "https://www.zenlanor.example/");
                    }

                    // Auto-close the keyboard after filtering.
                    InputMethodManager imm = (InputMethodManager) GetSystemService(Context.InputMethodService);
                    imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
                };

                filterText.AfterTextChanged += (sender, args) =>
                {
                    // Every edit is saved with Apply, which writes asynchronously, so the stored
                    // filter always matches the last text typed.
                    ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
                    editor.PutString("Filter_Text", filterText.Text);
                    editor.Apply();
                };

                filterText.EditorAction += (sender, args) =>
                {
                    // Leaving Handled false lets the input method keep its default handling of the
                    // action as well.
                    args.Handled = false;

                    if (args.ActionId == ImeAction.Search)
                    {
                        // Focus is moved to the clear button before clicking it, so the keyboard
                        // hides from a window whose focus is off the text field.
                        filterText.ClearFocus();
                        filterClearButton.RequestFocus();
                        filterClearButton.PerformClick();
                    }
                };

                // Applies the restored filter once before the first adapter is built, so a saved
                // filter already orders the initial list.
                if ((string)optionsData.testmode == "on")
                {
                    tasks = tasks.OrderByDescending(x => x.Name.IndexOf(filterText.Text, StringComparison.CurrentCultureIgnoreCase)).ToList();
                }
            }
            catch(System.Exception ex)
            {
                // If filter setup fails the list keeps its config order and loading continues.
                MetricsManager.TrackEvent("FilterFilesException",
                               new Dictionary<string, string>
                               {
                                    { "Error", ex.Message }
                               },
                               new Dictionary<string, double>
                               {
                                    { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                               });
            }

            // Use the TasksListAdapter to present the tasks in a scrolling list
            _listView.Adapter = new TasksListAdapter(this, tasks, optionsData.testmode == "on");
            // Selects the first task row, since the header was added as non-selectable.
            _listView.SetSelectionAfterHeaderView();
            _listView.RequestFocus();

            // The stopwatch spans header setup, JSON parsing, filtering and adapter creation; the
            // elapsed time is also reported as StartActivityTime below.
            tasksloadStopWatch.Stop();
			System.Console.WriteLine("Loading Tasks took: " + tasksloadStopWatch.ElapsedMilliseconds + " ms");

            MetricsManager.TrackEvent("TasksActivityStarted",
                                new Dictionary<string, string>
                                {
                        { "DensityDpi", this.Resources.DisplayMetrics.DensityDpi.ToString() }
                                },
                                new Dictionary<string, double>
                                {
                        { "StartActivityTime", tasksloadStopWatch.ElapsedMilliseconds },
                        { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });

            // The package message is awaited until dismissed before the dynamic message's own
            // delay even starts. For example, timers of 3000 and 5000 ms put the second dialog at
            // least 5 s after the first is dismissed.
            if ((string)configData.package_message_status == "on")
            {
                string packMessTitle = configData.package_message_title;
                string packMessText = configData.package_message_text;
                await DisplayDelayedInfluencerMessage(packMessTitle, packMessText, influencerDelay);

            }

            // Optional dynamicMessage
            if (messageStatus && optionsData.show_custom_message == true)
            {
                await DisplayDelayedDynamicMessage(messageTitle, messageText, message_button_label, message_button_link, messageDelay);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Redraws the list when returning to the activity.
            _listView.Invalidate();
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            // Runs for the changes listed in the Activity attribute; nothing is rebuilt, so the
            // list, filter text and focus stay as they were.
            base.OnConfigurationChanged(newConfig);
        }

        public override void OnBackPressed()
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this);
            // Not cancelable, so Back or tapping outside cannot dismiss it; only Yes or No closes
            // it.
            builder.SetCancelable(false);
            builder.SetTitle(_goBackTitle);
            builder.SetMessage(_goBackMessage);
            builder.SetPositiveButton("Yes", (sender, args) =>
            {
                // Pending web clients are cancelled before leaving, so downloads started for this
                // code stop with the screen.
                ApplicationEx.Current.CancelAllWebClients();
                base.OnBackPressed();
                Finish();
            });
            builder.SetNegativeButton("No", (sender, args) => { });
            AlertDialog dialog = builder.Create();
            dialog.Show();
            // Focus starts on Yes, so a single key press confirms.
            dialog.GetButton((int)DialogButtonType.Positive).RequestFocus();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    AlertDialog.Builder builder = new AlertDialog.Builder(this);
                    builder.SetCancelable(false);
                    builder.SetTitle(_goBackTitle);
                    builder.SetMessage(_goBackMessage);
                    builder.SetPositiveButton("Yes", (sender, args) =>
                    {
                        ApplicationEx.Current.CancelAllWebClients();
                        // Unlike the Back path, this finishes without calling base.OnBackPressed.
                        Finish();
                    });
                    builder.SetNegativeButton("No", (sender, args) => { });
                    AlertDialog dialog = builder.Create();
                    dialog.Show();
                    dialog.GetButton((int)DialogButtonType.Positive).RequestFocus();
                    // Returning true marks the Home press as handled, so the base class does not
                    // also process it.
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Displays a delayed influencer style message based on the json config
        /// </summary>
        /// <param name="title">The influencer message title</param>
        /// <param name="message">The influencer message</param>
        /// <param name="timeout">The amount of time in milliseconds to wait until presenting the influencer message</param>
        private async Task DisplayDelayedInfluencerMessage(string title, string message, int timeout)
        {
            try
            {
                // A timeout of -1 waits indefinitely; any other negative value throws, which the
                // catch below records.
                await Task.Delay(timeout);

                MetricsManager.TrackEvent("DisplayDelayedInfluencerMessage",
                                new Dictionary<string, string>
                                {
                        { "title", title }
                                },
                                new Dictionary<string, double>
                                {
                        { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });

                // tcs turns the dialog button into an awaitable, so the caller resumes only after
                // the user answers.
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

                AlertDialog.Builder messageBuilder = new AlertDialog.Builder(this);
                messageBuilder.SetCancelable(false);
                messageBuilder.SetTitle(title);
                messageBuilder.SetMessage(message);
                messageBuilder.SetPositiveButton("Dismiss", (s, args) =>
                {
                    tcs.SetResult(true);
                });

                // No negative button and not cancelable, so Dismiss is the only way to complete
                // the task awaited next.
                messageBuilder.Create().Show();

                await tcs.Task;
            }
            catch (System.Exception ex)
            {
                // Failures are tracked rather than rethrown, so ProcessInitLogic still goes on to
                // the dynamic message.
                MetricsManager.TrackEvent("DisplayDelayedInfluencerMessageException",
                                new Dictionary<string, string>
                                {
                                    { "Error", ex.Message }
                                },
                                new Dictionary<string, double>
                                {
                                    { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });
            }
        }

        /// <summary>
        /// Displays a delayed dynamic style message based on the options.json config
        /// </summary>
        /// <param name="title">The dynamic message title</param>
        /// <param name="message">The dynamic message</param>
        /// <param name="messageButtonLabel">The dynamic message button label</param>
        /// <param name="messageButtonLink">The dynamic message button link</param>
        /// <param name="timeout">The amount of time in milliseconds to wait until presenting the dynamic message</param>
        private async Task DisplayDelayedDynamicMessage(string title, string message, string messageButtonLabel, string messageButtonLink, int timeout)
        {
            try
            {
                await Task.Delay(timeout);

                MetricsManager.TrackEvent("DisplayDelayedDynamicMessage",
                                new Dictionary<string, string>
                                {
                                    { "title", title }
                                },
                                new Dictionary<string, double>
                                {
                                    { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });

                // Both the link button and Dismiss complete this source, so the caller resumes
                // whichever one the user picks.
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

                AlertDialog.Builder messageBuilder = new AlertDialog.Builder(this);
                messageBuilder.SetCancelable(false);
                messageBuilder.SetTitle(title);
                messageBuilder.SetMessage(message);
                messageBuilder.SetPositiveButton(messageButtonLabel, (s, args) =>
                {
                    try
                    {
                        // If no installed app can open the link, StartActivity throws; the catch
                        // below records it and the dialog still closes.
                        Intent browserIntent = new Intent(Intent.ActionView, Uri.Parse(messageButtonLink));
                        this.StartActivity(browserIntent);

                        MetricsManager.TrackEvent("DynamicMessageActionButtonClicked",
                                new Dictionary<string, string>
                                {
                                    { "Link", messageButtonLink }
                                },
                                new Dictionary<string, double>
                                {
                                    { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });


                    }
                    catch (System.Exception ex)
                    {
                        MetricsManager.TrackEvent("ActionButtonLinkException",
                                new Dictionary<string, string>
                                {
                                    { "Error", ex.Message }
                                },
                                new Dictionary<string, double>
                                {
                                    { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });
                    }

                    // Outside the try, so the awaiting caller resumes even when opening the link
                    // failed.
                    tcs.SetResult(true);
                });
                messageBuilder.SetNegativeButton("Dismiss", (s, args) =>
                {
                    tcs.SetResult(true);
                });

                AlertDialog dialog = messageBuilder.Create();
                dialog.Show();
                // Focus starts on the link button, so a single key press follows the link.
                dialog.GetButton((int)DialogButtonType.Positive).RequestFocus();

                await tcs.Task;
            }
            catch (System.Exception ex)
            {
                // Any failure, including a bad delay value, is only tracked, and the method
                // completes normally.
                MetricsManager.TrackEvent("DisplayDelayedDynamicMessageException",
                                new Dictionary<string, string>
                                {
                                    { "Error", ex.Message }
                                },
                                new Dictionary<string, double>
                                {
                                    { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds }
                                });
            }
        }
    }
}
