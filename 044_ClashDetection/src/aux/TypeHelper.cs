/*
 * Static helpers for reading process command-line arguments from PlatformHelper, choosing the
 * spell-checker language code from the current settings, and extending ScreensEnum with a
 * progress-state test and a localized window title. The argument helpers only read
 * PlatformHelper.CommandLineArguments and tolerate it being null. The two lookups differ in
 * matching: HasCommandLineArg accepts any argument that contains the text, while the screenshot
 * check needs an exact "-bigscreen" token. ConvertToWindowName maps each listed screen to its own
 * localization key and gives an empty string for every other screen.
 */
using System.Linq;
using application.logic;
using UnityEngine;

namespace aux
{
    public static class TypeHelper
    {
        /// <summary>
		/// Returns if the command line contains the specified 
		/// string
		/// </summary>
		public static bool HasCommandLineArg(string str)
        {
            // Matching is by substring, so asking for "-log" also succeeds on an argument such as
            // "-logfile=x"; the loop keeps scanning after a hit but the result stays true.
            bool ret = false;

            // Without arguments the method returns false instead of throwing.
            if (PlatformHelper.CommandLineArguments != null)
                foreach (var s in PlatformHelper.CommandLineArguments)
                    if (s.Contains(str))
                        ret = true;

            return ret;
        }

        /// <summary>
        /// Returns true when an exact "-bigscreen" argument is present, and reads the two following
        /// arguments as the width and height.
        /// </summary>
        public static bool HasCommandLineArgForBigScreenshot(ref int X, ref int Y)
        {
            bool ret = false;
            // The defaults overwrite whatever the caller passed in before the scan starts, so X
            // and Y come back as 6000 and 4000 unless parsing succeeds. For example, with the
            // arguments -bigscreen 1920 the method returns true but keeps 6000 by 4000.
            X = 6000;
            Y = 4000;
            string bigscreenCommand = "-bigscreen";
            if (PlatformHelper.CommandLineArguments != null)
                for (int i = 0; i < PlatformHelper.CommandLineArguments.Length; i++)
                {
                    // Exact comparison, so "-bigscreen=1" does not count here. The loop does not
                    // stop at a match, so when the flag appears more than once, the last
                    // occurrence whose values parse wins.
                    if (PlatformHelper.CommandLineArguments[i].Equals(bigscreenCommand))
                    {
                        ret = true;
                        try
                        {
                            // Both values must exist: for -bigscreen 1920 1080 at i = 0 with
                            // length 3, the check 0 + 2 < 3 holds, giving X = 1920 and Y = 1080.
                            if (i + 2 < PlatformHelper.CommandLineArguments.Length)
                            {
                                // If X parses but Y does not, X keeps the new value and Y keeps
                                // its previous value; the method still returns true.
                                X = int.Parse(PlatformHelper.CommandLineArguments[i + 1]);
                                Y = int.Parse(PlatformHelper.CommandLineArguments[i + 2]);
                            }
                            
                        }catch 
                        {
                            // A bad number only logs a warning; the flag still counts as present.
                            Debug.LogWarning("Wrong digit format for screenshot resolution");
                        }
                    }
                }

            return ret;
        }

        /// <summary>
        /// When the stored spell-checker language equals the SpellCheckerDisabled language id, the
        /// code comes from the current keyboard layout; any other stored language is mapped
        /// straight to its spell-checker string.
        /// </summary>
        public static string SpellCheckerLanguageCode => SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value == Evvirel.Languages.SpellCheckerDisabled.LanguageId ?
            TypeHelperShared.layout2supported_language(PlatformHelper.KeyboardLayout) :
            TypeHelperShared.language2stringSpellChecker(SettingsService.Instance.CurrentSettings.SpellCheckerLanguage.Value);
        
        /// <summary>
        /// Treats both the general and the task progress screens as progress states.
        /// </summary>
        public static bool IsProgressState(this ScreensEnum state)
        {
            return state == ScreensEnum.PROGRESS_SCREEN || state == ScreensEnum.TASK_PROGRESS_SCREEN;
        }
        
        /// <summary>
        /// Returns the localized title for the given screen; screens that are not listed give an
        /// empty string, so callers can test for that.
        /// </summary>
        public static string ConvertToWindowName(this ScreensEnum screenState)
        {
            switch (screenState)
            {
                case ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN");
                case ScreensEnum.TASK_PROGRESS_SCREEN:
                // Both progress screens share one title key.
                case ScreensEnum.PROGRESS_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.PROGRESS_SCREEN");
                case ScreensEnum.MODAL_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.MODAL_SCREEN");
                // The enum member is spelled MEASSAGE_BOX, but the key it uses ends in
                // MESSAGE_BOX.
                case ScreensEnum.MEASSAGE_BOX:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.MESSAGE_BOX");
                case ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SELECT_NAVIGATION_MODE_SCREEN");
                case ScreensEnum.CREATE_MARKER_CAD:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.CREATE_MARKER_CAD");
                case ScreensEnum.SECTION_CUT:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SECTION_CUT");
                case ScreensEnum.SHEETS_GALLERY_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SHEETS_GALLERY_SCREEN");
                case ScreensEnum.SHEETS_IMPORT_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SHEETS_IMPORT_SCREEN");
                case ScreensEnum.OBSERVER_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.OBSERVER_SCREEN");
                case ScreensEnum.STAMPS_3D_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.STAMPS_3D_SCREEN");
                case ScreensEnum.CONNECT_BOX_FOLDER_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.CONNECT_BOX_FOLDER_SCREEN");
                case ScreensEnum.FORGE_INTEGRATION_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.FORGE_INTEGRATION_SCREEN");
                case ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SELECT_LINKS_BEFORE_LOAD_3D");
                case ScreensEnum.SELECT_LINKS_FOR_RELOAD_3D:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SELECT_LINKS_FOR_RELOAD_3D");
                case ScreensEnum.CLASH_TEST_REVISION_SINGLE:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.CLASH_TEST_REVISION_SINGLE");
                case ScreensEnum.CLASH_TEST_REVISION_MULTI:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.CLASH_TEST_REVISION_MULTI");
                case ScreensEnum.CLASH_TEST_ARCHIVED:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.CLASH_TEST_ARCHIVED");
                case ScreensEnum.POSITION_3D_POINT:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.POSITION_3D_POINT");
                case ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.ENTER_SHAREPOINT_URL_LOGIN");
                case ScreensEnum.CONNECT_SHAREPOINT_LIBRARIES_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.CONNECT_SHAREPOINT_LIBRARIES_SCREEN");
                case ScreensEnum.ENTER_SHAREPOINT_URL_CONNECT:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.ENTER_SHAREPOINT_URL_CONNECT");
                case ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SELECT_ASITE_REGION_SCREEN_LOGIN");
                case ScreensEnum.ASITE_INTEGRATION_SCREEN:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.ASITE_INTEGRATION_SCREEN");
                case ScreensEnum.SELECT_ASITE_REGION_SCREEN_CONNECT:
                    return StringExtensions.LocalizeString("ViewerState.NotWhiteListReason.ActiveWindow.Title.SELECT_ASITE_REGION_SCREEN_CONNECT");
                default:
                    return string.Empty;
            }
        }
    }
}
