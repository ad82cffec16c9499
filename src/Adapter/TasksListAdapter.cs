/*
 * Backs an Android list of downloadable tasks, where each row shows a task's name, description and
 * logo plus an action button, and each row view is built once and cached on its TaskInfo. When a
 * row is first built, PerformInitCheck sends up to three HEAD requests to confirm the URL serves a
 * file and to work out the local DownloadLocation, or marks the task broken. Tapping the row or
 * its button runs PerformListItemAction, which shows the stored error for a broken task, opens a
 * finished download, or downloads the file while reporting progress. SetBusyState and
 * ResetBusyState bracket both async flows, and the handlers check the button's Enabled flag, so a
 * row ignores taps while either flow runs. ProgressDialogBackbuttonCancel passes the back key from
 * the blocking download dialog on to the activity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Zenlanor.App;
using Zenlanor.Items;
using Zenlanor.Tools;
using HockeyApp;
using Square.Picasso;
using View = Android.Views.View;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Zenlanor.Adapter
{
    /// <summary>
    /// Each TaskInfo also carries UI state (ViewObject, ActionButton, IsDownloaded, IsBroken,
    /// BrokenState), so the item list doubles as the store for per-row state.
    /// </summary>
    internal class TasksListAdapter : BaseAdapter<TaskInfo>
    {
        private readonly Activity _context;
        /// <summary>
        /// True when the caller passed notThrottling as false. In that mode each download shows a
        /// non-cancelable dialog until the download ends.
        /// </summary>
        private readonly bool _throttling;
        private readonly List<TaskInfo> _items = new List<TaskInfo>();

        public TasksListAdapter(Activity context, List<TaskInfo> items, bool notThrottling)
        {
            // The fresh list is cleared and then replaced by the caller's list, which stays
            // shared, so later changes the caller makes to items show up here.
            _items.Clear();
            _items = items;
            _context = context;
            _throttling = !notThrottling;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The indexer and Count both read the shared list directly, so they reflect any change the
        /// caller makes before the next refresh.
        /// </summary>
        public override TaskInfo this[int position] => _items[position];

        public override int Count => _items.Count;

        public Context MContext { get; private set; }

        public override long GetItemId(int position)
        {
            // The row position doubles as the id, so an item's id shifts when items before it are
            // inserted or removed.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var currItem = _items[position];

            View view;
            // Initializes View and adds its function
            if (currItem.ViewObject != null)
            {
                // convertView is never reused here. Each item keeps its own view, so its listeners
                // and any running check or download stay tied to that item while the list scrolls.
                view = currItem.ViewObject;
            }
            else
            {
                // attachToRoot is false because the ListView attaches the returned row itself.
                view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.ListItem, parent, false);

                // Stores ViewObject if it doesnt exist yet
                currItem.ViewObject = view;

                var uiTaskName = view.FindViewById<TextView>(Resource.Id.uiTaskName);
                var uiTaskDescription = view.FindViewById<TextView>(Resource.Id.uiTaskDescription);
                var uiTaskLogo = view.FindViewById<ImageView>(Resource.Id.uiTaskLogo);
                var uiTaskButton = view.FindViewById<ImageButton>(Resource.Id.uiTaskButton);
                var uiProgressBar = view.FindViewById<ProgressBar>(Resource.Id.progressBar);
                currItem.ActionButton = uiTaskButton;

                uiTaskButton.Clickable = false;

                if (!string.IsNullOrEmpty(currItem.LogoUrl))
                {
                    // Picasso loads the logo asynchronously and scales it to fit, centred. With no
                    // LogoUrl the layout's own image stays.
                    Picasso.With(_context).Load(currItem.LogoUrl).Fit().CenterInside().Into(uiTaskLogo);
                }

                uiTaskButton.SetImageResource(Resource.Drawable.taskStart);
                uiTaskName.Text = currItem.Name;

                uiTaskDescription.Text = currItem.Description;

                // The async void call returns at its first await, so the row is returned at once
                // while the HEAD check keeps running and later updates the button.
                PerformInitCheck(currItem, uiTaskButton, uiProgressBar);

                view.Click += (sender, args) =>
                {
                    if (uiTaskButton.Enabled)
                    {
                        // A row click is forwarded to the button only while it is enabled, so taps
                        // during a check or download do nothing.
                        uiTaskButton.PerformClick();
                    }
                };

                uiTaskButton.Click += (sender, args) =>
                {
                    if (uiTaskButton.Enabled)
                    {
                        PerformListItemAction(currItem, uiTaskButton, uiProgressBar);
                    }
                };

                //do something on item click
                view.Touch += (sender, args) =>
                {
                    // Only the finger-up event starts the action, so a single tap counts once.
                    if (args.Event.Action == MotionEventActions.Up && uiTaskButton.Enabled)
                    {
                        PerformListItemAction(currItem, uiTaskButton, uiProgressBar);
                    }
                    // Every touch is reported as handled, so the row's default touch processing
                    // does not run and taps reach the action through the Up check above.
                    args.Handled = true;
                };
            }

            return view;
        }

        private async void PerformInitCheck(TaskInfo currItem, ImageButton uiTaskButton, ProgressBar uiProgressBar)
        {
            SetBusyState(uiTaskButton);
            uiProgressBar.Indeterminate = true;
            // Up to three attempts, 300 ms apart. For example, if tries one and two throw and try
            // three succeeds, the task is not marked broken.
            var remainingTries = 3;
            while (true)
            {
                Exception lastException;
                try
                {
                    var request = (HttpWebRequest) WebRequest.Create(new Uri(currItem.DownloadUrl));
                    request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:25.0) Gecko/20100101 Firefox/25.0";
                    // HEAD returns only the headers, which are enough to read the content type and
                    // file name without downloading the body.
                    request.Method = "HEAD";
                    using (var response = (HttpWebResponse) await request.GetResponseAsync())
                    {
                        Console.WriteLine("{0} {1}", response.ContentLength, response.ContentType);
                        Console.WriteLine("FileContentType" + currItem.Name + " | " + response.ContentType);
                        // An HTML response counts as a failed attempt, so a page in place of a
                        // file uses up tries like a network error.
                        if (response.ContentType.Contains("text/html"))
                        {
                            throw new Exception("The URL is not a File");
                        }
                        string filename = null;
                        string ext = null;
                        try
                        {
                            // A missing or unparseable Content-Disposition header, or an unknown
                            // MIME type, is swallowed here, leaving filename or ext null for the
                            // fallbacks below.
                            ext = MimeTypeMap.Singleton.GetExtensionFromMimeType(response.ContentType);
                            filename = ContentDispositionHeaderValue.Parse(response.Headers["Content-Disposition"])
                                .FileName.Replace("\"", string.Empty);
                        }
                        catch (Exception)
                        {
                        }
                        if (string.IsNullOrEmpty(filename))
                        {
                            // Path.GetFileName takes the text after the last slash, e.g.
                            // ".../files/report.pdf" gives "report.pdf". Any query string in the
                            // URL stays in the name.
                            filename = Path.GetFileName(currItem.DownloadUrl);
                        }

                        var invalidChars = Path.GetInvalidFileNameChars();
                        // Characters that are not allowed in file names are removed so that
                        // Path.Combine and the later download get a usable name.
                        filename =
                            new string(filename.Where(x => !invalidChars.Contains(x)).ToArray());
                        // Appends the MIME-derived extension when the name lacks it, e.g. "report"
                        // with ext "pdf" becomes "report.pdf", while "report.pdf" stays unchanged.
                        if (!string.IsNullOrEmpty(ext) && Path.GetExtension(filename) != "." + ext)
                        {
                            filename = filename + "." + ext;
                        }

                        currItem.DownloadLocation = Path.Combine(ApplicationEx.Current.DownloadDirectory, filename);
                        uiTaskButton.SetImageResource(Resource.Drawable.taskStart);
                    }
                    // Success leaves the retry loop, and the catch below is the only path to
                    // another attempt.
                    break;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }

                remainingTries--;
                // Reached after the third failure. The last exception's message is kept in
                // BrokenState so a later tap can show it.
                if (remainingTries == 0)
                {
                    MetricsManager.TrackEvent("FileOfflineException",
                        new Dictionary<string, string>
                        {
                            {"Error", lastException.Message},
                            {"DownloadUrl", currItem.DownloadUrl}
                        },
                        new Dictionary<string, double>
                        {
                            {"AppTime", ApplicationEx.Current.GetAppTimeInSeconds}
                        });
                    currItem.IsBroken = true;
                    currItem.BrokenState = lastException.Message;
                    uiTaskButton.SetImageResource(Resource.Drawable.taskBroken);
                    break;
                }

                Console.WriteLine("SecondTryCheckingURL");
                await Task.Delay(300);
            }
            uiProgressBar.Indeterminate = false;
            // Re-enables the button whether the check succeeded or the task was marked broken.
            ResetBusyState(uiTaskButton, uiProgressBar);
        }

        private async void PerformListItemAction(TaskInfo currItem, ImageButton uiTaskButton, ProgressBar uiProgressBar)
        {
            // Refreshes the list first so the row reflects current item state before the action
            // starts.
            NotifyDataSetChanged();
            SetBusyState(uiTaskButton);
            if (currItem.IsBroken)
            {
                // Broken tasks only show the stored error and never retry, so IsBroken stays set
                // until something else clears it.
                Dialogs.ShowMsg(_context, "An error has occurred",
                    currItem.BrokenState +
                    "\n\nThe file is probably offline or broken. The error may also occur if your internet connection is very unstable.\nIf the error persists, please get in contact with the code creator.",
                    true);
                ResetBusyState(uiTaskButton, uiProgressBar);
                return;
            }
            // IsDownloaded is set only after a successful download below, so a second tap opens
            // the file and does not download it again.
            if (currItem.IsDownloaded)
            {
                try
                {
                    ActivityTools.StartActivity(_context, currItem.DownloadLocation);
                    Console.WriteLine("DownloadLocation: " + currItem.DownloadLocation);
                    Console.WriteLine("DownloadURL: " + currItem.DownloadUrl);
                }
                catch (Exception ex)
                {
                    MetricsManager.TrackEvent("StartActivityException",
                        new Dictionary<string, string>
                        {
                            {"Error", ex.Message},
                            {"DownloadLocation", currItem.DownloadLocation}
                        },
                        new Dictionary<string, double>
                        {
                            {"AppTime", ApplicationEx.Current.GetAppTimeInSeconds}
                        });
                    Toast.MakeText(_context, ex.Message, ToastLength.Long).Show();
                }
                uiTaskButton.SetImageResource(Resource.Drawable.taskFinished);
            }
            else
            {
                MetricsManager.TrackEvent("StartFileDownload",
                    new Dictionary<string, string>
                    {
                        {"FileName", currItem.Name},
                        {"FilePath", currItem.DownloadLocation}
                    },
                    new Dictionary<string, double>
                    {
                        {"time", ApplicationEx.Current.GetAppTimeInSeconds}
                    });
                uiProgressBar.Indeterminate = true;
                // Stays null when not throttling, which the dismissal check after the download
                // relies on.
                AlertDialog progress = null;
                //if throttling inform about upgrade
                if (_throttling)
                {
                    var inflater = _context.LayoutInflater;
                    var view = inflater.Inflate(Resource.Layout.inner_dialog_progress, null);
                    var builder = new AlertDialog.Builder(_context);
                    builder.SetView(view);
                    view.FindViewById<TextView>(Resource.Id.uiProText).Text =
                        "Downloading file... Please wait.\n\nGet Zenlanor Pro license key right now to activate parallel downloads and many more\n\nwww.zenlanor.example";
                    // The click handler is attached after Show because the dialog's buttons exist
                    // only once it is shown.
                    builder.SetPositiveButton("Get Pro Key", (EventHandler<DialogClickEventArgs>) null);
                    progress = builder.Create();
                    // Not cancelable, so back presses go to the key listener, which forwards them
                    // to the activity.
                    progress.SetCancelable(false);
                    progress.SetOnKeyListener(new ProgressDialogBackbuttonCancel(_context));
                    progress.Window.SetGravity(GravityFlags.Top);
                    progress.Show();
                    progress.GetButton((int) DialogButtonType.Positive).Click += (sender, args) =>
                    {
                        var i = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://www.zenlanor.example"));
                        _context.StartActivity(i);
                    };
                }
                uiTaskButton.SetImageResource(Resource.Drawable.taskStart);
                try
                {
                    var viewItemRef = new Rect();
                    // Places the start toast near the button's on-screen position. Failures are
                    // swallowed so the toast cannot stop the download.
                    uiTaskButton.GetGlobalVisibleRect(viewItemRef);
                    var toast = Toast.MakeText(_context, currItem.Name + " Download Started.", ToastLength.Short);
                    toast.SetGravity(GravityFlags.Right | GravityFlags.Top, viewItemRef.Left, viewItemRef.Top);
                    toast.Show();
                }
                catch (Exception)
                {
                }
                using (var downloadFileClient = new WebClient())
                {
                    ApplicationEx.Current.AddWebClient(downloadFileClient);
                    downloadFileClient.Headers.Add("user-agent",
                        "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:25.0) Gecko/20100101 Firefox/25.0");

                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    // Progress events switch the bar from indeterminate to the real percentage as
                    // soon as the first one arrives.
                    downloadFileClient.DownloadProgressChanged += (s, e) =>
                    {
                        uiProgressBar.Progress = e.ProgressPercentage;
                        uiProgressBar.Indeterminate = false;

                        // The list is refreshed at most once every five seconds during a download,
                        // not on every progress event.
                        if (sw.ElapsedMilliseconds > 5000)
                        {
                            NotifyDataSetChanged();
                            sw.Restart();
                        }
                    };
                    try
                    {
                        // The file is written straight to the DownloadLocation set by
                        // PerformInitCheck.
                        await downloadFileClient.DownloadFileTaskAsync(new Uri(currItem.DownloadUrl),
                            currItem.DownloadLocation);
                        currItem.IsDownloaded = true;
                        uiTaskButton.SetImageResource(Resource.Drawable.taskFinished);
                        Toast.MakeText(_context, currItem.Name + " Download Finished.", ToastLength.Long).Show();
                    }
                    catch (Exception ex)
                    {
                        MetricsManager.TrackEvent("DownloadFileException",
                            new Dictionary<string, string>
                            {
                                {"Error", ex.Message},
                                {"DownloadUrl", currItem.DownloadUrl}
                            },
                            new Dictionary<string, double>
                            {
                                {"AppTime", ApplicationEx.Current.GetAppTimeInSeconds}
                            });
                        // A failed download marks the task broken, so later taps show this message
                        // as the HEAD check's failures do.
                        currItem.IsBroken = true;
                        currItem.BrokenState = ex.Message;
                        uiTaskButton.SetImageResource(Resource.Drawable.taskBroken);
                    }
                }
                if (_throttling)
                {
                    if (progress != null && progress.IsShowing)
                    {
                        progress.Dismiss();
                    }
                }
            }
            uiProgressBar.Indeterminate = false;
            ResetBusyState(uiTaskButton, uiProgressBar);
            // A final refresh makes the list show the finished, opened or broken state.
            NotifyDataSetChanged();
        }

        private void SetBusyState(ImageButton uiTaskButton)
        {
            uiTaskButton.Enabled = false;
            // Alpha 100 of 255 dims the button background while it is disabled, and ResetBusyState
            // restores full opacity.
            uiTaskButton.Background.SetAlpha(100);
        }

        private void ResetBusyState(ImageButton uiTaskButton, ProgressBar uiProgressBar)
        {
            uiTaskButton.Background.SetAlpha(255);
            uiTaskButton.Enabled = true;
        }
    }

    /// <summary>
    /// Key listener for the download dialog. It returns true for every key, so the dialog itself
    /// ignores all keys, and releasing Back calls the activity's OnBackPressed.
    /// </summary>
    public class ProgressDialogBackbuttonCancel : Java.Lang.Object, IDialogInterfaceOnKeyListener
    {
        private readonly Activity _activity;

        public ProgressDialogBackbuttonCancel(Activity activity)
        {
            _activity = activity;
        }

        public bool OnKey(IDialogInterface dialog, Keycode keyCode, KeyEvent e)
        {
            if (e.Action == KeyEventActions.Up && e.KeyCode == Keycode.Back)
            {
                // Acts on key release only, so one press of Back calls OnBackPressed once, not
                // again for the key-down event.
                _activity.OnBackPressed();
            }
            return true;
        }
    }
}
