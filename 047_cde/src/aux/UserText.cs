/*
 * Supplies the application's user-facing text as static members of one partial class. Most
 * properties pass an English phrase or a dotted identifier to GetLocalizedString each time they
 * are read and return the result, so nothing is stored here. A few members return literal text
 * without a lookup. Several methods fill a looked-up template with string.Format, and many public
 * constants expose raw keys or fixed text for callers to compare against or handle themselves. The
 * placeholders {0}, {1} and {2} inside each template fix the order in which callers must pass
 * arguments to string.Format.
 */
namespace aux
{
   public static partial class UserText 
   { 
      // Access management 
      public static string ClashTests { get { return GetLocalizedString("{0} clash tests"); } }
      /// <summary>
      /// Like every getter in this class, this one calls GetLocalizedString on each read instead of
      /// keeping a copy, so the caller always gets whatever that call returns at the moment of
      /// reading.
      /// </summary>
      public static string LoadingAccessRights { get { return GetLocalizedString("Loading access rights..."); } }
      /// <summary>
      /// {0} takes the error detail, and the template adds its own period after it, so
      /// Format(CantLoadAccessRights, "timeout") gives "Can't load access rights. timeout."
      /// </summary>
      public static string CantLoadAccessRights { get { return GetLocalizedString("Can't load access rights. {0}."); } }
      public static string ProjectAdministrator { get { return GetLocalizedString("Project administrator"); } }
      public static string ClashAdministrator { get { return GetLocalizedString("Clash administrator"); } }
      public static string TestAdministrator { get { return GetLocalizedString("Test administrator"); } }
      public static string ClashResultsEditor { get { return GetLocalizedString("Clash results editor"); } }
      public static string NoRights { get { return GetLocalizedString("No rights"); } }
      /// <summary>
      /// The property name says clash administrators, but the argument is "Project administrators".
      /// It differs from the ProjectAdministrator argument only by the trailing s, so the two look
      /// up separate entries.
      /// </summary>
      public static string ProjectClashAdministrators { get { return GetLocalizedString("Project administrators"); } }
      /// <summary>
      /// {0} is the reason, and unlike CantLoadAccessRights no period follows it, so any closing
      /// punctuation has to come from the reason text itself.
      /// </summary>
      public static string CantSetTheTestPublic { get { return GetLocalizedString("Can't set the test public. {0}"); } }
      public static string CantSetTheTestPrivate { get { return GetLocalizedString("Can't set the test private. {0}"); } }
      /// <summary>
      /// {0} takes the test names as a single value, so Format(TestsWereSetPublic, "T1, T2") gives
      /// "Tests T1, T2 were set public."
      /// </summary>
      public static string TestsWereSetPublic { get { return GetLocalizedString("Tests {0} were set public."); } }
      public static string TestsWereSetPrivate { get { return GetLocalizedString("Tests {0} were set private."); } }
      /// <summary>
      /// The placeholders are out of reading order: {0} is the reason and {1} the tests. So
      /// Format(CantSetTheTestsPublic, "timeout", "T1, T2") gives "Can't set the tests T1, T2
      /// public. timeout". Passing the tests first swaps the two values in the output.
      /// </summary>
      public static string CantSetTheTestsPublic { get { return GetLocalizedString("Can't set the tests {1} public. {0}"); } }
      public static string CantSetTheTestsPrivate { get { return GetLocalizedString("Can't set the tests {1} private. {0}"); } }
      /// <summary>
      /// The singular and plural progress texts are separate keys without placeholders, so a caller
      /// picks one by count and uses it without string.Format.
      /// </summary>
      public static string SettingTheTestPublic { get { return GetLocalizedString("Setting the test public..."); } }
      public static string SettingTestsPublic { get { return GetLocalizedString("Setting tests public..."); } }
      public static string SettingTheTestPrivate { get { return GetLocalizedString("Setting the test private..."); } }
      public static string SettingTestsPrivate { get { return GetLocalizedString("Setting tests private..."); } }
      /// <summary>
      /// {0} is the member count, so Format(SettingRolesForMembers, 3) gives "Setting roles for 3
      /// members...".
      /// </summary>
      public static string SettingRolesForMembers { get { return GetLocalizedString("Setting roles for {0} members..."); } }
      public static string RolesWereSetForMembers { get { return GetLocalizedString("Roles were set for {0} members."); } }
      /// <summary>
      /// {0} is the count and {1} the tests, so Format(TestsRolesWereSetForMembers, 4, "T1") gives
      /// "Tests T1: Roles were set for 4 members."
      /// </summary>
      public static string TestsRolesWereSetForMembers { get { return GetLocalizedString("Tests {1}: Roles were set for {0} members."); } }
      public static string CantSetRolesForMembers { get { return GetLocalizedString("Can't set roles for {0} members. {1}"); } }
      /// <summary>
      /// {2} is the tests, {0} the count and {1} the reason, so three arguments are required.
      /// string.Format throws FormatException when a template refers to an index beyond the
      /// arguments supplied.
      /// </summary>
      public static string TestsCantSetRolesForMembers { get { return GetLocalizedString("Tests {2}: Can't set roles for {0} members. {1}"); } }
      /// <summary>
      /// Starts in lower case and ends with its own period. That fits the reason slot of templates
      /// such as CantSetRolesForMembers, where nothing follows {1}.
      /// </summary>
      public static string YouDontHaveEnoughRightsToSetRolesForThisTest { get { return GetLocalizedString("you don't have enough rights to set roles for this test."); } }

      // Stamp filter
      public const string FilterModeAllLocKey = "All";
      /// <summary>
      /// These filter-mode keys are public constants so callers can hold the exact key text that
      /// the FilterMode properties below look up. Being const, they can also serve as switch case
      /// labels, and their values are copied into any assembly that uses them at compile time, so a
      /// change needs that code rebuilt.
      /// </summary>
      public const string FilterModeAnyLocKey = "Any";
      public const string FilterModeNoneOfLocKey = "None of";
      /// <summary>
      /// Each filter-mode property passes its matching constant instead of repeating the literal,
      /// so editing a constant changes both the key looked up here and every comparison made
      /// against it.
      /// </summary>
      public static string FilterModeAll { get { return GetLocalizedString(FilterModeAllLocKey); } }
      public static string FilterModeAny { get { return GetLocalizedString(FilterModeAnyLocKey); } }
      public static string FilterModeNoneOf { get { return GetLocalizedString(FilterModeNoneOfLocKey); } }

      // Stamp manager 
      public static string StampsDescription { get { return GetLocalizedString("A stamp is a type of issue with a labeled marker. Stamps are designed to report repetitive problems throughout the project with high efficiency. Stamp templates and categories must be pre-defined by users with appropriate permissions and may contain sample problem description and pre-assigned fields (color, assignee, tags, etc.)"); } }
      /// <summary>
      /// The texts in this group have no placeholders and are used as they come back from the
      /// lookup.
      /// </summary>
      public static string ThisProjectHasNoStampTemplates { get { return GetLocalizedString("This project has no stamp templates currently."); } }
      public static string AddCommonStamps { get { return GetLocalizedString("If you would like to add commonly used stamps, click below."); } }
      public static string CreateFirstStamp { get { return GetLocalizedString("If you want to create your own stamp template now, click below."); } }
      public static string StampManagerDescription { get { return GetLocalizedString("The stamp manager allows you to edit templates and categories as well as import stamps from another project."); } }
      public static string YouDontHaveRightsToCreateStamps { get { return GetLocalizedString("You don't have the rights to create stamp templates. If you need to create stamp templates, please contact the project administrator"); } }
      public static string AreYouSureAddDefaultStamps { get { return GetLocalizedString("Are you sure you want to add demo stamps to the project? You can delete or edit them later at any time."); } }
      /// <summary>
      /// Whatever is passed is placed before the noun, so Format(SelectCategoryTemplates, 5) gives
      /// "5 category templates".
      /// </summary>
      public static string SelectCategoryTemplates { get { return GetLocalizedString("{0} category templates"); } }
      public static string SelectStampTemplates { get { return GetLocalizedString("{0} stamp templates"); } }
      /// <summary>
      /// These validation texts only describe a failure. No title, abbreviation or uniqueness check
      /// is made in this class.
      /// </summary>
      public static string StampTypeDescriptionRequired { get { return GetLocalizedString("Please specify title"); } }
      public static string StampTypeAbrRequired { get { return GetLocalizedString("Please specify abbreviation"); } }
      public static string StampTypeAbrAlreadyExists { get { return GetLocalizedString("Specified abbreviation already exists in the project"); } }

      // Gallery 
      public static string DocumentsGalleryNewFolder { get { return GetLocalizedString("New folder"); } }

      // Sheets 
      public static string SheetsGoBack { get { return "← {0}"; } }
      /// <summary>
      /// Like the go-back text, this is a literal returned without GetLocalizedString, so the arrow
      /// and the placeholder do not vary with language. {0} takes the target name, giving for
      /// example "→ Level 2".
      /// </summary>
      public static string SheetsGoForward { get { return "→ {0}"; } }

      // Display Units, Preferences>General>Display Units
      public static string AngularUnits { get { return GetLocalizedString("Angular Units"); } }
      public static string Slope { get { return GetLocalizedString("Slope"); } }
      public static string LinearUnits { get { return GetLocalizedString("Linear Units"); } }
      public static string FractionalDisplayPrecision { get { return GetLocalizedString("Fractional Display Precision"); } }
      public static string DecimalPlaces { get { return GetLocalizedString("Decimal Places"); } }

      // Preferences>Navigation
      public static string WalkSensitivity { get { return GetLocalizedString("Common.Preferences.Navigation.WalkSensitivity"); } }


      /// <summary>
      /// These localized labels have no placeholders and are separate from the literal arrow texts
      /// above. The tooltip templates that follow take the target name as {0}, as in "Go Back To
      /// Level 2".
      /// </summary>
      public static string SheetsGoBackDefault { get { return GetLocalizedString("Go Back"); } }
      public static string SheetsGoForwardDefault { get { return GetLocalizedString("Go Forward"); } }
      public static string SheetsGoBackTooltip { get { return GetLocalizedString("Go Back To {0}"); } }
      public static string SheetsGoForwardTooltip { get { return GetLocalizedString("Go Forward To {0}"); } }

      // Document
      public static string ErrorOnDocumentOpen { get { return GetLocalizedString("Failed to open document"); } }
      /// <summary>
      /// The quotes around {0} are escaped into the key, so Format(InvalidDocument, "plan.pdf")
      /// gives Document "plan.pdf" is invalid or unsupported.
      /// </summary>
      public static string InvalidDocument { get { return GetLocalizedString("Document \"{0}\" is invalid or unsupported"); } }

      // Reviz version window 
      public static string EvvirelVersionCopyright { get { return GetLocalizedString("Version {0} / build {1} <color=#8C8C8C>/ hash {2}</color>\nAll Rights Reserved\nDaltalia SA 2012 - {3}"); } }
      /// <summary>
      /// Both version texts take four arguments in the order version, build, hash, year. Their
      /// colour or bold rich-text tags and \n line breaks are part of the key itself. All four
      /// arguments must be supplied, since a missing argument for {3} makes string.Format throw.
      /// </summary>
      public static string EvvirelVersionCopyrightMobile { get { return GetLocalizedString("<b>Version {0} / build {1} </b>/ hash {2}\n<b>All Rights Reserved\nDaltalia SA 2012 - {3}</b>"); } }

      /// <summary>
      /// Looks up a template by dotted key, then fills {0} with the version and {1} with the build.
      /// string.Format ignores arguments the template does not use and formats a null argument as
      /// an empty string, so neither case throws here.
      /// </summary>
      public static string EvvirelVersionBuildMobile(string versionNumber, string buildNumber)
      {
         return string.Format(UserText.GetLocalizedString("Mobile.About.VersionAndBuild"), versionNumber, buildNumber);
      }

      /// <summary>
      /// Same lookup-then-format pattern with a single argument, the hash, placed at {0}.
      /// </summary>
      public static string EvvirelHashMobile(string hashNumber)
      {
         return string.Format(UserText.GetLocalizedString("Mobile.About.Hash"), hashNumber);
      }

      public static string EvvirelCopyrightMobile(string currentYear)
      {
         return string.Format(UserText.GetLocalizedString("Mobile.About.Copyright"), currentYear);
      }

      public static string PoweredByMuPdfCopyright { get { return GetLocalizedString("<size=14>Powered by MuPDF.</size>\nPortions Copyright © 1998/{0} Artifex Software, Inc. \nMuPDF is based in part on the work \nof the Independent JPEG Group. \nPortions Copyright © 2001 URW++. All rights reserved."); } }
      /// <summary>
      /// {0} takes the closing year of the range, and the embedded \n breaks split the notice into
      /// fixed lines.
      /// </summary>
      public static string ThreeDconnexionCopyright { get { return GetLocalizedString("3D input device development tools and related\ntechnology are provided under license from 3Dconnexion.\n© 3Dconnexion 1992 - {0}. All rights reserved"); } }

      // Stamps 
      public static string CreatingStampsProcess { get { return GetLocalizedString("Creating stamps: {0}"); } }

      // Dialogs 
      public static string ReloadToApply { get { return GetLocalizedString("Common.ReloadToApply"); } }
      /// <summary>
      /// These use dotted keys under Common rather than English phrases, so the wording shown comes
      /// entirely from what GetLocalizedString returns for each key.
      /// </summary>
      public static string Reload { get { return GetLocalizedString("Common.Reload"); } }
      public static string Later { get { return GetLocalizedString("Common.Later"); } }

      // BCF
      public static string BCFOperationRequres3DFormat { get { return GetLocalizedString("3D data is required for this operation to proceed. 3D will now be loaded and {0} will continue"); } }
	   /// <summary>
	   /// Operation titles without placeholders, used as returned from the lookup.
	   /// </summary>
	   public static string BCFUpdate { get { return GetLocalizedString("BCF update"); } }
	   public static string BCFImport { get { return GetLocalizedString("BCF import"); } }
      public static string BCFExport { get { return GetLocalizedString("BCF export"); } }
      public static string Importing { get { return GetLocalizedString("Importing"); } }

      public static string MakeAvaliableOffline { get { return GetLocalizedString("Make Available Offline"); } }
      /// <summary>
      /// The key ends with a colon and a space, so text appended after it needs no separator of its
      /// own.
      /// </summary>
      public static string ExportToPDF { get { return GetLocalizedString("Export to PDF: "); } }
      /// <summary>
      /// {0} is a single sheet name inside escaped quotes. The multi-sheet property below instead
      /// takes a count as {0} and ends with a colon and space, so names can follow it directly.
      /// </summary>
      public static string SheetExportFailed { get { return GetLocalizedString("Export of sheet \"{0}\" failed"); } }
      public static string LotsOfSheetsExportFailed { get { return GetLocalizedString("The following {0} sheet(s) failed to export: "); } }

      public static string Synchronization { get { return GetLocalizedString("Synchronization"); } }

      /// <summary>
      /// Progress.* entries are dotted identifiers, while their neighbours pass English text. Both
      /// kinds go through the same GetLocalizedString call.
      /// </summary>
      public static string OpeningProject { get { return GetLocalizedString("Progress.OpeningProject"); } }
      public static string OpeningScene { get { return GetLocalizedString("Opening scene"); } }
      /// <summary>
      /// The argument is a single identifier-style word, passed as the key exactly as written.
      /// </summary>
      public static string SceneCorruptedError { get { return GetLocalizedString("SceneCorruptedError"); } }
      public static string DownloadingForField { get { return GetLocalizedString("Downloading for field"); } }
      public static string MakeCurrent { get { return GetLocalizedString("Make Current"); } }
      public static string ProjectSaveAs { get { return GetLocalizedString("Progress.ProjectSaveAs"); } }

		/// <summary>
		/// These two pass bare identifiers as keys, and nothing in this class interprets the key
		/// text.
		/// </summary>
		public static string Convert425 { get { return GetLocalizedString("Convert425"); } }
      public static string AskConvert425 { get { return GetLocalizedString("AskConvert425"); } }

		/// <summary>
		/// These dialog titles have no trailing colon, unlike the Error, Warning and Info
		/// properties further down whose keys end in one, so the two sets look up different
		/// entries.
		/// </summary>
		public static string InfomationTitle { get { return GetLocalizedString("Info"); } }
		public static string ErrorTitle { get { return GetLocalizedString("Error"); } }
		public static string ConfirmationTitle { get { return GetLocalizedString("Confirmation"); } }
		public static string WarningTitle { get { return GetLocalizedString("Warning"); } }
		public static string SuccessTitle { get { return GetLocalizedString("Success"); } }

      /// <summary>
      /// A digit-led key passed unchanged, like any other.
      /// </summary>
      public static string ThreeD { get { return GetLocalizedString("3D"); } }

		// Calendar mgmt 
		public static string Camera { get { return GetLocalizedString("Camera"); } }
      /// <summary>
      /// Preference section titles that each pass their English name as the key and take no
      /// arguments.
      /// </summary>
      public static string DisplayUnits { get { return GetLocalizedString("Display Units"); } }
		public static string General { get { return GetLocalizedString("General"); } }
		public static string Graphics { get { return GetLocalizedString("Graphics"); } }
		public static string Navigation { get { return GetLocalizedString("Navigation"); } }

		/// <summary>
		/// Period labels with no arguments. The X*Format templates that follow take a count as {0}.
		/// </summary>
		public static string Days { get { return GetLocalizedString("Days"); } }
		public static string Weeks { get { return GetLocalizedString("Weeks"); } }
		public static string Months { get { return GetLocalizedString("Months"); } }
		public static string Today { get { return GetLocalizedString("Today"); } }
		public static string Tomorrow { get { return GetLocalizedString("Tomorrow"); } }
		public static string Yesterday { get { return GetLocalizedString("Yesterday"); } }
		/// <summary>
		/// Format(XWeeksBeforeFormat, 2) gives "2 weeks before", and XDaysShortFormat gives the
		/// compact form, for example "3d". The plain and "before" variants are separate keys.
		/// </summary>
		public static string XDaysFormat { get { return GetLocalizedString("{0} days"); } }
		public static string XWeeksFormat { get { return GetLocalizedString("{0} weeks"); } }
		public static string XMonthsFormat { get { return GetLocalizedString("{0} months"); } }
		public static string XDaysBeforeFormat { get { return GetLocalizedString("{0} days before"); } }
		public static string XWeeksBeforeFormat { get { return GetLocalizedString("{0} weeks before"); } }
		public static string XMonthsBeforeFormat { get { return GetLocalizedString("{0} months before"); } }
		public static string XDaysShortFormat { get { return GetLocalizedString("{0}d"); } }
		/// <summary>
		/// Current-period labels without placeholders.
		/// </summary>
		public static string CurrentDay { get { return GetLocalizedString("Current day"); } }
		public static string CurrentWeek { get { return GetLocalizedString("Current week"); } }
		public static string CurrentMonth { get { return GetLocalizedString("Current month"); } }

		// General commons
		public const string YES_KEY = "Yes";
		/// <summary>
		/// YES_KEY and NO_KEY are public constants, so callers can keep or compare the raw key
		/// while Yes and No return the looked-up text. As const values they are compiled into every
		/// assembly that reads them.
		/// </summary>
		public const string NO_KEY = "No";
		public static string Yes { get { return GetLocalizedString(YES_KEY); } }
      public static string No { get { return GetLocalizedString(NO_KEY); } }
      public static string OK { get { return GetLocalizedString("OK"); } }
      public static string Cancel { get { return GetLocalizedString("Cancel"); } }
      public static string Canceling { get { return GetLocalizedString("Canceling"); } }
      /// <summary>
      /// Back, and Select_Button further down, pass dotted keys ending in .Button rather than the
      /// plain words used around them.
      /// </summary>
      public static string Back { get { return GetLocalizedString("Back.Button"); } }
      public static string Proceed { get { return GetLocalizedString("Proceed"); } }
      public static string Finish { get { return GetLocalizedString("Finish"); } }
      public static string DontNotify { get { return GetLocalizedString("Don't notify"); } }
      /// <summary>
      /// This key uses a typographic apostrophe, while DontNotify uses a straight one. Keys are
      /// passed character for character, so retyping it with a straight apostrophe changes the
      /// argument.
      /// </summary>
      public static string DontShowAgain { get { return GetLocalizedString("Don’t show again"); } }

      public static string Continue { get { return GetLocalizedString("Continue"); } }
      public static string Download { get { return GetLocalizedString("Download"); } }

      /// <summary>
      /// Reuses FilterModeAllLocKey, so All and FilterModeAll pass the same key and change together
      /// if that constant is edited.
      /// </summary>
      public static string All { get { return GetLocalizedString(FilterModeAllLocKey); } }
      public static string Skip { get { return GetLocalizedString("Skip"); } }
      public static string SkipAll { get { return GetLocalizedString("Skip all"); } }
      public static string Retry { get { return GetLocalizedString("Retry"); } }
      public static string SyncAnyway { get { return GetLocalizedString("Sync anyway"); } }
      public static string QuitAnyway { get { return GetLocalizedString("Quit anyway"); } }

      public static string Select_Button { get { return GetLocalizedString("Select.Button"); } }
      /// <summary>
      /// A dotted key whose Mobile prefix is simply part of the key text.
      /// </summary>
      public static string SelectOrEnter { get { return GetLocalizedString("Mobile.Common.SelectOrEnter"); } }

      public static string SelectAll { get { return GetLocalizedString("Select all"); } }
		public static string DeselectAll { get { return GetLocalizedString("Deselect all"); } }

		/// <summary>
		/// Logical-operator labels that pass upper-case words as keys and return the lookup result.
		/// </summary>
		public static string AND { get { return GetLocalizedString("AND"); } }
		public static string OR { get { return GetLocalizedString("OR"); } }
		public static string NOT { get { return GetLocalizedString("NOT"); } }

		// Tags
		public static string NewTag { get { return GetLocalizedString("New tag"); } }
      public static string Tag { get { return GetLocalizedString("Tag"); } }
      public static string Add { get { return GetLocalizedString("Add"); } }
      public static string Remove { get { return GetLocalizedString("Remove"); } }
      public static string Attach { get { return GetLocalizedString("Attach"); } }
      public static string Done { get { return GetLocalizedString("Done"); } }

      /// <summary>
      /// These keys include a trailing colon, so they differ from the dialog-title keys Error,
      /// Warning and Info. ErrorsFromat and WarningsFormat take a value as {0}, giving for example
      /// "Errors: 2".
      /// </summary>
      public static string Error { get { return GetLocalizedString("Error:"); } }
      public static string ErrorsFromat { get { return GetLocalizedString("Errors: {0}"); } }
      public static string Warning { get { return GetLocalizedString("Warning:"); } }
      public static string WarningsFormat { get { return GetLocalizedString("Warnings: {0}"); } }
      public static string Info { get { return GetLocalizedString("Info:"); } }
      public static string Multiple { get { return GetLocalizedString("Multiple"); } }
      /// <summary>
      /// Multiple and multiple differ only in case, both in the member name and in the key. C#
      /// treats them as distinct members, and they look up separate entries.
      /// </summary>
      public static string multiple { get { return GetLocalizedString("multiple"); } }
      public static string Apply { get { return GetLocalizedString("Apply"); } }
      public static string DontApply { get { return GetLocalizedString("Don't apply"); } }

      public static string Name { get { return GetLocalizedString("Name"); } }

      // languages & preset keys
      public static string Languages { get { return GetLocalizedString("Languages"); } }

      // Photos
      public static string Dimension { get { return GetLocalizedString("Dimension"); } }
      /// <summary>
      /// Photo and file detail labels without placeholders.
      /// </summary>
      public static string Resolution { get { return GetLocalizedString("Resolution"); } }
      public static string Modified { get { return GetLocalizedString("Modified"); } }
      public static string UpdatedBy { get { return GetLocalizedString("Updated by"); } }
      public static string Description { get { return GetLocalizedString("Description"); } }

      public static string FilesCount { get { return GetLocalizedString("Files count"); } }

      public static string File { get { return GetLocalizedString("File"); } }
      public static string Files { get { return GetLocalizedString("Files"); } }
      public static string DocumentFirstUpper { get { return GetLocalizedString("Document"); } }
      public static string Photo { get { return GetLocalizedString("Photo"); } }
      /// <summary>
      /// A key starting with digits, passed verbatim.
      /// </summary>
      public static string Photo360 { get { return GetLocalizedString("360 photo"); } }

      // Updater 
      public static string InstallUpdate { get { return GetLocalizedString("Install Update"); } }
      /// <summary>
      /// The property name and the key differ in wording. The key alone decides what is looked up.
      /// </summary>
      public static string SkipUpdate { get { return GetLocalizedString("Skip This Version"); } }

      //Calendar 
      public static string InfinityChar => "∞";

      // Mini broswer
      public static string email { get { return GetLocalizedString("Email"); } }
      /// <summary>
      /// These members have lower-case names but work like the rest: each read passes the English
      /// text to the lookup.
      /// </summary>
      public static string login { get { return GetLocalizedString("Login"); } }
      public static string pleaseEnterYourOldPassword { get { return GetLocalizedString("Please enter your old password!"); } }
      public static string pleaseEnterYourNewPassword { get { return GetLocalizedString("Please enter the new password!"); } }
      /// <summary>
      /// No length check is made in this class. The number appears only as text in the message, so
      /// any rule enforcing a minimum has to be kept in line with this wording by hand.
      /// </summary>
      public static string thePasswordMustBeAtLeast6CharactersLong { get { return GetLocalizedString("The password must be at least 6 characters long!"); } }
      public static string newPasswordAndPasswordConfirmationDontMatch { get { return GetLocalizedString("New password and password confirmation don't match!"); } }

      // Cloud Auth

      public static string LogInTitle { get { return GetLocalizedString("Log In"); } }
      /// <summary>
      /// LogInTitle and LogIn differ only in the capitalisation of their keys, so they are two
      /// distinct lookups.
      /// </summary>
      public static string LogIn { get { return GetLocalizedString("Log in"); } }
      public static string LogOut { get { return GetLocalizedString("Log out"); } }
      /// <summary>
      /// {0} takes what is being logged out from, as in "Log out from Server".
      /// </summary>
      public static string LogOutFromFormat { get { return GetLocalizedString("Log out from {0}"); } }
      public static string AutoDetect { get { return GetLocalizedString("Auto-Detect"); } }
      public static string CantLoadTheListOfYourDevices { get { return GetLocalizedString("Can't load the list of your devices: {0}."); } }
      public static string LoadingTheListOfYourDevices { get { return GetLocalizedString("Loading the list of your devices..."); } }
      /// <summary>
      /// {0} takes the name of the item being removed, as in "Removing Tablet...".
      /// </summary>
      public static string Removing { get { return GetLocalizedString("Removing {0}..."); } }
      public static string CantRemoveDevice { get { return GetLocalizedString("Can't remove device: {0}"); } }
      public static string CantLogIn { get { return GetLocalizedString("Can't log in: {0}"); } }
      public static string Authorization { get { return GetLocalizedString("Authorization..."); } }

      // Amazon cloud explorer
      public static string projectsScreenTitle { get { return GetLocalizedString("Projects"); } }
      /// <summary>
      /// {0} takes the name whose versions are listed.
      /// </summary>
      public static string versionsHistoryTitle { get { return GetLocalizedString("Versions of {0}"); } }

      /// <summary>
      /// {0} is the version number, as in "version 3". The upper-case OLD VERSION text is a
      /// separate key.
      /// </summary>
      public static string DocumentVersionX { get { return GetLocalizedString("version {0}"); } }
      public static string OLD_VERSION { get { return GetLocalizedString("OLD VERSION"); } }
      public static string currentRevision { get { return GetLocalizedString("Current"); } }
      public static string latestRevision { get { return GetLocalizedString("Latest"); } }
      /// <summary>
      /// {0} is the project name.
      /// </summary>
      public static string QuestionSaveProjetChanges { get { return GetLocalizedString("Project {0} has local changes. Do you want to sync them?"); } }
      public static string SyncLocalChanges { get { return GetLocalizedString("Sync local changes"); } }
      /// <summary>
      /// {0} is the project and {1} the test count, which appears twice and is filled from the same
      /// argument both times. Format(QuestionRelinquishProjectTests, "Tower", 4) mentions 4 in both
      /// places.
      /// </summary>
      public static string QuestionRelinquishProjectTests { get { return GetLocalizedString("There are {1} clash tests checked out by you in the project {0}. Do you want to relinquish those {1} tests so that other project team members can work with them?"); } }
      public static string RelinquishNTests { get { return GetLocalizedString("Relinquish {0} tests"); } }
      /// <summary>
      /// Same argument layout as the relinquish question above: project at {0}, test count at {1},
      /// used twice.
      /// </summary>
      public static string QuestionSaveChangesRelinquishProjectTests { get { return GetLocalizedString("Project {0} has local unsynced changes and {1} clash tests checked out by you. Do you want to sync the project and relinquish those {1} tests so that other project team members can see/work with them?"); } }
      /// <summary>
      /// Here {0} is the test count, not the project as in the question templates above.
      /// </summary>
      public static string SyncAndRelinquish { get { return GetLocalizedString("Sync project & relinquish {0} tests"); } }
      public static string SyncProject { get { return GetLocalizedString("Sync project"); } }

      public static string IssuesAreUploading { get { return GetLocalizedString("Some of the issues are not uploaded yet. If you close the program now, recent issue changes will be kept locally and your team members won't get the updates."); } }
      public static string Sync { get { return GetLocalizedString("Sync"); } }
      public static string DontSync { get { return GetLocalizedString("Don't Sync"); } }

      public static string SyncProjectWarning { get { return GetLocalizedString("Mobile.More.SyncProjectWarning"); } }
      /// <summary>
      /// Formats the dotted-key template with the size text as {0}. The size arrives already as a
      /// string, so its units and rounding come from the caller.
      /// </summary>
      public static string SyncAndUpdateProjectWarning(string updateSize)
      {
         return string.Format(GetLocalizedString("Mobile.More.SyncAndUpdateProjectWarning"), updateSize);
      }
      /// <summary>
      /// Same as the sync-and-update method but with its own key, and likewise takes the size text
      /// as {0}.
      /// </summary>
      public static string UpdateProjectWarning(string updateSize)
      {
         return string.Format(GetLocalizedString("Mobile.More.UpdateProjectWarning"), updateSize);
      }

      public static string AllThreeDScenes { get { return GetLocalizedString("All 3d scenes"); } }

      /// <summary>
      /// Fills {0} of the dotted-key template with the preset name.
      /// </summary>
      public static string SelectedScenesForDownload(string presetName)
      {
         return string.Format(GetLocalizedString("Mobile.ProjectSync.SelectedScenesForDownload"), presetName);
      }

      public static string PickAnother { get { return GetLocalizedString("Common.PickAnother"); } }
      public static string SelectScenesToLoad { get { return GetLocalizedString("Select 3D scenes to load:"); } }
      /// <summary>
      /// An identifier-style key with underscores, passed unchanged.
      /// </summary>
      public static string MoreMenuInBottomToolbar_Mobile { get { return GetLocalizedString("MoreMenuInBottomToolbar_Mobile"); } }

      public static string Sharing { get { return GetLocalizedString("Sharing"); } }

      // Amazon Cloud projects gallery
      public static string CreateProject { get { return GetLocalizedString("Create {0}"); } }
      /// <summary>
      /// {0} takes the project name, in the same pattern as the create-project template above.
      /// </summary>
      public static string UploadProjectOnTheCloud { get { return GetLocalizedString("Upload {0} to the cloud"); } }
      public static string UploadProjectOnTheSharedLocation { get { return GetLocalizedString("Upload {0} to shared location"); } }
      public static string CloudSaveProjetChanges { get { return GetLocalizedString("Upload to the cloud"); } }
      public static string LocalSaveProjetChanges { get { return GetLocalizedString("Save localy"); } }
      /// <summary>
      /// The text describes saving changes even though the property name says delete. {0} is the
      /// project name.
      /// </summary>
      public static string DeleteProjetChanges { get { return GetLocalizedString("Saving changes made in {0}"); } }

      public static string UploadingChangesFor { get { return GetLocalizedString("Progress.UploadingChangesFor"); } }

      public static string OperationUploading { get { return GetLocalizedString("Uploading"); } }
      /// <summary>
      /// Passes a key held in another UserText member instead of a literal, so this property and
      /// any other user of that member always share one key.
      /// </summary>
      public static string OperationMoveImportToViewer { get { return GetLocalizedString(UserText.KeyOperationMoveImportToViewer); } }

      // uses for existing projects only
      public static string ConvertYourProjet { get { return GetLocalizedString("This project was created in previous version of Evvirel. You can either convert it to new format (won't be possible to open in Evvirel 3.x any more) or open it in compatibility view-only mode."); } }

      /// <summary>
      /// Both compatibility messages are full paragraphs passed whole as keys, so changing any
      /// character changes the key.
      /// </summary>
      public static string CompatibilityOnly { get { return GetLocalizedString("This project was created in previous version of Evvirel. You can open it in compatibility view-only mode. To convert the project you must have edit rights for the project and have full Evvirel package installed on Windows."); } }

      public static string YesConvertMyProjet { get { return GetLocalizedString("Convert to new format"); } }
      public static string NoConvertMyProjet { get { return GetLocalizedString("Open in compatibility mode"); } }
      public static string OperationTitleConverting { get { return GetLocalizedString("Converting"); } }

      /// <summary>
      /// {0} takes the detected point-cloud version.
      /// </summary>
      public static string UnknownPointcloudVersion { get { return GetLocalizedString("Unsupported version of the point cloud detected ({0}). Please try updating Evvirel to the latest available version."); } }
      public static string OldPointcloudFormat { get { return GetLocalizedString("The model contains a point cloud of the old format. Quality of it can be degraded. Re-export of the point cloud with the latest available Evvirel app should improve the quality."); } }

      public static string CantConnectUpdateServer { get { return GetLocalizedString("Can't connect to the update server"); } }
      public static string YouAreOnTheLastestVersion { get { return GetLocalizedString("Good news! You are running the latest version of Evvirel!"); } }
      public static string proxyError { get { return GetLocalizedString("You are now using proxy server. Please check proxy server settings in the Viewer"); } }
      /// <summary>
      /// Despite the Key suffix, this returns the looked-up text for Password.Rules, not the key
      /// itself.
      /// </summary>
      public static string userPasswordTipKey { get { return GetLocalizedString("Password.Rules"); } }
      public static string NoProjectsFoundOnCloud { get { return GetLocalizedString("No projects found in cloud!"); } }
      /// <summary>
      /// {0} is the result code, and {1} the message and {2} the stack trace, each inside single
      /// quotes. The variant below drops {2}, so callers without a trace pass only two arguments.
      /// </summary>
      public static string ProjectListGettingError { get { return GetLocalizedString("Error receiving project list: amazon.lib result: {0}, error message: '{1}', stack trace: '{2}'"); } }
      public static string ProjectListGettingErrorWithoutStackTrace { get { return GetLocalizedString("Error receiving project list: amazon.lib result: {0}, error message: '{1}'"); } }

      public static string noewhorizeFirstInCloud { get { return GetLocalizedString("Error: Please log into the cloud first!"); } }

      public const string unknownProjectTitle = "";

      /// <summary>
      /// Matches from the start of the input at least two dot-separated digit groups and captures
      /// them as versionShort. "3.5.12-beta" gives "3.5.12". "v3.5" fails because of the ^ anchor,
      /// and "3." fails because a digit must follow each dot.
      /// </summary>
      private const string shortVersionTemplateString = "^(?<versionShort>[0-9]{1,}\\.[0-9]{1,}(\\.[0-9]{1,})*)";
      private const string versionNumbersTemplateString = "^(?<major>[0-9]{1,})\\.(?<middle>[0-9]{1,})(\\.(?<minor>[0-9]{1,}))*";

      /// <summary>
      /// From here on the constants are fixed text that this class never passes through
      /// GetLocalizedString. In this template {0} is the category count and {1} the template count.
      /// </summary>
      public const string DeleteTemplatesAndCategotiesText = "Delete {0} categories and {1} templates?";
      public const string DeleteCategoriesText = "Delete {0} categories?";
      public const string DeleteStampsText = "Delete {0} templates?";


      /// <summary>
      /// ConflictImportTitle wraps fixed words in bold rich-text tags, with {0} the imported item
      /// and {1} the name it will be imported as.
      /// </summary>
      public const string SelectResolveVariantTitle = "How do you wish to proceed?";
      public const string ConflictImportTitle = "<b>Import</b> (new) {0} <b>as</b> {1}";

      public const string CategoryConflictTitle = "There is already category with the same name";
      /// <summary>
      /// {0} is the category and {1} the number of its child templates skipped along with it.
      /// </summary>
      public const string CategorySkipTitle = "<b>Skip</b> (new) {0} and {1} child Templates";
      /// <summary>
      /// {0} in both apply-for-all texts is the number of remaining conflicts the choice would
      /// cover.
      /// </summary>
      public const string CategoryApplyForAllTitile = "Apply the similar choice for the next {0} category conflicts";
      public const string StampApplyForAllTitile = "Apply the similar choice for the next {0} template conflicts";

      /// <summary>
      /// The "(ex)" and "(new)" markers tell the existing and imported templates apart, and each
      /// {0} takes a template name.
      /// </summary>
      public const string StampConflictText = "Existing template: (ex) {0}";
      public const string StampSecondConflictText = "Imported template: (new) {0}";
      public const string StampConflictTitle = "There is already a template with the same abbreviation";
      public const string AbbreviationCapital = "Abbreviation";

      public const string StampSkipTitle = "<b>Skip</b> (new) {0}";

      /// <summary>
      /// Clash-info labels. Some include a colon and some do not, so callers add none to the
      /// former.
      /// </summary>
      public const string Info_ClashItem1 = "Item 1";
      public const string Info_ClashItem2 = "Item 2";
      public const string Info_ClashCategoryColon = "Category:";
      public const string Info_ClashDisciplineColon = "Discipline:";
      public const string Info_ClashSourceFileColon = "Source File:";
      public const string Info_ClashLevel = "Level";

      public const string Info_ApplyStampTemplate = "Apply stamp template";
	  
	  //Box
	  private const string BoxDescriptionKey = "Box integration allows browsing Box-hosted files inside Evvirel, attaching them to issues, viewing selected files while offline and creating sheets based on PDF/DWFx files.";
	  
	  //Procore
	  private const string DetachFromProcoreWarningKey = "Are you sure you want to detach this issue from Procore? Associated Procore RFI will remain intact. This issue will behave as ordinary issue and lose RFI link from that point.";
      /// <summary>
      /// These private constants are long texts meant as keys. Being private, only code in this
      /// partial class, across all its parts, can pass them on. Single-issue and multiple-issue
      /// warnings use separate texts.
      /// </summary>
      private const string DetachFromProcoreWarningKeyMultiple = "Are you sure you want to detach selected issues from Procore? Associated Procore RFIs will remain intact. Evvirel issues will behave as ordinary issues and lose RFI link from that point.";
      private const string ProcoreDescriptionKey = "Procore integration consists of two modules. First one allows attaching Evvirel issues to Procore RFIs and seeing the RFI status in Evvirel. Second module allows browsing Procore project documents inside Evvirel, attaching them to issues, viewing selected documents while offline and creating sheets based on PDF/DWFx documents.";

      //Forge
      private const string ForgeDescriptionKey = "BIM 360 integration allows browsing BIM 360 project files inside Evvirel, attaching them to issues, viewing selected files while offline and creating sheets based on PDF/DWFx files.";
	  
	  //Sharepoint
	  private const string SharepointDescriptionKey = "Sharepoint integration allows browsing files of a Sharepoint site inside Evvirel, attaching them to issues, viewing selected files while offline and creating sheets based on PDF/DWFx files.";

      // Others

      public const string NoneLocaleKey = "None";
		/// <summary>
		/// A plain word used as a key, even though the name refers to an abbreviation.
		/// </summary>
		public const string OtherCategoryStampAbbrKey = "Other";

		//Stamp List

		public const string AnyStampKey = "<Any stamp>";


		// Filter by versions
		public const string ByVersionsFilterTitle = "By Versions";

      /// <summary>
      /// Both count labels are strings, so zero is the text "0", and together the two texts cover
      /// zero and one or more.
      /// </summary>
      public const string ZeroIssuesCount = "0";
      public const string OneAndMoreIssuesCount = "1 and more";

      // Filter UI 
      
      public const string PrimaryLocaleKey = "Primary";
      /// <summary>
      /// Primary and secondary locale keys, taken by callers as raw text.
      /// </summary>
      public const string SecondaryLocaleKey = "Secondary";

		// Issues statuses 
		public const string StatusOpenLocaleKey = "StatusOpen";
      /// <summary>
      /// StatusOpenLocaleKey holds an identifier without spaces, while the Closed, In Progress and
      /// Solved keys are plain English. The four keys follow no single rule, so each must be
      /// matched exactly.
      /// </summary>
      public const string StatusClosedLocaleKey = "Closed";
      public const string StatusInProgressLocaleKey = "In Progress";
      public const string StatusSolvedLocaleKey = "Solved";

      // Display units 
      public const string FeetLocaleKey = "Feet";
      /// <summary>
      /// Unit name keys, exposed raw as constants.
      /// </summary>
      public const string FeetAndInchesLocaleKey = "Feet and inches";
      public const string MetersLocaleKey = "Meters";
      public const string MillimetersLocaleKey = "Millimeters";
      public const string InchesLocaleKey = "Inches";

		//Find objects
		public const string SelectCategoryKey = "Select category";
		public const string SelectPropertyKey = "Select property";

		/// <summary>
		/// OperationKey is a plain word, while the operation keys after it share the
		/// FindObjects.Operation prefix.
		/// </summary>
		public const string OperationKey = "Operation";
		public const string DefinedOpKey = "FindObjects.Operation.Defined";
		public const string UndefinedOpKey = "FindObjects.Operation.Undefined";
		public const string ContainsOpKey = "FindObjects.Operation.Contains";
		public const string WildcardOpKey = "FindObjects.Operation.Wildcard";

        //clash statuses

        public const string ReviewedClashKey = "Reviewed.Clash";
		/// <summary>
		/// Reviewed and Approved each have a normal and a Caps key, but NotReviewed has only its
		/// Caps key among these constants.
		/// </summary>
		public const string ReviewedCapsClashKey = "Reviewed.Clash.Caps";

		public const string ApprovedClashKey = "Approved.Clash";
		public const string ApprovedCapsClashKey = "Approved.Clash.Caps";
		public const string NotReviewedCapsClashKey = "NotReviewed.Clash.Caps";
	}
}
