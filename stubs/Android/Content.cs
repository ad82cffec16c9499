// Stand-in for the Android platform's base, content, storage and package parts that the app calls
// (Java.Lang, Java.IO, Android.Content, Android.OS, Android.Net, Android.Preferences, ...),
// written from the app's calls. Storage is a folder of this machine (see Android.Host.Device.Folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace Android
{
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public interface IParcelable
    {
    }

    public interface IBinder
    {
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Device.Folder("EXTERNAL_STORAGE", "sdcard"));
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string _uri;

        Uri(string uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// The string is kept unparsed, and a null string throws ArgumentNullException here, where
        /// Android throws NullPointerException.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

        public override string ToString() => _uri;
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        /// <summary>
        /// Always 160 here, while Android reports the density of the actual screen.
        /// </summary>
        public int DensityDpi => 160;
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap
    {
        /// <summary>
        /// Only these seven extensions are known, so any other gives null, where Android knows many
        /// more.
        /// </summary>
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { "txt", "text/plain" }, { "html", "text/html" }, { "pdf", "application/pdf" }, { "png", "image/png" },
            { "jpg", "image/jpeg" }, { "zip", "application/zip" }, { "apk", "application/vnd.android.package-archive" },
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetExtensionFromMimeType(string mimeType) => Types.FirstOrDefault(t => t.Value == mimeType).Key;

        /// <summary>
        /// A null extension throws here, where Android returns null.
        /// </summary>
        public string GetMimeTypeFromExtension(string extension) => Types.TryGetValue(extension.ToLowerInvariant(), out var type) ? type : null;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        KeyboardHidden = 32,
        Orientation = 128,
        ScreenSize = 1024,
    }

    public enum LaunchMode
    {
        SingleTop = 1,
    }

    public class PackageInfo
    {
        public int VersionCode { get; internal set; }
        public string VersionName { get; internal set; }
    }

    /// <summary>Answers from the app's AndroidManifest.xml; the app is side-loaded, so it has no installer.</summary>
    public class PackageManager
    {
        /// <summary>
        /// Both arguments are ignored and the app's own manifest data comes back, where Android
        /// throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => Device.Package;

        public string GetInstallerPackageName(string packageName) => null;
    }
}

namespace Android.Content.Res
{
    public class Configuration
    {
    }

    public class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        public string PackageName => Device.PackageName;
        public PackageManager PackageManager { get; } = new PackageManager();
        public Resources Resources { get; } = new Resources();

        public void StartActivity(Intent intent) => Device.StartActivity(intent);

        /// <summary>
        /// Any name other than input_method gives null here, even for services Android provides.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : null;
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        readonly Dictionary<string, string> _extras = new Dictionary<string, string>();
        internal readonly List<string> Categories = new List<string>();
        internal readonly System.Type Component;

        public Intent(string action, Android.Net.Uri uri = null)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, System.Type type)
        {
            Component = type;
        }

        public string Action { get; internal set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }

        public bool HasCategory(string category) => Categories.Contains(category);

        public Intent PutExtra(string name, string value)
        {
            _extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => _extras.TryGetValue(name, out var value) ? value : null;

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        void Apply();
    }

    public interface IDialogInterface
    {
    }

    public interface IDialogInterfaceOnKeyListener
    {
        bool OnKey(IDialogInterface dialog, Android.Views.Keycode keyCode, Android.Views.KeyEvent e);
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    public enum DialogButtonType
    {
        Negative = -2,
        Positive = -1,
    }
}

namespace Android.Preferences
{
    using Android.Content;

    public static class PreferenceManager
    {
        /// <summary>
        /// Each call loads the file into a new object, so one taken earlier does not see a later
        /// Apply, whereas Android shares one instance that shows edits at once.
        /// </summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
            new SharedPreferences(Path.Combine(Device.Folder("ANDROID_DATA", "data"), Device.PackageName, "shared_prefs", Device.PackageName + "_preferences.xml"));
    }

    /// <summary>The preferences file, in Android's own XML form; an editor reads it afresh and writes it on Apply.</summary>
    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string _file;
        readonly XElement _map;

        public SharedPreferences(string file)
        {
            _file = file;
            _map = System.IO.File.Exists(file) ? XElement.Load(file) : new XElement("map");
        }

        XElement Find(string key) => _map.Elements().FirstOrDefault(e => (string)e.Attribute("name") == key);

        /// <summary>
        /// A boolean entry read as a string gives its empty text here, and GetBoolean on a string
        /// entry gives defValue, where Android throws ClassCastException in both cases.
        /// </summary>
        public string GetString(string key, string defValue) => Find(key)?.Value ?? defValue;

        public bool GetBoolean(string key, bool defValue) => (bool?)Find(key)?.Attribute("value") ?? defValue;

        public ISharedPreferencesEditor Edit() => new SharedPreferences(_file);

        public ISharedPreferencesEditor PutString(string key, string value) => Put(new XElement("string", new XAttribute("name", key), value));

        public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(new XElement("boolean", new XAttribute("name", key), new XAttribute("value", value)));

        ISharedPreferencesEditor Put(XElement entry)
        {
            Find((string)entry.Attribute("name"))?.Remove();
            _map.Add(entry);
            return this;
        }

        public void Apply()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            _map.Save(_file);
        }
    }
}
