/*
 * Bookmark whose code and description are mapped to JSON keys; IsSelected is left out of JSON.
 */
using Android.Widget;
using Newtonsoft.Json;

namespace Zenlanor.Items
{
    internal class BookmarkInfo
    {
        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonIgnore]
        public bool IsSelected { get; set; }
    }
}
