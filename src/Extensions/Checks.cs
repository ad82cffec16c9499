/*
 * Finds out which store installed the app by comparing the installer package name reported by
 * PackageManager.
 */
using Android.Content;
using Android.Content.PM;

namespace Zenlanor.Extensions
{
    internal static class Checks
    {
        public static bool IsAmazonAppStore(this Context context)
        {
            // A sideloaded install reports no installer, and then this and IsGooglePlayStore both
            // return false.
            if (GetInstallerPackageName(context) == "com.amazon.venezia")
                return true;

            return false;
        }

        public static bool IsGooglePlayStore(this Context context)
        {
            if (GetInstallerPackageName(context) == "com.android.vending")
                return true;

            return false;
        }

        static string GetInstallerPackageName(this Context context)
        {
            return context.PackageManager.GetInstallerPackageName(context.PackageName);
        }
    }
}
