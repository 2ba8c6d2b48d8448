/*
 * Supplies the user-facing messages for project sync, sharing, the project gallery, progress bars,
 * document storage and integrations as static read-only properties on the partial UserText class.
 * Most getters pass either literal English text or a dotted key to GetLocalizedString on every
 * access, and nothing is cached here. A few getters return literals directly and bypass that call,
 * so they come back exactly as written. Many results are composite format templates whose numbered
 * placeholders callers fill through string.Format, so the arguments passed must reach the highest
 * index used. Version data all derives from versionFull: versionShort and GetVersionNumbers run it
 * through regex fields held elsewhere in the class and fall back to the full text or to zeros when
 * matching fails.
 */
using System;
using System.Text.RegularExpressions;

namespace aux
{
	// Represents strings, that are presented to user, so that they could be localized in the future
	public static partial class UserText
	{
		/// <summary>
		/// Takes no arguments, so it can be shown as is, without a string.Format step.
		/// </summary>
		public static string SyncRightChanges { get { return GetLocalizedString("You don't have enough rights for this project to sync some of the documents. If you decide to proceed, only the documents with correct rights will be synced. Other changes will be lost."); } }
		/// <summary>
		/// Needs three arguments in this order: the error, its message and its stack trace. The
		/// leading space is part of the template, so text joined in front of it is kept apart
		/// without the caller adding a space.
		/// </summary>
		public static string SyncError { get { return GetLocalizedString(" Synchronization error: {0}, message: {1}, stack trace: {2}"); } }
		/// <summary>
		/// Carries a single slot for the error, with no message or stack trace slots, for cases
		/// where only a short error is shown.
		/// </summary>
		public static string SyncErrorWithoutStackTrace { get { return GetLocalizedString("Error: {0}"); } }

		public static string InvalidLoginOrPassword { get { return GetLocalizedString("Incorrect login or password"); } }
		public static string LicenseExpired { get { return GetLocalizedString("You don't have a valid Evvirel license"); } }

		/// <summary>
		/// Plain sentence with no placeholder, so it doesn't say which of the entered addresses
		/// failed.
		/// </summary>
		public static string InvalidShareEmails { get { return GetLocalizedString("Some of the email's you entered have wrong format"); } }
		/// <summary>
		/// Singular and plural wordings are separate properties. Choosing between this one and
		/// AlreadyInvitedMany by the number of names is left to the caller, and {0} takes the name
		/// or the joined names.
		/// </summary>
		public static string AlreadyInvitedOne { get { return GetLocalizedString("{0} has already had access to the project. His/her rights remain intact."); } }
		public static string AlreadyInvitedMany { get { return GetLocalizedString("{0} have already had access to the project. Their rights remain intact."); } }
		/// <summary>
		/// {0} is the single name of the owner whose access level is left unchanged.
		/// </summary>
		public static string TeamInviteNoOwnerChange { get { return GetLocalizedString("{0} is project owner, his/her access level can't be changed here"); } }
		/// <summary>
		/// Needs three arguments: the level name, a count and the list of users. For example
		/// "Viewer", 2 and "a, b" give: Access level changed to "Viewer" for 2 users (a, b). The
		/// escaped quotes end up as literal quotes around the level name.
		/// </summary>
		public static string TeamInviteRightsChangedForUsers { get { return GetLocalizedString("Access level changed to \"{0}\" for {1} users ({2})"); } }
		/// <summary>
		/// Looks up text through the TeamInviteLicenseOverflowKey constant rather than a literal,
		/// so the wording is whatever that key resolves to.
		/// </summary>
		public static string InviteLicenseOverflow { get { return GetLocalizedString(TeamInviteLicenseOverflowKey); } }
		public static string CreateNewAccessLevel { get { return GetLocalizedString("Create new access level"); } }
		/// <summary>
		/// {0} fills the parentheses at the end of the sentence.
		/// </summary>
		public static string InvitesDeniedByRights { get { return GetLocalizedString("You don't have enough rights to invite new users to the license ({0})"); } }

		public static string OpenProjectFromCloudFirst { get { return GetLocalizedString("Please open a project from cloud first!"); } }
		/// <summary>
		/// Same template text as SyncErrorWithoutStackTrace, but kept as its own property so the
		/// two call sites are reached through different names.
		/// </summary>
		public static string ProjectError { get { return GetLocalizedString("Error: {0}"); } }
		public static string InternalError { get { return GetLocalizedString("Internal Error"); } }
		/// <summary>
		/// Unlike ProjectError, the argument is wrapped in single quotes, so an empty message still
		/// shows as a visible pair of quotes.
		/// </summary>
		public static string logoutError { get { return GetLocalizedString("Error: '{0}'"); } }
		public static string wrongVersion { get { return GetLocalizedString("You must install the new version"); } }
		public static string wrongProjectVersion { get { return GetLocalizedString("The project you are trying to open was saved in the newer version of Evvirel. Please update Evvirel."); } }
		public static string confirmRegistration { get { return GetLocalizedString("You have not confirmed your registration! Please check your mailbox for the activation letter. Until that, you will not be available to log into the Viewer."); } }
		public static string oldSheetFormatWarning { get { return GetLocalizedString("Warning! The project was exported with the old version of Evvirel. Sheets won't be mapping to 3D correctly."); } }
		public static string issueUnsyncedSheet { get { return GetLocalizedString("The sheet has unsynced changes. Issues created on this sheet will have inaccurate sheet version. Continue?"); } }
		public static string importSheetAlreadyConnected { get { return GetLocalizedString("Sheet {0} is already connected to imported sheet {1}. Do you want to reconnect it to the current sheet?"); } }
		/// <summary>
		/// The \n splits the message into two lines wherever the text is shown.
		/// </summary>
		public static string loginInformationHasExpired { get { return GetLocalizedString("Your login information has expired!\nPlease log in again"); } }
		public static string SystemError { get { return GetLocalizedString("ERROR: System error happens"); } }
		/// <summary>
		/// Takes one argument, the file, which is placed just before the closing exclamation mark.
		/// </summary>
		public static string cantDownloadFile { get { return GetLocalizedString("Errpr: Unable to download file: {0}!"); } }
		public static string cantDownloadProjectContent { get { return GetLocalizedString("Error: Unable to download project content"); } }
		/// <summary>
		/// One slot for the project, placed just before the exclamation mark.
		/// </summary>
		public static string CantOpenProject { get { return GetLocalizedString("Error: Unable to open project: {0}!"); } }
		/// <summary>
		/// Two arguments: the elapsed time comes first, then the error.
		/// </summary>
		public static string DataNotParsed { get { return GetLocalizedString("Error: Data not parsed! Elapsed time {0}! Error: {1}"); } }
		public static string OpenEvvirelProject { get { return GetLocalizedString("Open Evvirel Project"); } }
		public static string ExportScreenshotFile { get { return GetLocalizedString("Export screenshot file"); } }
		/// <summary>
		/// {0} opens the sentence, so the name passed in is shown at its start.
		/// </summary>
		public static string OverrideExistedProject { get { return GetLocalizedString("{0} exists in local projects folder. Override file?"); } }
		public static string sendingProgress { get { return GetLocalizedString("Sending {0}"); } }
		public static string synchronizeBeforeCopy { get { return GetLocalizedString("Your must synchronize project before copy it to offline folder"); } }
		public static string noSceneInProject2 { get { return GetLocalizedString("The project doesn't contain 3D scene"); } }
		public static string reduceNumberSelectedLinks { get { return GetLocalizedString("Reduce the number of selected models."); } }
		public static string cantAddCommentToMarker { get { return GetLocalizedString("Unable to add comment for marker: {0}!"); } }
		public static string cantAddMarker { get { return GetLocalizedString("Unable to add marker!"); } }
		/// <summary>
		/// Two slots: the marker first, then the error.
		/// </summary>
		public static string cantDeleteMarker { get { return GetLocalizedString("Unable to delete marker: {0}! Error: {1}"); } }
		public static string CantDeleteItem { get { return GetLocalizedString("Unable to delete {0}!"); } }
		public static string CantArchiveItem { get { return GetLocalizedString("Unable to archive {0}!"); } }
		/// <summary>
		/// Two slots: the sheet, then a result value.
		/// </summary>
		public static string CantDeleteSheet { get { return GetLocalizedString("Unable to delete sheet {0}! Result: {1}"); } }
		public static string reallyDelete { get { return GetLocalizedString("Delete? Are you sure?"); } }
		public static string reallyArchive { get { return GetLocalizedString("The project will be archived on the cloud and removed from this device. It can be restored later through Evvirel Workspace. Are you sure you want to archive this project now?"); } }
		/// <summary>
		/// {0} is the number of items to delete. For example, 3 gives: Delete 3 items? Are you
		/// sure?
		/// </summary>
		public static string reallyDeleteGroup { get { return GetLocalizedString("Delete {0} items? Are you sure?"); } }
		/// <summary>
		/// The \n\n leaves one blank line between the warning paragraph and the closing question.
		/// </summary>
		public static string reallyClearCache { get { return GetLocalizedString("If you clear the cache of the project, all project files will be wiped from your device. All unsynced changes/issues and export scheduler settings of the project will be lost. Next time you open this project in Evvirel, project files will be re-downloaded.\n\nAre you sure you want to clear the cache now?"); } }
		public static string reallyUnsubscribe { get { return GetLocalizedString("The project will be removed from your cloud gallery. You will not be able to open the project unless owner shares it with you again. Do you want to unsubscribe from this project?"); } }
		public static string cantUnsubscribe { get { return GetLocalizedString("Unable to unsubscribe from {0}!"); } }
		public static string cantClearCache { get { return GetLocalizedString("Unable to clear cache {0}!"); } }
		/// <summary>
		/// One-word label, with no placeholder.
		/// </summary>
		public static string reallyDeleteWnd { get { return GetLocalizedString("Delete"); } }
		public static string reallyOverwrite { get { return GetLocalizedString("Overwrite? Are you sure?"); } }
		public static string reallyOverwriteWnd { get { return GetLocalizedString("Overwrite"); } }
		public static string projectDlgFilterName { get { return GetLocalizedString("Evvirel project"); } }
		public static string jpgFilterName { get { return GetLocalizedString("JPG files"); } }
		public static string marker_UNKNOWN_USER_NAME { get { return GetLocalizedString("unknown"); } }
		public static string marker_DELETE_QUASTION { get { return GetLocalizedString("Are you sure you want to delete selected marker?"); } }
		public static string ApplicationQuit { get { return GetLocalizedString("Are you sure you want to quit?"); } }
		public static string updater_UpdateAvailable { get { return GetLocalizedString("New version of the Evvirel Viewer available for installation. Would you like to download it now?"); } }
		public static string updater_UpdateAvailableShort { get { return GetLocalizedString("New version available"); } }
		/// <summary>
		/// Needs three arguments. The first two match the two slots of LogoutConfirmation, and {2}
		/// is the project name, shown in single quotes.
		/// </summary>
		public static string UnloadWhileLogoutConfirmation { get { return GetLocalizedString("You are logged in as {0} ({1}). The project '{2}' will be closed!"); } }
		public static string LogoutConfirmation { get { return GetLocalizedString("You are logged in as {0} ({1})."); } }
		/// <summary>
		/// The escaped quotes put literal double quotes around the screenshot name.
		/// </summary>
		public static string screenShotSaved { get { return GetLocalizedString("Screenshot \"{0}\" saved in your project"); } }
		public static string exportScreenShot { get { return GetLocalizedString("Export Screenshot"); } }
		public static string ExportScreenShotCompleted { get { return GetLocalizedString("Screenshot \"{0}\" saved"); } }
		public static string ExportAttachmentCompleted { get { return GetLocalizedString("Attachment \"{0}\" saved"); } }
		/// <summary>
		/// Returned without GetLocalizedString. It formats the same argument, {0}, twice with two
		/// specifiers: first as two-digit day, month and four-digit year joined by dots, then,
		/// after a space, as 24-hour hours, minutes and seconds.
		/// </summary>
		public static string dateFormating { get { return "{0:dd.MM.yyyy} {0:HH:mm:ss}"; } }
		/// <summary>
		/// Not localized through GetLocalizedString. MMMM writes the full month name, which
		/// string.Format takes from the current culture unless the caller passes a format provider.
		/// </summary>
		public static string shortDateFormating { get { return "{0:dd MMMM yyyy}"; } }
		/// <summary>
		/// HH is the 24-hour clock, so afternoon times are shown without an AM/PM marker.
		/// </summary>
		public static string shortTimeFormating { get { return "{0:HH:mm}"; } }

		/// <summary>
		/// Help and tutorial versions are plain literals that don't go through localization.
		/// </summary>
		public static string helpVersion { get { return "4.0"; } }
		public static string tutorialVersion { get { return "3.5"; } }
		/// <summary>
		/// versionFull is the only input to versionShort and GetVersionNumbers. Its trailing dot is
		/// part of the text those regexes are matched against.
		/// </summary>
		public static string versionFull { get { return "5.16.6."; } }
		/// <summary>
		/// Derives a shorter version text from versionFull through shortVersionRegex. It falls back
		/// to the whole versionFull when that regex finds no match.
		/// </summary>
		public static string versionShort {
			get
			{
				// Match searches the whole versionFull string for the first place where
				// shortVersionRegex fits.
				var regexMatch = shortVersionRegex.Match(versionFull);
				if (!regexMatch.Success)
					return versionFull;
				// Result expands the named group versionShort from the match. If that group took
				// no part in the match, the substitution yields an empty string rather than the
				// full version.
				return regexMatch.Result("${versionShort}");
			}
		}

		/// <summary>
		/// Returns the parts of versionFull as a (major, middle, minor) tuple, read from the named
		/// groups of versionNumbersRegex.
		/// </summary>
		public static (int, int, int) GetVersionNumbers()
		{
			var regexMatch = versionNumbersRegex.Match(versionFull);
			if (regexMatch.Success)
			{
				// Each named group is checked on its own, so a match in which only some groups
				// took part still returns numbers, with 0 for the groups that did not take part.
				var groups = regexMatch.Groups;
				var major = groups["major"];
				// int.Parse uses the current culture and throws FormatException or
				// OverflowException if the captured text isn't a valid Int32. The groups therefore
				// have to capture digits only, within Int32 range.
				var majorNum = major.Success ? int.Parse(major.Value) : 0;

				var middle  = groups["middle"];
				// Same rule as for major: a group that did not take part becomes 0 instead of
				// stopping the parse.
				var middleNum = middle.Success ? int.Parse(middle.Value) : 0;

				var minor = groups["minor"];
				// For example, a match where minor did not take part yields (major, middle, 0).
				var minorNum = minor.Success ? int.Parse(minor.Value) : 0;

				return (majorNum, middleNum, minorNum);
			}

			// With no match at all, the result is (0, 0, 0), which callers cannot tell apart from
			// a version that really parsed as three zeros.
			return (0, 0, 0);
		}

		/// <summary>
		/// A non-localized template with two slots: the version text first, then the build.
		/// </summary>
		public static string version { get { return "{0} (build {1})"; } }
		public static string selectDropDownListItem { get { return GetLocalizedString("Select ..."); } }
		/// <summary>
		/// {0} opens the sentence and names which settings will be reset.
		/// </summary>
		public static string resetSettingsConfirmation { get { return GetLocalizedString("{0} settings in the program will be reset to default values. Current settings will be lost. Do you want to proceed?"); } }

		// Project open steps
		public static string InvokingJob { get { return GetLocalizedString("Starting..."); } }
		/// <summary>
		/// Load and loadingScene are step captions with no placeholders.
		/// </summary>
		public static string Load { get { return GetLocalizedString("Loading project data..."); } }
		public static string loadingScene { get { return GetLocalizedString("Loading scene..."); } }
		/// <summary>
		/// The escaped quotes put the sheet name in literal quotes.
		/// </summary>
		public static string cantConfigSheetCDE { get { return GetLocalizedString("Can't configure the document storage of the sheet \"{0}\""); } }

		//Progress bar
		public static string progressBarProjectLoading { get { return GetLocalizedString("Loading {0,-3}"); } }
		/// <summary>
		/// Two arguments: the current model number, then the total. For example, 2 and 5 give
		/// "Downloading model: 2 of 5".
		/// </summary>
		public static string progressBarProjectDownloading { get { return GetLocalizedString("Downloading model: {0} of {1}"); } }
		/// <summary>
		/// The alignment after the comma pads the value to a width of three, the same as the
		/// Loading and Preparing captions.
		/// </summary>
		public static string progressBarMarkersDownloading { get { return GetLocalizedString("Downloading issues {0, -3}"); } }
		/// <summary>
		/// {0,-3} left-aligns the value in at least three characters. For example, 7 becomes "7"
		/// plus two spaces and 42 becomes "42" plus one space, so the caption keeps its width as
		/// the value grows to three digits.
		/// </summary>
		public static string progressBarPrepare { get { return GetLocalizedString("Preparing {0,-3}"); } }
		public static string progressBarProjectUpdate { get { return GetLocalizedString("Downloading content: {0} of {1}"); } }
		public static string progressBarProjectUpdateItems { get { return GetLocalizedString("Uploading content"); } }
		/// <summary>
		/// Same template as progressBarPrepare, kept under its own name for the commit step.
		/// </summary>
		public static string progressBarProjectPrepareCommit { get { return GetLocalizedString("Preparing {0,-3}"); } }
		/// <summary>
		/// Same position-then-total pair of slots as the download counters above.
		/// </summary>
		public static string progressBarProjectCommit { get { return GetLocalizedString("Uploading content: {0} of {1}"); } }
		public static string CalculatingXofY { get { return GetLocalizedString("Calculating: {0} of {1}"); } }
		public static string progressBarUploadingIssues { get { return GetLocalizedString("Uploading Issues"); } }

		/// <summary>
		/// {0} is the project title and {1} the version shown in the parentheses.
		/// </summary>
		public static string ProjectTitleAndVersion { get { return GetLocalizedString("{0} (version {1})"); } }

		/// <summary>
		/// {0} is the project name, placed at the end of the sentence.
		/// </summary>
		public static string CantCreateIssueFromCad { get { return GetLocalizedString("You don't have enough rights to create an issue in the project {0}."); } }
		public static string typeIssueTitleHere { get { return GetLocalizedString("Type issue title here"); } }

		// - SectionCut
		public static string InstructionPositionPivots { get { return GetLocalizedString("SectionCut.InstructionPositionPivots.CtrlAndDrag"); } }
		/// <summary>
		/// {0} and {1} are caller-supplied strings placed right before and after the word Drag.
		/// With two empty strings the text reads as plain "Drag pivot points to position the
		/// sheet".
		/// </summary>
		public static string InstructionPositionSheet { get { return GetLocalizedString("{0}Drag{1} pivot points to position the sheet"); } }

		public static string specifyDifferentPath { get { return GetLocalizedString("Specify different path"); } }
		/// <summary>
		/// Looks up an underscore-style key, so the suffix text depends on what GetLocalizedString
		/// returns for it.
		/// </summary>
		public static string copySuffix { get { return GetLocalizedString("Copy_suffix"); } }

		// ProjectItem
		public static string openLocalCopy { get { return GetLocalizedString("Open local copy"); } }
		public static string deleteLocalCopy { get { return GetLocalizedString("Delete local copy"); } }
		public static string TryAgain { get { return GetLocalizedString("Try Again"); } }
		public static string makeLocalAndOpen { get { return GetLocalizedString("Make local copy and open"); } }

		/// <summary>
		/// Single-word labels with no placeholders.
		/// </summary>
		public static string Cloud { get { return GetLocalizedString("Cloud"); } }
		public static string Offline { get { return GetLocalizedString("Offline"); } }
		public static string Local { get { return GetLocalizedString("Local"); } }
		public static string Archived { get { return GetLocalizedString("Archived"); } }
		public static string Suspended { get { return GetLocalizedString("Suspended"); } }
		public static string SharedLocation { get { return GetLocalizedString("Shared location"); } }
		public static string WasUpdated { get { return GetLocalizedString("Update available"); } }
		/// <summary>
		/// {0} is the project that has a new version.
		/// </summary>
		public static string ProjectWasUpdated { get { return GetLocalizedString("New version has been publishsed for project {0}."); } }
		/// <summary>
		/// Two arguments: the person who is sharing, then the project name. The \n breaks the line
		/// before the quoted name.
		/// </summary>
		public static string InvitationTooltip { get { return GetLocalizedString("{0} wants to share the project named\n'{1}' with you"); } }

		/// <summary>
		/// The two spaces between the count and the word are part of the template and show up in
		/// the output. XFolders is built the same way.
		/// </summary>
		public static string XDocuments { get { return GetLocalizedString("{0}  Documents"); } }
		public static string XFolders { get { return GetLocalizedString("{0}  Folders"); } }
		public static string FolderInfo { get { return GetLocalizedString("folder info"); } }
		public static string Document { get { return GetLocalizedString("document"); } }

		/// <summary>
		/// Returned as a literal without GetLocalizedString, so this text stays the same whatever
		/// the localization does. The same holds for NavigationTutorialTitle and MoveBackface
		/// below.
		/// </summary>
		public static string NavigationTutorialForTabletsTitle { get { return "Watch how to navigate in Evvirel before get started"; } }

		public static string NavigationTutorialTitle { get { return "Choose your Navigation mode to get started"; } }

		public static string MoveBackface { get { return "Move backface"; } }

		/// <summary>
		/// Video results mirror the screenshot messages: {0} is the video name in literal quotes.
		/// </summary>
		public static string ExportVideoCompleted { get { return GetLocalizedString("Video \"{0}\" saved"); } }
		/// <summary>
		/// One slot for the item that failed to export.
		/// </summary>
		public static string CantExportItem { get { return GetLocalizedString("ERROR: Unable to export: {0}"); } }
		public static string CantDownloadVideo { get { return GetLocalizedString("Unable to download video: {0}"); } }
		public static string videoSaved { get { return GetLocalizedString("Video \"{0}\" saved in your project"); } }
		public static string ExportCompleteWnd { get { return GetLocalizedString("Save"); } }
		/// <summary>
		/// The local and cloud variants both take a count of issues as {0}. The cloud text
		/// describes queued changes rather than applied ones.
		/// </summary>
		public static string multiChangesAppliedLocal { get { return GetLocalizedString("Changes have been applied to {0} selected issues"); } }
		public static string multiChangesAppliedCloud { get { return GetLocalizedString("Changes have been sent to the upload queue. {0} issues will be modified."); } }
		public static string noMatchesMessage { get { return GetLocalizedString("No Matches Found"); } }
		public static string nobodyInvitedMessage { get { return GetLocalizedString("Nobody is invited to this project"); } }
		public static string everyoneOfflineMessage { get { return GetLocalizedString("Other project team members are offline"); } }
		/// <summary>
		/// A plain sentence with no placeholder.
		/// </summary>
		public static string noConnectionToServiceMessage { get { return GetLocalizedString("Unable to reach camera share service, please check internet connection"); } }
		/// <summary>
		/// The two leading slots are joined by one space before "invites";
		/// CollaborationRequestCameraControll uses the same pair of slots.
		/// </summary>
		public static string CollaborationRequestTojoin { get { return GetLocalizedString("{0} {1} invites you to follow his/her camera. Would you like to join?"); } }
		public static string CollaborationRequestCameraControll { get { return GetLocalizedString("{0} {1} requests camera control"); } }
		public static string CollaborationSwitchToAnotherSession { get { return GetLocalizedString("Are you sure you want to switch to another session?"); } }
		/// <summary>
		/// {0} is placed before the word online, as in "3 online".
		/// </summary>
		public static string OnlineUserCount { get { return GetLocalizedString("{0} online"); } }

		public static string BreakProgress { get { return GetLocalizedString("Are you sure you want to cancel current operation?"); } }

		public static string ErrorWhileLoadingSheets { get { return GetLocalizedString("Error happened while opening sheet."); } }

		/// <summary>
		/// {0} is the server, shown in single quotes.
		/// </summary>
		public static string WrongCloudServer { get { return GetLocalizedString("Error: Server '{0}' is not a valid Evvirel server or is unreachable at the moment"); } }

		public static string EvvirelServerIsDown { get { return GetLocalizedString("Evvirel server is unreachable at the moment"); } }

		public static string AccessDeniedConvert { get { return GetLocalizedString("You have no rights to convert this project"); } }

		/// <summary>
		/// The three VR messages have no placeholders and are returned through GetLocalizedString
		/// like the rest.
		/// </summary>
		public static string No_VR_Rights { get { return GetLocalizedString("You must have a valid license in order to use Oculus Rift with Evvirel. Please visit our online store for more information."); } }
		public static string VR_DisabledOffline { get { return GetLocalizedString("Can't validate your license while in offline. Oculus Rfit won't be launched."); } }
		public static string RestartToActivateVR { get { return GetLocalizedString("Oculus Rift module is currently turned off. Please restart Evvirel for use with Oculus."); } }

		public static string YouDdontHaveAValidEvvirelLicense { get { return GetLocalizedString("You don't have a valid Evvirel license."); } }

		public static string NoEditCloudProjectIfOffline { get { return GetLocalizedString("Can't launch editor on a cloud or shared location project while offline"); } }

		public static string ErrorProjectIsLocked { get { return GetLocalizedString("Cannot perform the operation because the project is locked by another Evvirel component. Please make sure no other Evvirel component is running before you proceed."); } }
		/// <summary>
		/// The literal has a space before the closing parenthesis, which has no effect on the
		/// returned string.
		/// </summary>
		public static string ErrorEditorIsBusy { get { return GetLocalizedString("Cannot launch the Evvirel Editor because it is busy by another Evvirel component. Please make sure no other Evvirel component is running before you proceed." ); } }
		
		//DebugWindow
		public static string MessagesQueueEmpty { get { return GetLocalizedString("The log is empty"); } }
		/// <summary>
		/// Returned when filtering leaves nothing to show, as distinct from MessagesQueueEmpty for
		/// an empty log.
		/// </summary>
		public static string MessagesQueueAllElementsFilteredOut { get { return GetLocalizedString("No matches found"); } }
		
		// SceneOpening
		public static string SceneOpening_SkipLoadBigTextureFormat { get { return GetLocalizedString("SceneOpening.SkipLoadBigTextureFormat"); } }
		public static string SceneOpening_FarScenes_MessageFormat { get { return GetLocalizedString("SceneOpening.FarScenes.MessageFormat"); } }
		public static string SceneOpening_FarScenes_ScenePositionFormat { get { return GetLocalizedString("SceneOpening.FarScenes.ScenePositionFormat"); } }
		public static string SceneOpening_FarScenes_SceneHasFarModelsFormat { get { return GetLocalizedString("SceneOpening.FarScenes.SceneHasFarModelsFormat"); } }
		public static string SceneOpening_FarScenes_FarModelFormat { get { return GetLocalizedString("SceneOpening.FarScenes.FarModelFormat"); } }
		public static string SceneOpening_FarScenes_NearModelFormat { get { return GetLocalizedString("SceneOpening.FarScenes.NearModelFormat"); } }
		public static string SceneOpening_FarScenes_HugeModelFormat { get { return GetLocalizedString("SceneOpening.FarScenes.HugeModelFormat"); } }

		/// <summary>
		/// Primary and Secondary resolve through the key constants PrimaryLocaleKey and
		/// SecondaryLocaleKey rather than literal text.
		/// </summary>
		public static string Primary { get { return GetLocalizedString(PrimaryLocaleKey); } }
		public static string Secondary { get { return GetLocalizedString(SecondaryLocaleKey); } }

		public static string UnreadFirst { get { return GetLocalizedString("Unread first"); } }

		/// <summary>
		/// The brackets are part of the text, so it can stand in a list of slope values.
		/// </summary>
		public static string NoSlope { get { return GetLocalizedString("[No Slope]"); } }
		/// <summary>
		/// Unit abbreviations are all looked up by dotted keys. The shown code doesn't fix the
		/// symbol each one returns.
		/// </summary>
		public static string FeetShort { get { return GetLocalizedString("Units.Short.Feet"); } }
		public static string MetersShort { get { return GetLocalizedString("Units.Short.Meters"); } }
		public static string SqrMetersShort { get { return GetLocalizedString("Units.Short.SqrMeters"); } }
		public static string CubMetersShort { get { return GetLocalizedString("Units.Short.CubMeters"); } }

		public static string MillimetersShort { get { return GetLocalizedString("Units.Short.Millimeters"); } }
		public static string InchesShort { get { return GetLocalizedString("Units.Short.Inches"); } }
		public static string SqrFeetShort { get { return GetLocalizedString("Units.Short.SqrFeet"); } }
		public static string CubFeetShort { get { return GetLocalizedString("Units.Short.CubFeet"); } }

		public static string DegreesShort { get { return GetLocalizedString("Units.Short.Degrees"); } }
		public static string RadiansShort { get { return GetLocalizedString("Units.Short.Radians"); } }

		public static string Integrations { get { return GetLocalizedString("Integrations"); } }
		/// <summary>
		/// {0} is the site or service to log in to.
		/// </summary>
		public static string LoginToX { get { return GetLocalizedString("Login to {0}"); } }
		public static string LoginToNewSite { get { return GetLocalizedString("Log in to new site"); } }
		public static string Detach { get { return GetLocalizedString("Detach"); } }
		public static string Disconnect { get { return GetLocalizedString("Disconnect"); } }
		public static string ProjectIntegrations { get { return GetLocalizedString("Project Integrations"); } }
		public static string OpenFileCache { get { return GetLocalizedString("Open Cache"); } }
		public static string NoInternetConnection { get { return GetLocalizedString("No internet connection"); } }
		public static string UnexpectedErrorSimple { get { return GetLocalizedString("Unexpected error"); } }
		/// <summary>
		/// The Simple variant is for when there is no detail to show. The Format variant takes that
		/// detail as {0}, and the network and empty-sheet pairs below follow the same pattern.
		/// </summary>
		public static string UnexpectedErrorFormat { get { return GetLocalizedString("Unexpected error: {0}"); } }
		public static string NetworkErrorSimple { get { return GetLocalizedString("Network error"); } }
		public static string NetworkErrorFormat { get { return GetLocalizedString("Network error: {0}"); } }
		public static string SheetBodyNullSimple { get { return GetLocalizedString("Sheet is currently empty"); } }
		/// <summary>
		/// The escaped quotes put the sheet name in literal quotes.
		/// </summary>
		public static string SheetBodyNullFormat { get { return GetLocalizedString("Sheet \"{0}\" is currently empty"); } }
		public static string DownloadingDocs { get { return GetLocalizedString("Downloading documents"); } }
		public static string Detaching2dFromDocs { get { return GetLocalizedString("Detaching 2D sheets from Docs"); } }
		public static string AttachCDEMultiOpDescription { get { return GetLocalizedString("Select documents to attach"); } }
		/// <summary>
		/// {0} is the item whose 3D overlays are removed because of the aspect ratio mismatch.
		/// </summary>
		public static string SheetOverlaysWillBeLostFormat { get { return GetLocalizedString("{0} has different source and destination aspect ratio, all 3D overlays will be removed"); } }
		public static string ToSheet2DCDEMultiOpDescription {get { return GetLocalizedString("Select single-page documents to be sent to 2D as sheets");} }
		public static string MAOCDEMultiOpDescription { get { return GetLocalizedString("Select files and folders that you wish to be kept on your device and be available when offline"); } }
		/// <summary>
		/// XItemsFormat and XSelectedFormat both take a single count.
		/// </summary>
		public static string XItemsFormat { get { return GetLocalizedString("{0} items"); } }
		public static string XSelectedFormat { get { return GetLocalizedString("{0} selected"); } }
		/// <summary>
		/// Ends with a colon and a space, so a value can be appended without string.Format.
		/// </summary>
		public static string SelectedNoFormat { get { return GetLocalizedString("Selected: "); } }
		/// <summary>
		/// {1} is a caller-supplied separator placed between the selected part and the total, with
		/// no space added around it. For example, 3, " / " and 10 give: Selected 3 / Total 10.
		/// </summary>
		public static string Selected_0_1_Total_2_Format { get { return GetLocalizedString("Selected {0}{1}Total {2}"); } }
		public static string Total_0_Format { get { return GetLocalizedString("Total {0}"); } }
		/// <summary>
		/// Two counts: the number of enabled items first, then the number of disabled items.
		/// </summary>
		public static string XEnabledYDisabledFormat { get { return GetLocalizedString("{0} items enabled, {1} items disabled"); } }
		/// <summary>
		/// {0} is the number of selected documents rejected for 2D.
		/// </summary>
		public static string XCDEDocsInvalidForSheets { get { return GetLocalizedString("{0} of selected documents are not valid PDF/DWFX files or have multiple pages and therefore will not be sent to 2D"); } }
		public static string NoneCDEDocsValidForSheets { get { return GetLocalizedString("None of selected documents can be sent to 2D due to errors. The operation will now end."); } }
		/// <summary>
		/// The template uses {0} twice, so a single argument, the action name, fills both quoted
		/// places.
		/// </summary>
		public static string CDEMAOChangedInformationFormat { get { return GetLocalizedString("Offline availability status of documents was updated. Selected documents will be downloaded/updated on this device each time you perform \"{0}\" action. It can be found in the project gallery or in the project menu. Make sure to use \"{0}\" each time before you go offline to keep the documents up to date."); } }
		public static string DownloadForField { get { return GetLocalizedString("Download for field"); } }
		/// <summary>
		/// The general and the today variants each take one value. The caller picks between them
		/// and supplies a value suited to each wording.
		/// </summary>
		public static string LastUpdateForFieldFormat { get { return GetLocalizedString("Last downloaded for field: {0}"); } }
		public static string TodayUpdateForFieldFormat { get { return GetLocalizedString("Last downloaded for field: today at {0}"); } }
		public static string UpdateForFieldDescription { get { return GetLocalizedString("Download all necessary project files and issue contents before each trip to the field so that you can work completely offline."); } }
		/// <summary>
		/// {0} is the action name, shown inside literal quotes.
		/// </summary>
		public static string ProjectBeforeGoOffilineFormat { get { return GetLocalizedString("Don't forget to \"{0}\" before you go offline to have the most recent project content."); } }
		public static string ReadyToGoOffline { get { return GetLocalizedString("You are ready to go offline."); } }

		//aux.CDE messages
		public static string CDEFolderNotFound { get { return GetLocalizedString("Folder not found. It may be unavailable due to lack of rights or if it was deleted"); } }
		public static string CDEFileNotFound { get { return GetLocalizedString("Document not found. It may be unavailable due to lack of rights or if it was deleted."); } }
		public static string CDELoadedFromWrongProject { get { return GetLocalizedString("Loading canceled because it was started not in current project"); } }
		/// <summary>
		/// Needs three arguments: the search text, the folder and a reason. A period follows the
		/// reason, so a reason that already ends with one produces two.
		/// </summary>
		public static string CDESearchForXInFolderYFailedForSubfoldersReasonFormat { get { return GetLocalizedString("Search for \"{0}\" in folder \"{1}\" failed for some of subfolders. {2}."); } }
		public static string CDEShortcutDoesNotExist { get { return GetLocalizedString("Selected shortcut is invalid or does not exist"); } }
		public static string Documents { get { return GetLocalizedString("Documents"); } }
		/// <summary>
		/// Two slots: the quoted file name, then the reason. FailedToDownload_Reason keeps only the
		/// reason.
		/// </summary>
		public static string FailedToDownload_File_Reason { get { return GetLocalizedString("Failed to download \"{0}\": {1}"); } }
		public static string FailedToDownload_Reason { get { return GetLocalizedString("Failed to download: {0}"); } }
		public static string LoadingFoldersList { get { return GetLocalizedString("Loading list of folders"); } }
		public static string LoadingFilesList { get { return GetLocalizedString("Loading list of files..."); } }
		public static string NoItems { get { return GetLocalizedString("No items"); } }

		public static string DisconnectFolder {get {return GetLocalizedString("Disconnect folder"); } }
		public static string GenericCDESearchDescription { get { return GetLocalizedString("The search is performed by a part of a file or folder name."); } }
		
		public static string SearchInSubfoldersMayTakeAWhile { get { return GetLocalizedString("Search in subfolders may take a while"); } }
		/// <summary>
		/// {0} is the folder name, shown in literal quotes.
		/// </summary>
		public static string SearchResultsInFormat { get { return GetLocalizedString("Search results in \"{0}\""); } }
		/// <summary>
		/// The \n is followed by a space, so the second line begins with that space.
		/// </summary>
		public static string NoMatchesFoundTrySearchSubfoldersFormat { get { return GetLocalizedString("No Matches Found in {0}. \n Try searching in subfolders."); } }
		
		// - CDE errors:
		public static string CdeFailedToDownloadDocumentFormat { get { return GetLocalizedString("CDE.FailedDownload.DocumentFormat"); } }
		public static string CdeFailedToDownloadDocumentNamedFormat { get { return GetLocalizedString("CDE.FailedDownload.DocumentNamedFormat"); } }
		public static string CdeFailedToDownloadRootFolderFormat { get { return GetLocalizedString("CDE.FailedDownload.RootFolderFormat"); } }
		public static string CdeFailedToDownloadRootFolderNamedFormat { get { return GetLocalizedString("CDE.FailedDownload.RootFolderNamedFormat"); } }
		public static string CdeFailedToDownloadFolderMetadataFormat { get { return GetLocalizedString("CDE.FailedDownload.FolderMetadataFormat"); } }
		public static string CdeFailedToDownloadFolderMetadataNamedFormat { get { return GetLocalizedString("CDE.FailedDownload.FolderMetadataNamedFormat"); } }

		//Box integration
		public static string DisconnectBoxFolderWarning { get { return GetLocalizedString("Integrations.Box.Disconnect.Confirmation"); } }
		public static string BoxDescription { get { return GetLocalizedString(BoxDescriptionKey); } }
		public static string BoxTitle { get { return GetLocalizedString("Integrations.Box.Title"); } }
		public static string SelectFolderToConnectToBox { get { return GetLocalizedString("Select a folder to be connected to Evvirel project"); } }
		public static string ConnectingProjectToBoxFolder { get { return GetLocalizedString("Connecting the project to Box..."); } }
		public static string FailedToLoadBoxFoldersList { get { return GetLocalizedString("Failed to load list of Box folders"); } }
		/// <summary>
		/// Two slots: the folder, then the failure reason.
		/// </summary>
		public static string FailedToConnectBoxFolderFormat { get { return GetLocalizedString("Failed to connect project to Box folder {0}: {1}"); } }
		public static string FailedToDisconnectBoxFolderFormat { get { return GetLocalizedString("Failed to disconnect: {0}"); } }
		/// <summary>
		/// {0} is the place the user is not logged in to, appended after the word "in".
		/// </summary>
		public static string YouAreNotLoggedIn { get { return GetLocalizedString("You are not logged in {0}"); } }
		
		//Procore integration
		public static string ConnectedCoordinationIssueToProcoreComment { get { return GetLocalizedString("Connected issue to Procore"); } }
		public static string ElevatedIssueToProcoreRFIComment { get { return GetLocalizedString("Elevated issue to Procore RFI"); } }
		public static string DetachedFromProcoreComment { get { return GetLocalizedString("Detached issue from Procore"); } }
		/// <summary>
		/// {0} is the new subject, appended without quotes.
		/// </summary>
		public static string ChangedRFISubjectCommentFormat { get { return GetLocalizedString("Changed RFI subject to {0}"); } }
		/// <summary>
		/// Two slots: who gave the response, then the response text.
		/// </summary>
		public static string RFIReplyMarkedOfficialCommentFormat { get { return GetLocalizedString("Marked the following response from {0} as accepted: {1}"); } }
		/// <summary>
		/// {0} is the count of issues that failed and {1} their IDs as one string.
		/// </summary>
		public static string FailedToDetachXIssuesFromProcoreWithIdsY { get { return GetLocalizedString("Failed to detach {0} issues from Procore. Issue IDs - {1}"); } }
		public static string YouMustHaveAdminRightsOnTargetProcoreProject { get { return GetLocalizedString("you must have \"Admin: Admin\" and \"Directory: Read\" permissions on the target Procore project."); } }
		public static string Connected { get { return GetLocalizedString("Connected"); } }
		public static string NotConnected { get { return GetLocalizedString("Not connected"); } }
		/// <summary>
		/// {0} is the project, shown in literal quotes. ConnectProjectToProcore takes the project
		/// as {0} without quotes.
		/// </summary>
		public static string EditProjectProcoreModules { get { return GetLocalizedString("Edit Procore integration modules for \"{0}\""); } }
		public static string ConnectProjectToProcore { get { return GetLocalizedString("Connect {0} to Procore"); } }
	}
}
