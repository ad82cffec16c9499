/*
 * Builds the app's AlertDialogs: plain messages, a message that can be awaited, the license
 * dialog, a no-connection dialog with Retry or Close, and a Pro upsell. The license dialog reads
 * and writes the key in default shared preferences. It checks the license through
 * CardViewLayout.BuildLayout and restarts the activity through ActivityTools when activation
 * succeeds.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.Widget;
using Android.Support.V7.App;
using System;
using Android.Views;
using Android.Preferences;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Zenlanor.Tools
{
    internal static class Dialogs
    {
        public static void ShowMsg(Context context, string title, string message, bool cancelable = true)
        {
            var builder = new AlertDialog.Builder(context);
            builder.SetCancelable(cancelable);
            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetPositiveButton("Dismiss", (s, args) => { });
            // Show returns at once, so the caller keeps running while the message is on screen.
            builder.Create().Show();
        }

        /// <summary>
        /// Completes when the dialog closes: by its button, or by a back-press or outside tap on a
        /// cancelable dialog.
        /// </summary>
        public static async System.Threading.Tasks.Task ShowMsgAsync(Context context, string title, string message, bool cancelable = true)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            var builder = new AlertDialog.Builder(context);
            builder.SetCancelable(cancelable);
            builder.SetTitle(title);
            builder.SetMessage(message);
            // The dialog is also dismissed after this button runs, so DismissEvent fires as well.
            builder.SetPositiveButton("Dismiss", (s, args) => { tcs.SetResult(true); });
            var dialog = builder.Create();
            // TrySetResult is used because the button may already have completed the task; a
            // second SetResult would throw.
            dialog.DismissEvent += (s, args) => { tcs.TrySetResult(true); };
            dialog.Show();

            // wait for the user interaction
            await tcs.Task;
        }

        /// <summary>
        /// The o argument is dynamic, and the Pro or Basic state is read from o.licence.success at
        /// run time.
        /// </summary>
        public static void ShowRegDialog(Activity context, dynamic o)
        {
            var v = context.LayoutInflater.Inflate(Resource.Layout.RegDialog, null);
            var builder = new AlertDialog.Builder(context);
            builder.SetCancelable(false);
            builder.SetView(v);

            builder.SetPositiveButton("Dismiss", (s, args) => { });

            // Fills the key field with the stored value, or an empty string if nothing has been
            // saved yet.
            var vStr = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).GetString("sl", "");

            var textLicenseKey = v.FindViewById<EditText>(Resource.Id.RD_EditLicenseKey);
            textLicenseKey.Text = vStr;

            var btnInfo = v.FindViewById<ImageButton>(Resource.Id.RD_btnInfo);
            btnInfo.Click += (sender, args) =>
            {
                ShowMsg(context, "Zenlanor Pro", "With Zenlanor Pro you will get" + Environment.NewLine + Environment.NewLine + "- History of codes" + Environment.NewLine + "- Filter files by name" + Environment.NewLine + "- Faster and parallel downloads", true);
            };

            var textViewState = v.FindViewById<TextView>(Resource.Id.RD_ActivationState);
            var textLicenseRemaining = v.FindViewById<TextView>(Resource.Id.RD_LicenseRemaining);

            // With a dynamic value, a missing member or a type that does not match shows up only
            // at run time, in this cast.
            if ((bool)o.licence.success)
            {
                textViewState.Text = "Pro";
                textLicenseRemaining.Visibility = ViewStates.Visible;
                textLicenseRemaining.Text = "Valid until: " + DateTime.Now.ToShortDateString();
            }
            else
            {
                textViewState.Text = "Basic";
            }

            var btnActivate = v.FindViewById<Button>(Resource.Id.RD_btnActivate);
            btnActivate.Click += async (sender, args) =>
            {
                // The typed key is saved before the license check, so it is stored even when
                // activation fails.
                var editor = PreferenceManager.GetDefaultSharedPreferences(context).Edit();
                editor.PutString("sl", textLicenseKey.Text);
                editor.Apply();

                CardViewLayout cvLayout = new CardViewLayout();
                // BuildLayout is awaited and its result is read the same dynamic way as o, through
                // licence.success and licence.message.
                dynamic license = await cvLayout.BuildLayout(context);

                bool result = license.licence.success;
                string msg = license.licence.message;
                ShowMsg(context, "Activation Result", msg);

                // The result message is shown in any case; the activity restarts only on success.
                if (result)
                    ActivityTools.Restart(context);
            };

            var btnSubscribe = v.FindViewById<Button>(Resource.Id.RD_btnSubscribe);
            btnSubscribe.Click += (sender, args) =>
            {
                Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://www.product.example"));
                context.StartActivity(browserIntent);
            };

            builder.Create().Show();
        }

        public static void ShowKill(Activity context, Exception ex)
        {
            var builder = new AlertDialog.Builder(context);
            builder.SetCancelable(false);
            builder.SetTitle("No Internet Access");
            builder.SetMessage(ex.Message + "\n\nPlease make sure you have an active internet connection.");
            builder.SetPositiveButton("Retry", (s, args) => { ActivityTools.Restart(context); });
            // FinishAffinity closes this activity and the ones below it in the same task.
            builder.SetNegativeButton("Close", (s, args) => { context.FinishAffinity(); });
            builder.Create().Show();
        }

        public static void ShowGetPro(Activity context, string message, string proLink)
        {
            var builder = new AlertDialog.Builder(context);
            builder.SetCancelable(false);
            builder.SetTitle("Zenlanor Pro Feature");
            builder.SetMessage(message);
            builder.SetPositiveButton("Get Pro Key", (s, args) => 
            {
                Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(proLink));
                context.StartActivity(browserIntent);
            });
            builder.SetNegativeButton("Dismiss", (s, args) => { });
            var dialog = builder.Create();
            dialog.Show();
            // GetButton gives a button only after Show has created the dialog's views, so focus
            // must be requested after Show.
            dialog.GetButton((int)DialogButtonType.Positive).RequestFocus();
        }
    }
}
