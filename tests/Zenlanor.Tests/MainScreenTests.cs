/*
 * Tests the main screen: loading the configuration at start, entering codes and PINs, the menus,
 * the Pro gates and the update check. Preferences are sometimes written right after Start, so the
 * app reads the seeded value once it loads. To get past the Pro check, some tests use reflection
 * to set MainActivity's private _res to a JObject with testmode on, or to call private dialog
 * methods directly. Server.Dispose is called before or after startup to pick which request fails.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content;
using Android.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zenlanor.Tests
{
    public class MainScreenTests : AppTest
    {
        [Fact]
        public void StartRestoresTheLastCodeAndShowsTheFrontMessageWithItsLink()
        {
            Start();
            // Entered_Code is seeded after Start, and it still fills txtCode, so the app reads it
            // when the configuration arrives.
            Prefs.Edit().PutString("Entered_Code", "DEMO2024").Apply();
            See("btnExtra [Read more]");
            Assert.Contains("txtMessage \"News from the stand-in server.\"", Device.Screen());
            Assert.Contains("txtCode \"DEMO2024\"\nbtnContinue [Continue]\n", Device.Screen());
            Device.Tap("btnExtra");
            Logged("System opens: android.intent.action.VIEW https://www.sharecodes.example/news");
        }

        [Fact]
        public void StartWithTheServerDownOffersRetryAndClose()
        {
            // The server is stopped before Start, so even the first configuration request fails.
            Server.Dispose();
            Start();
            See("-- dialog: No Internet Access");
            // Keeps the activity showing the first error dialog. Retry must bring up a different
            // top activity that fails again, and Close must end the app.
            var first = Device.Top;
            Device.Press(DialogButtonType.Positive);
            Assert.True(Device.RunUntil(() => Device.Top != first && Device.Screen().Contains("No Internet Access")));
            Device.Press(DialogButtonType.Negative);
            Assert.True(Device.RunUntil(() => !Device.Running));
        }

        [Fact]
        public void AGoodCodeOpensItsFilesAndIsSavedAsLastCodeAndBookmark()
        {
            StartMain();
            // With seven characters Continue stays disabled; EnterCode then supplies all eight.
            Device.Type("txtCode", "DEMO202");
            Assert.Contains("btnContinue [Continue] (disabled)", Device.Screen());
            EnterCode("DEMO2024");
            See("titleTextView \"Demo Package\"");
            Assert.Equal("DEMO2024", Prefs.GetString("Entered_Code", ""));
            // The bookmark uses the package title as its description.
            Assert.Equal("[{\"description\":\"Demo Package\",\"code\":\"DEMO2024\"}]", Prefs.GetString("Bookmarks", ""));
        }

        [Fact]
        public void AnUnknownCodeShowsTheServersMessageAndIsNotSaved()
        {
            StartMain();
            EnterCode("NOPE9999");
            See("-- dialog: An error has occurred\nThe code NOPE9999 was not found");
            // A rejected code leaves Entered_Code unset, so the "" default comes back.
            Assert.Equal("", Prefs.GetString("Entered_Code", ""));
        }

        [Fact]
        public void AnUnreachableCodeServerShowsTheConnectionError()
        {
            StartMain();
            // Stopping the server after the configuration has loaded makes only the code request
            // fail.
            Server.Dispose();
            EnterCode("DEMO2024");
            See("Please make sure you have an active internet connection.");
            // No files screen opened, and Continue is enabled again for another try.
            Assert.Single(Device.Activities);
            Assert.Contains("btnContinue [Continue]\n", Device.Screen());
        }

        [Fact]
        public void ContinueBeforeTheConfigurationHasLoadedWaitsForIt()
        {
            Start();
            // Continue is tapped before the configuration has loaded. The test taps again once
            // Read more shows that the load has finished.
            EnterCode("DEMO2024");
            See("btnExtra [Read more]");
            Device.Tap("btnContinue");
            See("titleTextView \"Demo Package\"");
        }

        [Fact]
        public void APinLockedCodeOpensOnlyWithTheRightPin()
        {
            StartMain();
            EnterCode("LOCK1234");
            See("txtPinMsg \"Enter the PIN from the creator\"");
            // Negative cancels the PIN dialog, and Continue on the main screen becomes usable
            // again.
            Device.Press(DialogButtonType.Negative);
            Assert.True(Device.RunUntil(() => Device.Screen().Contains("btnContinue [Continue]\n")));
            Device.Tap("btnContinue");
            Device.Tap("btnActionPin");
            Logged("System opens: android.intent.action.VIEW https://www.sharecodes.example/pin");
            Device.Type("txtPin", "432");
            // Three digits keep the PIN Continue disabled; four enable it.
            Assert.Contains("btnPinContinue [Continue] (disabled)", Device.Screen());
            Device.Type("txtPin", "1111");
            Device.Tap("btnPinContinue");
            See("-- dialog: You entered the wrong pin");
            // A wrong PIN clears the field before the error dialog is dismissed.
            Assert.Contains("  txtPin\n", Device.Screen());
            Device.Press(DialogButtonType.Positive);
            Device.Type("txtPin", "4321");
            Device.Tap("btnPinContinue");
            See("titleTextView \"Locked Package\"");
            // Only the accepted PIN is saved.
            Assert.Equal("4321", Prefs.GetString("Pin", ""));
        }

        [Fact]
        public void InfoOffersToCreateACodeOnTheSite()
        {
            StartMain();
            Device.Tap("imbuttonInfo");
            See("-- dialog: Don't have a code?");
            Device.Press(DialogButtonType.Positive);
            Logged("System opens: android.intent.action.VIEW https://www.sharecodes.example");
        }

        [Fact]
        public void TheBookmarksButtonSaysTheFeatureIsComing()
        {
            StartMain();
            Device.Tap("buttonBookmarks");
            See("-- dialog: Bookmark feature is coming soon");
        }

        [Fact]
        public void ProShowsBasicAndTheSavedKeyAndActivationGivesTheServersRefusal()
        {
            Start();
            // The saved licence key seeded in sl shows in the key field when the Pro dialog opens.
            Prefs.Edit().PutString("sl", "OLD-KEY").Apply();
            See("btnExtra [Read more]");
            Device.Menu("action_pro");
            See("RD_ActivationState \"Basic\"");
            Assert.Contains("RD_EditLicenseKey \"OLD-KEY\"", Device.Screen());
            Device.Tap("RD_btnSubscribe");
            Logged("System opens: android.intent.action.VIEW http://www.product.example");
            Device.Tap("RD_btnInfo");
            See("- Faster and parallel downloads");
            Device.Press(DialogButtonType.Positive);
            Device.Type("RD_EditLicenseKey", "ABC-123");
            Device.Tap("RD_btnActivate");
            See("-- dialog: Activation Result\nThe licence key ABC-123 is not valid");
            // The new key is saved even though the server refuses it.
            Assert.Equal("ABC-123", Prefs.GetString("sl", ""));
        }

        [Fact]
        public void OptionsAreDisabledForBasicAndBehindTheCheckSaveAdsAndRestart()
        {
            StartMain();
            Device.Menu("action_options");
            // For Basic the switch is off and disabled. Negative closes the dialog without
            // restarting.
            See("swAdvertising [Show messages] (off) (disabled)");
            Device.Press(DialogButtonType.Negative);
            var main = Device.Top;
            // Setting _res to testmode on and reopening the dialog through ShowOptionsDialog gets
            // past the Pro check.
            typeof(MainActivity).GetField("_res", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, JObject.Parse("{\"testmode\":\"on\"}"));
            typeof(MainActivity).GetMethod("ShowOptionsDialog", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null);
            See("swAdvertising [Show messages] (on)");
            Device.Tap("swAdvertising");
            // Tapping the switch writes ads as false at once, before the dialog closes.
            Assert.False(Prefs.GetBoolean("ads", true));
            Device.Press(DialogButtonType.Negative);
            // This time Negative restarts the main screen, so the top activity changes.
            Assert.True(Device.RunUntil(() => Device.Top != main && Device.Screen().Contains("[Read more]")));
        }

        [Fact]
        public void BookmarksAreProAndBehindTheCheckAreEditedDeletedAndSelected()
        {
            Start();
            Prefs.Edit().PutString("Bookmarks", "[{\"description\":\"Demo\",\"code\":\"DEMO2024\"},{\"description\":\"Old\",\"code\":\"GONE0000\"}]").Apply();
            See("btnExtra [Read more]");
            Device.Menu("action_bookmarks");
            See("Bookmark Codes is a Zenlanor Pro feature");
            Device.Press(DialogButtonType.Positive);
            // Calling ShowBookmarks directly skips the Pro dialog that the menu item showed.
            typeof(MainActivity).GetMethod("ShowBookmarks", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Device.Top, null);
            // Deletes the second bookmark, GONE0000. The next line confirms the delete.
            Device.Tap("Bookmark_btnDelete", 2);
            See("-- dialog: Delete?");
            Device.Press(DialogButtonType.Positive);
            Assert.DoesNotContain("GONE0000", Device.Screen());
            Device.Type("Bookmark_Description", "My demo");
            Device.Tap("Bookmark_btnSelect");
            See("titleTextView \"Demo Package\"");
            // Selecting a bookmark opens its code and stores the edited description in place of
            // the old one.
            Assert.Equal("[{\"description\":\"My demo\",\"code\":\"DEMO2024\"}]", Prefs.GetString("Bookmarks", ""));
        }

        [Fact]
        public void DeleteFilesEmptiesTheDownloadFolderAfterConfirmation()
        {
            StartMain();
            File.WriteAllText(Path.Combine(Downloads, "old.txt"), "old");
            Device.Menu("action_delete_files");
            See("Do you want to delete all files from the Zenlanor download folder?");
            Device.Press(DialogButtonType.Positive);
            // Only after confirmation is every file gone from Downloads.
            Assert.Empty(Directory.GetFiles(Downloads));
        }

        [Fact]
        public void DisclaimerAndAboutShowTheirTextsWithTheManifestsVersion()
        {
            StartMain();
            Device.Menu("action_disclaimer");
            See("-- dialog: Disclaimer\nZenlanor does not store or host any files");
            Device.Press(DialogButtonType.Positive);
            Device.Menu("action_about");
            // The version line comes from the app manifest.
            See("-- dialog: About\nVersion:\n\n- 1.0\n");
        }

        [Fact]
        public void ANewerServerVersionForcesTheUpdateAndNoCodeIsProcessed()
        {
            // With update on and a server version of 2, which is above the installed 1.0, the
            // update becomes mandatory.
            Edit("config.json", c =>
            {
                c["update"] = "on";
                c["server_app_version"] = 2;
            });
            Start();
            See("-- dialog: Update required");
            Device.Press(DialogButtonType.Positive);
            Logged("System opens: android.intent.action.VIEW https://www.sharecodes.example/update");
            // After the update link opens, the main screen stays, but the next code is refused
            // with the same dialog.
            See("btnExtra [Read more]");
            EnterCode("DEMO2024");
            See("-- dialog: Update required");
        }

        [Fact]
        public void AnAwaitedCancelableMessageEndsWhenBackClosesIt()
        {
            StartMain();
            // Calls the static Dialogs.ShowMsgAsync through reflection with the top activity, a
            // title, a message and true as the last argument. The test keeps the returned Task so
            // it can check that Back completes it.
            var shown = (Task)typeof(MainActivity).Assembly.GetType("Zenlanor.Tools.Dialogs").GetMethod("ShowMsgAsync").Invoke(null, new object[] { Device.Top, "Note", "Read me", true });
            See("-- dialog: Note");
            Device.Back();
            Assert.True(Device.RunUntil(() => shown.IsCompleted, 10000));
        }

        [Fact]
        public void UpdateOnWithTheInstalledVersionAsksNothingButTakesNoCode()
        {
            // Update on with the installed version asks nothing, yet the code still opens no files
            // screen.
            Edit("config.json", c => c["update"] = "on");
            StartMain();
            EnterCode("DEMO2024");
            // Letting the app go idle makes sure every pending step has run before the screen is
            // checked.
            Device.RunUntilIdle();
            Assert.DoesNotContain("-- dialog", Device.Screen());
            Assert.Single(Device.Activities);
        }

        [Fact]
        public void UpdateOffWithANewerServerVersionAsksNothing()
        {
            // With update off, a newer server version is ignored and the code opens normally.
            Edit("config.json", c => c["server_app_version"] = 2);
            StartMain();
            EnterCode("DEMO2024");
            See("titleTextView \"Demo Package\"");
            Assert.DoesNotContain("Update required", Device.Screen());
        }
    }
}
