/*
 * Tests the screen that lists a code's files. Most tests reach it from the main screen through
 * OpenDemo, which enters DEMO2024 and answers its two messages in order. One test starts
 * TasksActivity directly with Config and Options extras instead. The assertions match the text
 * dump of the screen, where each row lists its logo, name, description, progress bar and button
 * state.
 */
using System.IO;
using System.Text.Json.Nodes;
using Android.App;
using Android.Content;
using Android.Host;
using Xunit;

namespace Zenlanor.Tests
{
    public class FilesScreenTests : AppTest
    {
        /// <summary>Opens the demo code's files and answers its two messages.</summary>
        static void OpenDemo()
        {
            StartMain();
            EnterCode("DEMO2024");
            See("-- dialog: Hello");
            // Positive closes the package message, which must close before the second message
            // shows.
            Device.Press(DialogButtonType.Positive);
            See("-- dialog: Welcome");
            Device.Press(DialogButtonType.Negative);
            // Waits until no control in the dump is disabled before any row is tapped.
            Assert.True(Device.RunUntil(() => !Device.Screen().Contains("(disabled)")), Device.Screen());
        }

        [Fact]
        public void TheListShowsEachFileWithItsLogoAndMarksPagesAndDeadLinksBroken()
        {
            // Adds a fourth entry with a relative URL and no description or logo. Row 4 therefore
            // shows an empty logo and description, and tapping it gets the server's 404.
            Edit("codes.json", c => c["DEMO2024"]["apks"].AsArray().Add(new JsonObject { ["name"] = "gone.zip", ["download_url"] = "/files/gone.zip" }));
            OpenDemo();
            var screen = Device.Screen();
            Assert.Contains("descriptionTextView \"A few sample files to try the app with.\"", screen);
            // Only row 1 is matched with its row number and logo. The other rows are matched from
            // their name down.
            Assert.Contains("row 1:\n  uiTaskLogo <image of 69 bytes>\n  uiTaskName \"notes.txt\"\n  uiTaskDescription \"Plain text notes\"\n  progressBar (0%)\n  uiTaskButton <taskStart>\n", screen);
            Assert.Contains("uiTaskName \"manual.pdf\"\n  uiTaskDescription \"A one-page PDF manual\"\n  progressBar (0%)\n  uiTaskButton <taskStart>\n", screen);
            Assert.Contains("uiTaskName \"page.html\"\n  uiTaskDescription \"A small HTML page\"\n  progressBar (0%)\n  uiTaskButton <taskBroken>\n", screen);
            Assert.Contains("row 4:\n  uiTaskLogo\n  uiTaskName \"gone.zip\"\n  uiTaskDescription\n  progressBar (0%)\n  uiTaskButton <taskBroken>\n", screen);
            // Rows are numbered from 1, so 3 is page.html. It is marked broken, and tapping it
            // shows the error dialog instead of downloading.
            Device.Tap("uiTaskName", 3);
            See("-- dialog: An error has occurred\nThe URL is not a File\n");
            // Back closes the error dialog so that row 4 can be tapped.
            Device.Back();
            Device.Tap("uiTaskName", 4);
            See("(404) Not Found");
        }

        [Fact]
        public void TappingAFileDownloadsItBehindTheThrottleDialogAndTappingAgainOpensIt()
        {
            OpenDemo();
            Device.Tap("uiTaskName", 1);
            // The first tap shows the download dialog straight away.
            Assert.Contains("uiProText \"Downloading file... Please wait.", Device.Screen());
            // Back while the download runs brings up the leave-screen dialog. Negative stays on
            // the screen, and the download finishes in the background.
            Device.Back();
            Assert.Contains("-- dialog: Enter a new Code", Device.Screen());
            Device.Press(DialogButtonType.Negative);
            See("progressBar (100%)\n  uiTaskButton <taskFinished>");
            // The saved file must match the server's copy exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(Data, "files", "notes.txt")), File.ReadAllText(Path.Combine(Downloads, "notes.txt")));
            Logged("Toast: notes.txt Download Started.");
            Logged("Toast: notes.txt Download Finished.");
            Assert.DoesNotContain("Downloading file", Device.Screen());
            Device.Tap("uiTaskName", 1);
            // A tap on a finished row opens the file with a VIEW intent and its text/plain type
            // instead of downloading it again.
            Logged("System opens: android.intent.action.VIEW file://" + Path.Combine(Downloads, "notes.txt") + " (text/plain)");
        }

        [Fact]
        public void FilterIsAProFeatureForBasicAndTheTextIsCleared()
        {
            OpenDemo();
            Device.Type("filterText", "pdf");
            // The search action triggers the Pro check. For Basic this shows the Pro dialog,
            // empties the field and saves "" rather than leaving the preference unset.
            Device.Search("filterText");
            See("-- dialog: Zenlanor Pro Feature");
            Assert.Contains("filterText\n", Device.Screen());
            Assert.Equal("", Prefs.GetString("Filter_Text", null));
        }

        [Fact]
        public void BehindTheCheckTheFilterRanksTheRowsAndIsKept()
        {
            var config = new JsonObject { ["package_name"] = "Pro Package", ["apks"] = new JsonArray() };
            foreach (var name in new[] { "notes.txt", "manual.pdf", "page.html" })
            {
                // Absolute URLs are needed because no code lookup supplies a base.
                config["apks"].AsArray().Add(new JsonObject { ["name"] = name, ["download_url"] = Server.Url + "/files/" + name });
            }
            // Options set testmode on and turn the messages and timers off, so no dialog covers
            // the list.
            var options = "{\"testmode\":\"on\",\"message_status\":\"off\",\"message_timer\":0,\"influencer_timer\":0}";
            Start(new Intent(Application.Context, typeof(TasksActivity)).PutExtra("Config", config.ToJsonString()).PutExtra("Options", options));
            // Filter_Text is written before the list loads, and manual.pdf moving to row 1 shows
            // that the list was ranked by it.
            Prefs.Edit().PutString("Filter_Text", "pdf").Apply();
            See("row 1:\n  uiTaskLogo\n  uiTaskName \"manual.pdf\"");
            Device.Type("filterText", "html");
            // The clear button applies the newly typed text "html" and saves it, so page.html
            // moves to the top.
            Device.Tap("filterClearButton");
            See("row 1:\n  uiTaskLogo\n  uiTaskName \"page.html\"");
            Assert.Equal("html", Prefs.GetString("Filter_Text", ""));
        }

        [Fact]
        public void ThePackageMessageComesFirstThenTheDynamicMessageWithItsLink()
        {
            StartMain();
            EnterCode("DEMO2024");
            See("-- dialog: Hello\nThis package holds a text file, a PDF and an HTML page.");
            // Giving the app 700 ms while the first message is open shows that the second one
            // waits for it to close.
            Device.RunUntilIdle(700);
            Assert.DoesNotContain("Welcome", Device.Screen());
            Device.Press(DialogButtonType.Positive);
            See("-- dialog: Welcome\nThanks for trying the stand-in server.\n[Visit] [Dismiss]");
            // Positive on the second message is its Visit button, which opens that message's link.
            Device.Press(DialogButtonType.Positive);
            Logged("System opens: android.intent.action.VIEW https://www.sharecodes.example/visit");
        }

        [Fact]
        public void BackOrUpAsksBeforeReturningToTheMainScreen()
        {
            OpenDemo();
            Device.Back();
            See("-- dialog: Enter a new Code\nAre you sure you want to enter a new code?");
            // Negative keeps the files screen. The home menu item then asks the same question.
            Device.Press(DialogButtonType.Negative);
            Device.Menu("home");
            See("-- dialog: Enter a new Code");
            Device.Press(DialogButtonType.Positive);
            See("== Zenlanor ==");
            // One activity remains, so the files screen closed rather than stacking a new main
            // screen on top.
            Assert.Single(Device.Activities);
        }
    }
}
