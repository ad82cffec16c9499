/*
 * Builds the environment that every screen test shares and removes it afterwards. Once per
 * process, the static constructor wipes the temp root and points EXTERNAL_STORAGE and ANDROID_DATA
 * inside it. Each instance then clears the app data and the downloads, copies the bundled data
 * files into its own folder, starts a CodeServer over that copy and puts its Url in
 * ZENLANOR_SERVER. Tests run one at a time because they all share those variables, the root and
 * the Downloads folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Preferences;
using Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlanor.Tests
{
    /// <summary>
    /// Each test runs the app on the stand-in device against its own stand-in server and data
    /// folder, with fresh preferences and an empty download folder; no test may crash the app.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "zenlanor-tests");
        protected static readonly string Downloads = Path.Combine(Root, "sdcard", "Zenlanor", "Downloads");
        /// <summary>
        /// Each test instance gets a new folder named by a dashless Guid, so a change made by one
        /// test never reaches another.
        /// </summary>
        protected readonly string Data = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        protected readonly CodeServer Server;

        /// <summary>
        /// Runs once, before the first test, so downloads and data left by an earlier run are gone.
        /// </summary>
        static AppTest()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Path.Combine(Root, "sdcard"));
            Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(Root, "data"));
        }

        protected AppTest()
        {
            if (Directory.Exists(Path.Combine(Root, "data")))
            {
                Directory.Delete(Path.Combine(Root, "data"), true);
            }
            // Downloads may not exist before the app creates it, so the guard avoids a
            // missing-folder error; only top-level files are deleted.
            foreach (var file in Directory.Exists(Downloads) ? Directory.GetFiles(Downloads) : new string[0])
            {
                File.Delete(file);
            }
            var source = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Data, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Relative paths are kept, so data/files/notes.txt becomes Data/files/notes.txt.
                // Data is a new folder, so Copy never meets an existing file.
                File.Copy(file, target);
            }
            Server = new CodeServer(0, Data);
            Server.Start();
            Environment.SetEnvironmentVariable("ZENLANOR_SERVER", Server.Url);
        }

        protected static ISharedPreferences Prefs => PreferenceManager.GetDefaultSharedPreferences(Application.Context);

        protected static void Start(Intent intent = null)
        {
            Device.Start(typeof(MainActivity).Assembly, intent);
        }

        /// <summary>Starts the main screen and waits for the server's configuration.</summary>
        protected static void StartMain()
        {
            Start();
            See("btnExtra [Read more]");
        }

        protected static void EnterCode(string code)
        {
            Device.Type("txtCode", code);
            Device.Tap("btnContinue");
        }

        protected static void See(string text)
        {
            Assert.True(Device.WaitFor(text, 10000), "Not on the screen: " + text + "\n" + Device.Screen());
        }

        protected static void Logged(string line)
        {
            Assert.True(Device.RunUntil(() => Device.Log.Contains(line), 10000), "Not in the log: " + line + "\n" + string.Join("\n", Device.Log));
        }

        protected void Edit(string file, Action<JsonNode> change)
        {
            // The whole file is parsed and written back, so the change must come before the app
            // asks the server for it.
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(Data, file)));
            change(json);
            File.WriteAllText(Path.Combine(Data, file), json.ToJsonString());
        }

        /// <summary>
        /// The server stops first. The log check then fails the test on any line starting with
        /// Crash, even when the test body passed.
        /// </summary>
        public void Dispose()
        {
            Server.Dispose();
            Assert.DoesNotContain(Device.Log, line => line.StartsWith("Crash"));
        }
    }
}
