#pragma warning disable 1591
//------------------------------------------------------------------------------
// Resource ids of the app, kept by hand as Xamarin projects keep Resource.designer.cs.
//------------------------------------------------------------------------------

[assembly: global::Android.Runtime.ResourceDesignerAttribute("Zenlanor.Resource", IsApplication = true)]

namespace Zenlanor
{
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int Icon = 0x7f020000;
			public const int taskBroken = 0x7f020001;
			public const int taskFinished = 0x7f020002;
			public const int taskStart = 0x7f020003;
		}

		public partial class Id
		{
			public const int ZenlanorToolbar = 0x7f050000;
			public const int txtMessage = 0x7f050001;
			public const int btnExtra = 0x7f050002;
			public const int txtCode = 0x7f050003;
			public const int btnContinue = 0x7f050004;
			public const int imbuttonInfo = 0x7f050005;
			public const int buttonBookmarks = 0x7f050006;
			public const int tasks_toolbar = 0x7f050007;
			public const int tasksListView = 0x7f050008;
			public const int titleTextView = 0x7f050009;
			public const int descriptionTextView = 0x7f05000a;
			public const int filterText = 0x7f05000b;
			public const int filterClearButton = 0x7f05000c;
			public const int uiTaskLogo = 0x7f05000d;
			public const int uiTaskName = 0x7f05000e;
			public const int uiTaskDescription = 0x7f05000f;
			public const int progressBar = 0x7f050010;
			public const int uiTaskButton = 0x7f050011;
			public const int listBookmarks = 0x7f050012;
			public const int Bookmark_Code = 0x7f050013;
			public const int Bookmark_Description = 0x7f050014;
			public const int Bookmark_btnSelect = 0x7f050015;
			public const int Bookmark_btnDelete = 0x7f050016;
			public const int textViewMessage = 0x7f050017;
			public const int uiProText = 0x7f050018;
			public const int txtPinMsg = 0x7f050019;
			public const int btnActionPin = 0x7f05001a;
			public const int txtPin = 0x7f05001b;
			public const int progressBarPin = 0x7f05001c;
			public const int btnPinContinue = 0x7f05001d;
			public const int swAdvertising = 0x7f05001e;
			public const int RD_ActivationState = 0x7f05001f;
			public const int RD_LicenseRemaining = 0x7f050020;
			public const int RD_EditLicenseKey = 0x7f050021;
			public const int RD_btnInfo = 0x7f050022;
			public const int RD_btnActivate = 0x7f050023;
			public const int RD_btnSubscribe = 0x7f050024;
			public const int action_pro = 0x7f050025;
			public const int action_bookmarks = 0x7f050026;
			public const int action_options = 0x7f050027;
			public const int action_delete_files = 0x7f050028;
			public const int action_disclaimer = 0x7f050029;
			public const int action_about = 0x7f05002a;
		}

		public partial class Layout
		{
			public const int BookmarkListItem = 0x7f030000;
			public const int ListItem = 0x7f030001;
			public const int RegDialog = 0x7f030002;
			public const int activity_main = 0x7f030003;
			public const int bookmarkslayout = 0x7f030004;
			public const int inner_dialog_progress = 0x7f030005;
			public const int options_layout = 0x7f030006;
			public const int pinlayout = 0x7f030007;
			public const int progress_layout = 0x7f030008;
			public const int tasks = 0x7f030009;
			public const int taskslistheader = 0x7f03000a;
		}

		public partial class Menu
		{
			public const int main = 0x7f0c0000;
		}
	}
}
