using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Zenlanor.Tools;

namespace Zenlanor.Network
{
    internal static class AutoUpdater
    {
        /// <summary>
        /// When the server's version is newer than the installed one, the user must confirm the
        /// update, which then opens the update link; otherwise this returns at once.
        /// </summary>
        public static async Task ForceUpdate(Activity activity, int serverVersion, string updateUrl)
        {
            if (serverVersion <= activity.PackageManager.GetPackageInfo(activity.PackageName, 0).VersionCode)
            {
                return;
            }
            await Dialogs.ShowMsgAsync(activity, "Update required", "A new version of Zenlanor is available. Please update to continue.", false);
            activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(updateUrl)));
        }
    }
}
