// Stand-in for the HockeyApp SDK (crash reports and usage metrics): the events the app tracks are
// written to the device's output. Crashes are reported by the device itself (Android.Host.Device).
using System.Collections.Generic;
using System.Linq;

namespace HockeyApp
{
    public static class MetricsManager
    {
        public static void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> measurements) =>
            global::Android.Host.Device.Report("HockeyApp event: " + eventName + " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)));
    }
}

namespace HockeyApp.Android
{
    public static class CrashManager
    {
        public static void Register(global::Android.App.Activity activity)
        {
        }
    }
}

namespace HockeyApp.Android.Metrics
{
    public static class MetricsManager
    {
        public static void Register(global::Android.App.Application application)
        {
        }

        public static void EnableUserMetrics()
        {
        }
    }
}
