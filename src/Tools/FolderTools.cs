/*
 * Deletes the files in the download folder and reports any failure to HockeyApp as a tracked
 * event. The event carries the error message and the app's running time in seconds.
 */
using System.IO;
using Zenlanor.App;
using System;
using System.Collections.Generic;
using HockeyApp;

namespace Zenlanor.Tools
{
    internal static class FolderTools
    {
        public static void DeleteDownloadFolder()
        {
            try
            {
                // GetFiles is not recursive, so subfolders and their contents stay in place.
                var files = Directory.GetFiles(ApplicationEx.Current.DownloadDirectory, "*");
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                // The first failure ends the loop, so files after it are left on disk.
                var eventName = "DeleteDownloadFolderException";
                var properties = new Dictionary<string, string>();
                properties.Add("Error", ex.Message);

                var metrics = new Dictionary<string, double>();
                metrics.Add("AppTime", ApplicationEx.Current.GetAppTimeInSeconds);

                MetricsManager.TrackEvent(eventName, properties, metrics);
            }
        }
    }
}
