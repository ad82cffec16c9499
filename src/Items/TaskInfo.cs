/*
 * Describes a downloadable entry. The first four properties map to snake_case JSON keys. The
 * others hold download and broken state. ViewObject and ActionButton link an item to the views
 * that show it.
 */
using Android.Views;
using Newtonsoft.Json;

namespace Zenlanor.Items
{
    internal class TaskInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("logo_url")]
        public string LogoUrl { get; set; }

        public bool IsBroken { get; set; }
        public string BrokenState { get; set; }
        public bool IsDownloaded { get; set; }
        public string DownloadLocation { get; set; }

        // UI related
        public View ViewObject { get; set; }
        public View ActionButton { get; set; }
    }
}
