/*
 * Runs the launcher screen where the user enters an eight-character code, sends it to the server
 * and passes the returned configuration to TasksActivity. OnCreate wires the views and restores
 * the last accepted code from shared preferences. BuildLayout then loads remote settings
 * asynchronously into _res and copies a subset into _resShare. ProcessInput does nothing until
 * _res is set; after that it forces an update, or fetches the code, optionally gates it behind
 * VerifyPin, records a bookmark and starts the next activity. Bookmarks are one JSON list under
 * the "Bookmarks" preference, shared by AddNewBookmark and ShowBookmarks, and most branches report
 * a metrics event carrying an AppTime measurement.
 */
using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Support.V7.App;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Text;
using Android.Views;
using Android.Net;
using Android.Graphics;
using Android.Preferences;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.Linq;
using HockeyApp;
using HockeyApp.Android;
using System.Collections.Generic;
using Zenlanor.Items;
using Zenlanor.Tools;
using Zenlanor.Extensions;
using Zenlanor.Network;
using Android.Support.V7.Widget;
using Zenlanor.App;
using System.Net.Security;
using Zenlanor.Adapter;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Zenlanor
{
	/// <summary>
	/// Because orientation, keyboard and screen-size changes are handled here, rotation does not
	/// recreate the activity, so _res and open dialogs survive it. SingleTop avoids stacking copies
	/// of this screen, and the extra intent filter also lists the app in the leanback (TV)
	/// launcher.
	/// </summary>
	[Activity(Label="Zenlanor", Exported = true, MainLauncher = true, ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize), AlwaysRetainTaskState = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, Name = "com.aot.zenlanor.MainActivity")]
	[IntentFilter(new[] { "android.intent.action.MAIN" }, Categories = new[] { "android.intent.category.LEANBACK_LAUNCHER" })]
	public class MainActivity : AppCompatActivity
	{
		// Enabled only while the code field holds exactly eight characters, and disabled while
		// ProcessInput has a request in flight.
		private Button _uiButtonContinue;
		private EditText _txtCode;
		// Progress dialog created by ProcessInput; DismissProgressDialog closes it on each exit
		// path and in OnDestroy.
		private AlertDialog _progress;
		// Set in OnCreateOptionsMenu; BuildLayout may run before the menu exists, hence its
		// null-conditional access.
		private IMenuItem _menuItemPro;
		// Remote settings read dynamically by field name; null until CardViewLayout.BuildLayout
		// returns a result, and ProcessInput returns early while it is null.
		dynamic _res;
		// The subset of _res sent to TasksActivity as the serialised "Options" extra; filled in by
		// BuildLayout.
		JObject _resShare;
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// If the launcher starts a second instance on top of an existing task, this instance
			// closes so the user returns to the running one.
			if (!IsTaskRoot && Intent.HasCategory(Intent.CategoryLauncher) && Intent.Action != null && Intent.Action.Equals(Intent.ActionMain)) {
                Finish();
                return;
            }

			// Runs ApplicationEx's static constructor now, so its static initialisation is done
			// before any handler below reads ApplicationEx.Current.
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ApplicationEx).TypeHandle);

			SetContentView(Resource.Layout.activity_main);
			_txtCode = FindViewById<EditText>(Resource.Id.txtCode);
			_uiButtonContinue = FindViewById<Button> (Resource.Id.btnContinue);
			var imbuttonInfo = FindViewById<ImageButton> (Resource.Id.imbuttonInfo);
			var buttonBookmarks = FindViewById<Button> (Resource.Id.buttonBookmarks);
			imbuttonInfo.Click += (sender, args) =>
			{
				ShowInfo ();
			};
			buttonBookmarks.Click += (sender, args) =>
			{
				ShowBookMarkIsPremium();
			};
			var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar> (Resource.Id.ZenlanorToolbar);
			SetSupportActionBar (toolbar);
			SupportActionBar.SetDisplayShowHomeEnabled (true);
			SupportActionBar.Title = "Zenlanor";
			SupportActionBar.SetLogo(Resource.Drawable.Icon);
			SupportActionBar.SetDisplayUseLogoEnabled (true);
			// Registers crash reporting and usage metrics; every TrackEvent call in this class
			// goes through this metrics manager.
			CrashManager.Register(this);
			HockeyApp.Android.Metrics.MetricsManager.Register(Application);
			HockeyApp.Android.Metrics.MetricsManager.EnableUserMetrics();


			// The handler keeps the Continue button's enabled state and the field's opacity in
			// step with the text length.
			_txtCode.AfterTextChanged += TxtCode_AfterTextChanged;
			_uiButtonContinue.Click += (sender, args) => 
			{
				ProcessInput();
			};

			// load entered code from preferences
			_txtCode.Text = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this).GetString("Entered_Code","");
			// Setting Text above already fired TxtCode_AfterTextChanged, so the button state
			// matches the restored code; focus moves to Continue only when that code has all eight
			// characters.
			if (!string.IsNullOrEmpty(_txtCode.Text) && _txtCode.Text.Length == 8)
			{
				_uiButtonContinue.RequestFocus ();
			}

			// BuildLayout is async void, so OnCreate returns before the remote settings arrive.
			BuildLayout ();
		}

		protected override void OnStart()
		{
			base.OnStart();
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		// Fetches remote settings, decides show_custom_message, builds _resShare, awaits a forced
		// update if one is requested, then shows the optional front message. Worked example:
		// testmode "on" with the "ads" preference false stores show_custom_message false, so the
		// front message is skipped; any other testmode stores true and tints the Pro icon orange.
		private async void BuildLayout()
		{
			var cardViewLayout = new CardViewLayout ();
			var res = await cardViewLayout.BuildLayout (this);
			_res = res;
			// A null result leaves _res null; the settings-dependent steps below are skipped and
			// ProcessInput keeps returning early.
			if (_res == null) {
				return;
			}
			if ((string)_res.testmode == "on") {
				var showMessage = PreferenceManager.GetDefaultSharedPreferences (this).GetBoolean ("ads", true);
				((JObject)_res).Add ("show_custom_message", showMessage);
			} else {
				ColorFilter filter = new LightingColorFilter (Android.Graphics.Color.Orange, Android.Graphics.Color.Orange);
				_menuItemPro?.Icon.SetColorFilter (filter);
				((JObject)_res).Add ("show_custom_message", true);
			}
			// Nine fields travel to TasksActivity; show_custom_message has to be added to _res
			// above before it can be copied here.
			_resShare = new JObject ();
			_resShare.Add ("testmode", _res.testmode);
			_resShare.Add ("message_status", _res.message_status);
			_resShare.Add ("message_timer", _res.message_timer);
			_resShare.Add ("influencer_timer", _res.influencer_timer);
			_resShare.Add ("message_title", _res.message_title);
			_resShare.Add ("message_text", _res.message_text);
			_resShare.Add ("message_button_label", _res.message_button_label);
			_resShare.Add ("message_link", _res.message_link);
			_resShare.Add ("show_custom_message", _res.show_custom_message);
			// The forced update is awaited before the front message is built, so an update prompt
			// comes first.
			if (_res.update == "on") {
				var serverVersion = (int)_res.server_app_version;
				var updateUrl = (string)_res.update_url;
				await AutoUpdater.ForceUpdate (this, serverVersion, updateUrl);
			}
			try
			{
				// Any failure in this block, such as a missing field read through the dynamic
				// object, is reported as FrontLayoutMessageException instead of escaping the async
				// void method.
				if (_res.front_message_status == "on" && _res.show_custom_message == true)
				{
					var btnExtra = FindViewById<Button>(Resource.Id.btnExtra);
					// The extra button is shown only when a label is present; the message text
					// below is set either way.
					if (!string.IsNullOrEmpty((string)_res.front_message_button_label))
					{
						btnExtra.Visibility = ViewStates.Visible;
						btnExtra.Text = _res.front_message_button_label;
						btnExtra.Click += (sender, args) =>
						{
							try
							{
								// The link is read from _res at click time. A parse failure, or no
								// app able to open it, is reported as FrontMessageLinkException
								// instead of being thrown.
								Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse((string)_res.front_message_link));
								StartActivity(intent);

								string TrackEventName = "FrontMessageActionButtonClicked";
								Dictionary<string, string> Properties = new Dictionary<string, string>() {
			                        { "Link", (string)_res.front_message_link },
									{ "Ip", (string)_res.ip },
			                    };
								Dictionary<string, double> Measurements = new Dictionary<string, double>() {
			                        { "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
			                    };
								MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
							}
							catch(Exception ex)
							{
								string TrackEventName = "FrontMessageLinkException";
								Dictionary<string, string> Properties = new Dictionary<string, string>() {
									{ "Error", ex.Message },
								};
								Dictionary<string, double> Measurements = new Dictionary<string, double>() {
									{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
								};
								MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
							}
						};
					}
					var txtMessage = FindViewById<TextView>(Resource.Id.txtMessage);
					txtMessage.Text = _res.front_message_text;
				}
			}
			catch(Exception ex)
			{
				var TrackEventName = "FrontLayoutMessageException";
				var Properties = new Dictionary<string, string>()
				{
					{ "Error", ex.Message },
				};
				var Measurements = new Dictionary<string, double>()
				{
					{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
				};
				MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
			}
		}

		// The advertising switch can only be changed in test mode. Toggling it writes "ads" at
		// once and sets wasChanged, so Apply restarts the activity and BuildLayout rereads the
		// value. Because the dialog is not cancelable, Apply is its only way out.
		protected void ShowOptionsDialog()
		{
			var wasChanged = false;
			var ads = PreferenceManager.GetDefaultSharedPreferences(this).GetBoolean ("ads", true);
			var optionsView = LayoutInflater.Inflate(Resource.Layout.options_layout, null);
			var builder = new AlertDialog.Builder(this);
			builder.SetTitle ("Options");
			builder.SetView(optionsView);
			builder.SetCancelable (false);
			builder.SetNegativeButton("Apply", (s, args) => 
			{
				if (wasChanged) {
					ActivityTools.Restart (this);
				}
			});
			var swAds = optionsView.FindViewById<Android.Support.V7.Widget.SwitchCompat> (Resource.Id.swAdvertising);
			// Outside test mode the switch keeps its layout defaults and gets no handler, so
			// nothing can change.
			if ((string)_res.testmode == "on") {
				swAds.Enabled = true;
				swAds.Checked = ads;
				swAds.CheckedChange += (sender, args) =>
				{
					wasChanged = true;
					var prefs = PreferenceManager.GetDefaultSharedPreferences (this);
					var editor = prefs.Edit ();
					editor.PutBoolean ("ads", args.IsChecked);
					editor.Apply ();
				};
			}
			var dialog = builder.Create ();
			dialog.Show ();
		}

		public override void OnConfigurationChanged (Android.Content.Res.Configuration newConfig)
		{
			base.OnConfigurationChanged (newConfig);
		}

		protected override void OnDestroy()
		{
			DismissProgressDialog();
			base.OnDestroy();
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate (Resource.Menu.main, menu);
			// Kept so BuildLayout can tint this item's icon once the settings arrive.
			_menuItemPro = menu.FindItem (Resource.Id.action_pro);
			return base.OnCreateOptionsMenu(menu);
		}

		// Each item id is tested on its own and every path falls through to the base call. The Pro
		// and Bookmarks entries read _res directly.
		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			if (Resource.Id.action_pro == item.ItemId)
			{
				Dialogs.ShowRegDialog(this, _res);
            }

			if(Resource.Id.action_options == item.ItemId)
			{
				ShowOptionsDialog ();
			}

			if (Resource.Id.action_bookmarks == item.ItemId) {
				// The saved-bookmarks list opens only in test mode; otherwise a Pro-feature
				// message is shown.
				if ((string)_res.testmode == "on") {
					ShowBookmarks ();
				} else {
					Dialogs.ShowMsg(this, "Bookmark Codes is a Zenlanor Pro feature", null, false);
				}
			}

			if (Resource.Id.action_delete_files == item.ItemId)
			{
				ShowDeleteAction();
			}

			if (Resource.Id.action_disclaimer == item.ItemId)
			{
				ShowDisclaimer();
			}

			if (Resource.Id.action_about == item.ItemId)
			{
				ShowAbout();
			}

			return base.OnOptionsItemSelected (item);
		}

		// Shows the saved bookmarks. When the dialog closes, the first entry flagged IsSelected
		// moves to the front, the list is saved back, and that entry's code is entered and
		// submitted. Example: [A, B, C] with C selected is saved as [C, A, B], and C's code goes
		// through ProcessInput.
		private async void ShowBookmarks()
		{
			var view = LayoutInflater.Inflate(Resource.Layout.bookmarkslayout, null);
			var builder = new AlertDialog.Builder(this);
			builder.SetView(view);
			var list = view.FindViewById<ListView>(Resource.Id.listBookmarks);
			list.ChoiceMode = ChoiceMode.Single;
			list.ItemsCanFocus = true;
			var prefs = PreferenceManager.GetDefaultSharedPreferences(this);
			var bookmarksJson = prefs.GetString("Bookmarks","");
			var bookmarks = JsonConvert.DeserializeObject<ObservableCollection<BookmarkInfo>>(bookmarksJson);
			// With nothing saved, the preference is an empty string, which deserialises to null,
			// so no dialog opens.
			if (bookmarks == null)
			{
				return;
			}
			var dialog = builder.Create();
			// The adapter receives the dialog as well as the collection it edits.
			list.Adapter = new BookmarkListAdapter(this, bookmarks, dialog);
			dialog.Show();
			// Clearing these flags lets views inside the dialog take focus and bring up the soft
			// keyboard.
			dialog.Window.ClearFlags(WindowManagerFlags.AltFocusableIm | WindowManagerFlags.NotFocusable);
			dialog.DismissEvent += (sender, args) =>
			{
				var selected = bookmarks.FirstOrDefault(x => x.IsSelected == true);
				if(selected != null)
				{
					bookmarks.Move(bookmarks.IndexOf(selected), 0);
				}
				// The list is saved on every dismissal, so any edits made to the collection while
				// the dialog was open are kept as well.
				bookmarksJson = JsonConvert.SerializeObject(bookmarks);
				var editor = prefs.Edit();
				editor.PutString("Bookmarks",bookmarksJson);
				editor.Apply();
				if(selected != null)
				{
					// Setting the text fires AfterTextChanged before ProcessInput reads the field.
					_txtCode.Text = selected.Code;
					ProcessInput();
				}
			};
		}

		private void ShowDisclaimer()
		{
			var builder = new AlertDialog.Builder(this);
			builder.SetCancelable(false);
			builder.SetTitle("Disclaimer");
			builder.SetMessage("Zenlanor does not store or host any files or create/distribute any codes. Please be wary of codes from third parties and use only codes from sources you trust. Zenlanor is based on user generated content. Users are able to provide direct links to any kind of files which are hosted somewhere else and are publicly available. sharecodes.example is in compliance with 17 U.S.C. * 512 and the Digital Millennium Copyright Act (DMCA).");
			builder.SetPositiveButton("Dismiss",(s, args) =>
			{
				string TrackEventName = "ShowDisclaimerButtonClicked";
				Dictionary<string, string> Properties = new Dictionary<string, string>() {
					{ "Clicked", "Clicked" },
				};
				Dictionary<string, double> Measurements = new Dictionary<string, double>() {
					{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
				};
				MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
			});
			var dialog = builder.Create();
			dialog.Show();
		}

		private void ShowAbout()
		{
			var builder = new AlertDialog.Builder(this);
			builder.SetCancelable(false);
			builder.SetTitle("About");
			// The version name comes from the installed package, so the About text follows the
			// build.
			var info  = PackageManager.GetPackageInfo(PackageName, 0);
			var versionName = info.VersionName;
			builder.SetMessage($"Version:\n\n- {versionName}\n\nChangelog:\n\n- Added Full Screen Dialogs");
			builder.SetPositiveButton("Dismiss",(s, args) =>
			{

			});
			var dialog = builder.Create();
			dialog.Show();
		}

		private void ShowBookMarkIsPremium()
		{
			var builder = new AlertDialog.Builder(this);
			builder.SetCancelable(false);
			builder.SetTitle("Bookmark feature is coming soon");
			builder.SetPositiveButton("Dismiss",(s, args) =>
			{
			});
			var dialog = builder.Create();
			dialog.Show();
		}

		private void ShowInfo()
		{
			var builder = new AlertDialog.Builder(this);
			builder.SetCancelable(false);
			builder.SetTitle("Don't have a code?");
			builder.SetMessage("No problem!\nCreate your own Zenlanor code containing links to your files at\n\nhttps://sharecodes.example\n\nZenlanor does not host files or create and distribute any codes! \nPlease be wary of codes from third parties and use only sources you trust.");
			builder.SetPositiveButton("Create Code",(s, args) =>
			{
				string TrackEventName = "CreateCodeButtonClicked";
				Dictionary<string, string> Properties = new Dictionary<string, string>() {
					{ "Clicked", "Clicked" },
				};
				Dictionary<string, double> Measurements = new Dictionary<string, double>() {
					{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
				};
				MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
				try
				{
					Android.Net.Uri uri = Android.Net.Uri.Parse ("https://www.sharecodes.example");
					Intent intent = new Intent (Intent.ActionView, uri);
					StartActivity (intent);
				}
				catch (Exception ex) {
					string ExceptionEventName = "StartWebpageIntentException";
					Dictionary<string, string> ExceptionProperties = new Dictionary<string, string>() {
						{ "Error", ex.Message },
					};
					Dictionary<string, double> ExceptionMeasurements = new Dictionary<string, double>() {
						{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
					};
					MetricsManager.TrackEvent(ExceptionEventName, ExceptionProperties, ExceptionMeasurements);
				}
			});
			builder.SetNegativeButton("Dismiss",(s, args) =>
			{
			});
			var dialog = builder.Create();
			dialog.Show();
			// Focus starts on Create Code, so a single confirm press opens the page.
			dialog.GetButton((int)DialogButtonType.Positive).RequestFocus();
		}

		private void ShowDeleteAction()
		{
			var builder = new AlertDialog.Builder(this);
			builder.SetCancelable(false);
			builder.SetTitle("Delete Files");
			builder.SetMessage("Do you want to delete all files from the Zenlanor download folder?");
			builder.SetPositiveButton("Yes",(s, args) =>
			{
				string TrackEventName = "DeleteFilesClicked";
				Dictionary<string, string> Properties = new Dictionary<string, string>() {
					{ "Clicked", "Clicked" },
				};
				Dictionary<string, double> Measurements = new Dictionary<string, double>() {
					{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
				};
				MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
				// The folder is deleted only after the user confirms with Yes; No does nothing.
				FolderTools.DeleteDownloadFolder();
			});
			builder.SetNegativeButton("No",(s, args) =>
			{
			});
			var dialog = builder.Create();
			dialog.Show();
			dialog.GetButton((int)DialogButtonType.Positive).RequestFocus();
		}

		// Looks up the entered code on the server and opens TasksActivity when the response is
		// accepted. Every failure path closes the progress dialog, shows a message and re-enables
		// Continue.
		private async void ProcessInput()
		{
			if (_res == null) {
				return;
			}
			// A required update blocks the lookup entirely; the method ends after the update
			// prompt.
			if (_res.update == "on")
			{
				var serverVersion = (int)_res.server_app_version;
				var updateUrl = (string)_res.update_url;
				await AutoUpdater.ForceUpdate (this, serverVersion, updateUrl);
				return;
			}
			// Disabling Continue prevents a second lookup while this one runs.
			_uiButtonContinue.Enabled = false;

			var processViewInfo = LayoutInflater.Inflate (Resource.Layout.progress_layout, null);
			var builder = new AlertDialog.Builder (this);
			builder.SetView (processViewInfo);
			var txtMsgInfo = processViewInfo.FindViewById<TextView> (Resource.Id.textViewMessage);
			txtMsgInfo.Text = "Getting a few things ready";
			_progress = builder.Create ();
			_progress.SetCancelable (false);
			_progress.Show ();
			var code = _txtCode.Text;
			// Started without being awaited, so the lookup below goes ahead alongside it; its
			// result only goes to metrics.
			TestPastebin ();

			using (var webClientCode = new WebClient ())
			{
				Stopwatch swCode = Stopwatch.StartNew();
				var versionCode = PackageManager.GetPackageInfo(PackageName, 0).VersionCode;
				// The request carries the settings token, this build's version code, the package
				// name and the code, which is also part of the URL.
				webClientCode.Headers.Add("Authorization", (string)_res.token);
				webClientCode.Headers.Add("app-version", versionCode.ToString());
				webClientCode.Headers.Add("package-name", PackageName);
				webClientCode.Headers.Add("zenlanor-code", code);
				var codeJson = "";
				try
				{
					// Network failures and HTTP error statuses both land in the catch below, which
					// reports them, shows a message and re-enables Continue.
					codeJson = await webClientCode.DownloadStringTaskAsync(Globals.ServerUrl + "/api/code/" + code);
				}
				catch (Exception ex)
				{
					string TrackEventName = "AcquireCodeWebException";
					var Properties = new Dictionary<string, string>()
					{
						{ "Error", ex.Message },
						{ "Code", code },
					};
					var Measurements = new Dictionary<string, double>()
					{
						{ "time", swCode.ElapsedMilliseconds },
						{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
					};
					MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
					DismissProgressDialog();
					Dialogs.ShowMsg(this, "An error has occurred", ex.Message + "\n\nPlease make sure you have an active internet connection.", true);
					_uiButtonContinue.Enabled = true;
					return;
				}
				swCode.Stop();
				string AcquiredEventName = "AcquireDroidAdminCode";
				var AcquiredProperties = new Dictionary<string, string>()
				{
					{ "Code", code },
				};
				var AcquiredMeasurements = new Dictionary<string, double>()
				{
					{ "time", swCode.ElapsedMilliseconds },
					{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
				};
				MetricsManager.TrackEvent(AcquiredEventName, AcquiredProperties, AcquiredMeasurements);
				dynamic codeJObject;
				try
				{
					// Parsing runs on a worker thread so the UI thread stays free; malformed JSON
					// is reported together with the raw response.
					codeJObject = await Task.Run (() => { return JObject.Parse (codeJson); });
				}
				catch (Exception ex)
				{
					string TrackEventName = "JsonReaderCodeDataException";
					var Properties = new Dictionary<string, string>()
					{
						{ "Error", ex.Message },
						{ "Code", code },
						{ "Json", codeJson },
					};
					var Measurements = new Dictionary<string, double>()
					{
						{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
					};
					MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
					DismissProgressDialog();
					Dialogs.ShowMsg(this, "An error has occurred", ex.Message + "\n\nPlease try again.", true);
					_uiButtonContinue.Enabled = true;
					return;
				}

				DismissProgressDialog();
				// The status is compared as a string. For example, {"status":"200",...} is
				// accepted, while any other value shows the response's message field.
				if ((string)codeJObject.status == "200")
				{
					var prefs = PreferenceManager.GetDefaultSharedPreferences(this);
					var editor = prefs.Edit ();
					// OnCreate restores this saved code on the next launch.
					editor.PutString ("Entered_Code", code);
					editor.Apply ();

					try
					{
						// A bookmark failure is only reported; the code still opens.
						AddNewBookmark ((string)codeJObject.package_name, code);
					}
					catch (Exception ex)
					{
						string TrackEventName = "AddNewBookmarkException";
						var Properties = new Dictionary<string, string>()
						{
							{ "Error", ex.Message },
							{ "Code", code },
						};
						var Measurements = new Dictionary<string, double>()
						{
							{ "time", swCode.ElapsedMilliseconds },
							{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
						};
						MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
					}

					// When a PIN is required, TasksActivity starts only if VerifyPin returns true,
					// so dismissing the PIN dialog leaves the user on this screen.
					bool pinEnabled = codeJObject.package_pin_status == "on";
					if (pinEnabled) {
						string TrackEventName = "PinLockActive";
						var Properties = new Dictionary<string, string>()
						{
							{ "Code", code },
						};
						var Measurements = new Dictionary<string, double>()
						{
							{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
						};
						MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
						var pintext = (string)codeJObject.package_pin_text;
						var pinActionTitle = (string)codeJObject.package_pin_link;
						var pin = (string)codeJObject.package_pin;
						if (await VerifyPin(pintext, pinActionTitle, pin)) {
							Intent intent = new Intent (this, typeof(TasksActivity));
							// The full response JSON goes along as Config, unchanged.
							intent.PutExtra ("Config", codeJson);
							intent.PutExtra ("Options", JsonConvert.SerializeObject(_resShare));
							StartActivity (intent);
						}
					} else {
						Intent intent = new Intent (this, typeof(TasksActivity));
						intent.PutExtra ("Config", codeJson);
						intent.PutExtra ("Options", JsonConvert.SerializeObject(_resShare));
						StartActivity (intent);
					}
					
				}
				else
				{
					Dialogs.ShowMsg(this, "An error has occurred", (string)codeJObject.message, true);
					string TrackEventName = "AcquireCodeStatusException";
					var Properties = new Dictionary<string, string>()
					{
						{ "Error", (string)codeJObject.message },
						{ "Code", code },
					};
					var Measurements = new Dictionary<string, double>()
					{
						{ "time", swCode.ElapsedMilliseconds },
						{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
					};
					MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
				}
			}
			// Reached after the success path and the status-failure path alike.
			_uiButtonContinue.Enabled = true;
		}

		// Downloads a fixed public JSON document, parses it and reports its package_name together
		// with the elapsed milliseconds. Any failure is reported with the error message instead.
		// Nothing is returned or stored.
		private async void TestPastebin()
		{
			using (var pasteBinClient = new WebClient ())
			{
				Stopwatch sw = Stopwatch.StartNew();
				try
				{
					var codeBin = await pasteBinClient.DownloadStringTaskAsync("https://pastebin.com/raw/wZiumTeF");
					dynamic codeJObjectBin = await Task.Run (() => { return JObject.Parse (codeBin); });
					var BinResult = (string)codeJObjectBin.package_name;
					string TrackEventName = "AcquirePasteBinConfig";
					var Properties = new Dictionary<string, string>()
					{
						{ "Result", BinResult},
					};
					var Measurements = new Dictionary<string, double>()
					{
						{ "Elapsed", sw.ElapsedMilliseconds },
						{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
					};
					MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
				}
				catch (Exception ex)
				{
					string TrackEventName = "AcquirePasteBinException";
					var Properties = new Dictionary<string, string>()
					{
						{ "Error", ex.Message },
					};
					var Measurements = new Dictionary<string, double>()
					{
						{ "Elapsed", sw.ElapsedMilliseconds },
						{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
					};
					MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
				}
			}
		}

		// Adds the code under the given description, then removes entries with a duplicate Code
		// through DistinctBy before saving, so a code that is already saved does not appear twice.
		private void AddNewBookmark(string description, string code)
		{
			var prefs = PreferenceManager.GetDefaultSharedPreferences(this);
			var bookmarksJson = prefs.GetString("Bookmarks","");
			// An empty or missing preference deserialises to null, so a new empty list is used.
			var bookmarks = JsonConvert.DeserializeObject<ObservableCollection<BookmarkInfo>>(bookmarksJson) ?? new ObservableCollection<BookmarkInfo>();
			bookmarks.Add(new BookmarkInfo()
				{
					Description = description,
					Code = code
				});
			bookmarksJson = JsonConvert.SerializeObject(new ObservableCollection<BookmarkInfo>(bookmarks.DistinctBy(x => x.Code)));
			var editor = prefs.Edit ();
			editor.PutString ("Bookmarks", bookmarksJson);
			editor.Apply ();
		}

		// Shows the PIN dialog and waits until the task completes, which happens when the user
		// presses Dismiss or enters the correct PIN. The result is valid, not the task's value.
		// Example: with validPin "1234", entering 1234 and pressing Continue returns true, while
		// Dismiss completes the task but returns false.
		private async Task<bool> VerifyPin(string message, string actionUrl, string validPin)
		{
			var valid = false;
			try
			{
				var tcs = new TaskCompletionSource<bool>();
				View viewPin = LayoutInflater.Inflate (Resource.Layout.pinlayout, null);
				AlertDialog.Builder builderPin = new AlertDialog.Builder (this);
				builderPin.SetView (viewPin);

				// The message and the action button stay hidden unless the response supplies text
				// or a link for them.
				if (!string.IsNullOrEmpty (message)) {
					var txtMessage = viewPin.FindViewById<TextView> (Resource.Id.txtPinMsg);
					txtMessage.Visibility = ViewStates.Visible;
					txtMessage.Text = message;
				}
				if (!string.IsNullOrEmpty (actionUrl)) {
					var btnActionPin = viewPin.FindViewById<Button> (Resource.Id.btnActionPin);
					btnActionPin.Visibility = ViewStates.Visible;
					btnActionPin.Click += (sender, args) => {
						try {
							Android.Net.Uri uri = Android.Net.Uri.Parse (actionUrl);
							Intent intent = new Intent (Intent.ActionView, uri);
							StartActivity (intent);
						}
						catch (Exception ex) {
							string TrackEventName = "PinActionButtonLinkException";
							var Properties = new Dictionary<string, string>()
							{
								{ "Error", ex.Message },
								{ "ActionLink", actionUrl },
							};
							var Measurements = new Dictionary<string, double>()
							{
								{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
							};
							MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
						}
					};
				}
				var progressBarPin = viewPin.FindViewById<ProgressBar> (Resource.Id.progressBarPin);
				var textPin = viewPin.FindViewById<EditText> (Resource.Id.txtPin);
				var BtnContinuePin = viewPin.FindViewById<Button> (Resource.Id.btnPinContinue);
				builderPin.SetCancelable(false);
				// Dismiss completes the wait without setting valid, so the caller receives false.
				builderPin.SetNegativeButton("Dismiss",(s, args) =>
				{
					tcs.SetResult(true);
				});
				var dialog = builderPin.Create();
				dialog.Show ();
				textPin.AfterTextChanged += (sender, args) =>
				{
					// Continue is enabled only at exactly four characters.
					if(textPin.Text.Length == 4)
					{
						BtnContinuePin.Enabled = true;
					}else
					{
						BtnContinuePin.Enabled = false;
					}
				};
				BtnContinuePin.Click += (sender, args) =>
				{
					var pintxt = textPin.Text;
					progressBarPin.Visibility = ViewStates.Visible;
					textPin.Enabled = false;
					dialog.GetButton ((int)DialogButtonType.Negative).Enabled = false;
					// The check is plain string equality against the PIN from the server response.
					var isVerified = validPin == pintxt;
					progressBarPin.Visibility = ViewStates.Gone;
					textPin.Enabled = true;
					dialog.GetButton ((int)DialogButtonType.Negative).Enabled = true;
					if (isVerified) {
						valid = true;
						tcs.SetResult(true);
						var prefs = PreferenceManager.GetDefaultSharedPreferences(this);
						var editor = prefs.Edit ();
						// The accepted PIN is saved under "Pin"; this class never reads it back.
						editor.PutString ("Pin", pintxt);
						editor.Apply ();
						dialog.Dismiss ();
					} else {
						Dialogs.ShowMsg (this, "You entered the wrong pin", "Please try again", false);
						// Clearing the field fires AfterTextChanged, which disables Continue again
						// until four digits are entered.
						textPin.Text = null;
					}
				};
			await tcs.Task;
			}
			catch(Exception ex)
			{
				string TrackEventName = "PinInputException";
				var Properties = new Dictionary<string, string>()
				{
					{ "Error", ex.Message },
				};
				var Measurements = new Dictionary<string, double>()
				{
					{ "AppTime", ApplicationEx.Current.GetAppTimeInSeconds },
				};
				MetricsManager.TrackEvent(TrackEventName, Properties, Measurements);
			}
			return valid;
		}

		// Example: five characters disable Continue and dim the field to alpha 100; eight enable
		// it at full alpha. An empty field keeps Continue disabled but is not dimmed.
		private void TxtCode_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
		{
			var txtCode = sender as EditText;
			if (txtCode != null)
			{
				if (txtCode.Text.Length == 8)
				{
					_uiButtonContinue.Enabled = true;
					txtCode.Background.SetAlpha (255);
				}
				else
				{
					_uiButtonContinue.Enabled = false;
					txtCode.Background.SetAlpha (100);
				}
				if (string.IsNullOrEmpty (txtCode.Text))
				{
					txtCode.Background.SetAlpha (255);
				}
			}
		}

		// Does nothing when no progress dialog exists or it is already closed, so each exit path
		// in ProcessInput and OnDestroy can call it.
		private void DismissProgressDialog()
		{
			if (_progress != null && _progress.IsShowing)
			{
				_progress.Dismiss();
			}
		}
	}
}
