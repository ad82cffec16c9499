/*
 * Holds one process-wide instance, created by the static constructor on first use of the class.
 * Creating it starts a stopwatch and makes sure the download folder exists. Web clients registered
 * during a run can later be cancelled together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Android.OS;

namespace Zenlanor.App
{
    public class ApplicationEx
    {
        public static ApplicationEx Current { get; }

        private readonly List<WebClient> _webClients;
        private readonly Stopwatch _appTime;

        static ApplicationEx()
        {
            Current = new ApplicationEx();
        }

        private ApplicationEx()
        {
            _webClients = new List<WebClient>();
            // App time is measured from the first access of this class, not from process start.
            _appTime = Stopwatch.StartNew();
            // Path is external storage plus Zenlanor/Downloads.
            DownloadDirectory = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Zenlanor", "Downloads");

            // CreateDirectory also builds the missing parent folder.
            if (!Directory.Exists(DownloadDirectory))
            {
                Directory.CreateDirectory(DownloadDirectory);
            }
        }

        public string DownloadDirectory { get; private set; }
        /// <summary>
        /// Integer division truncates, so 2999 ms reads as 2 seconds.
        /// </summary>
        public long GetAppTimeInSeconds => _appTime.ElapsedMilliseconds / 1000;

        public void AddWebClient(WebClient webclient)
        {
            _webClients.Add(webclient);
        }

        public void CancelAllWebClients()
        {
            foreach (var webclient in _webClients)
            {
                try
                {
                    webclient.CancelAsync();
                    webclient.Dispose();
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine(ex);
                }
            }
        }
    }
}
