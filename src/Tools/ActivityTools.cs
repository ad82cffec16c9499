using System.IO;
using Android.App;
using Android.Content;
using Android.Webkit;

namespace Zenlanor.Tools
{
    internal static class ActivityTools
    {
        public static void Restart(Activity activity)
        {
            activity.Recreate();
        }

        /// <summary>
        /// Opens the file at path with the app the system picks for its MIME type.
        /// </summary>
        public static void StartActivity(Context context, string path)
        {
            var mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(path).TrimStart('.'));
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.Parse("file://" + path), mimeType);
            context.StartActivity(intent);
        }
    }
}
