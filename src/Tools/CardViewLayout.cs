using System;
using System.Net;
using System.Threading.Tasks;
using Android.App;
using Android.Preferences;
using Newtonsoft.Json.Linq;
using Zenlanor.App;

namespace Zenlanor.Tools
{
    internal class CardViewLayout
    {
        /// <summary>
        /// Loads the server's configuration for this app version, package and saved licence key.
        /// On any failure the "No Internet Access" dialog is shown and null is returned.
        /// </summary>
        public async Task<JObject> BuildLayout(Activity activity)
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    webClient.Headers.Add("app-version", activity.PackageManager.GetPackageInfo(activity.PackageName, 0).VersionCode.ToString());
                    webClient.Headers.Add("package-name", activity.PackageName);
                    webClient.Headers.Add("licence", PreferenceManager.GetDefaultSharedPreferences(activity).GetString("sl", ""));
                    return JObject.Parse(await webClient.DownloadStringTaskAsync(Globals.ServerUrl + "/api/config"));
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowKill(activity, ex);
                return null;
            }
        }
    }
}
