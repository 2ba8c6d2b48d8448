/*
 * Identifies the application's screens and modal surfaces by explicit integer values, from NONE at
 * 0 up to 69, and is taken as the target of screen state changes.
 */
namespace application.logic
{
    /// <summary>
    /// Every value is written out, so reordering lines changes nothing, but code that compares or
    /// keeps these as numbers depends on them staying fixed; a new member needs an unused number,
    /// and 70 is the next free one.
    /// </summary>
    public enum ScreensEnum
    {
        /// <summary>
        /// NONE is 0, the default of an unset ScreensEnum field or of default(ScreensEnum), so an
        /// uninitialized state reads as no screen.
        /// </summary>
        NONE = 0,
        INITIALIZATiON = 1,
        AUTHENTIFICATION_DEVICE_LIMIT_SCREEN = 2,
        TASK_PROGRESS_SCREEN = 3,
        PROGRESS_SCREEN = 4,
        SCENE_SCREEN = 5,
        MODAL_SCREEN = 6,
        MODAL_BOX = 7,
        MEASSAGE_BOX = 8,
        PROJECTS_GALLERY_SCREEN = 9,
        PROJECT_REVISINS_SCREEN = 10,
        SELECT_NAVIGATION_MODE_SCREEN = 11,
        SCREENSHOTS_GALLERY_SCREEN = 12,
        SCREENSHOT_FULLVIEW_SCREEN = 13,
        TRACKS_GALLERY_SCREEN = 14,
        TRACK_FULLVIEW_SCREEN = 15,
        EMBEDDED_VIEWER = 16,
        SETTINGS_SCREEN = 17,
        NEW_PROJECT_SCREEN = 18,
        PROJECT_SHARE_SETTINGS_SCREEN = 19,
        PROJECT_IMPORT_SETTINGS_SCREEN = 20,
        PROJECT_EXPORT_SETTINGS_SCREEN = 21,
        PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN = 22,
        /// <summary>
        /// The V5 variant has its own value, 23, separate from 22, so the two scenes and scheduler
        /// settings screens are distinct states.
        /// </summary>
        PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN_V5 = 23,
        PROJECT_PROPERTIES_SETTINGS_SCREEN = 24,
        PROJECT_VISUAL_SETTINGS_SCREEN = 25,
        PROJECT_OPTIMIZATION_SETTINGS_SCREEN = 26,
        CREATE_MARKER_CAD = 27,
        RULER_SCREEN = 28,
        TEST_FIT_SCREEN = 29,
        SECTION_CUT = 30,
        TUTORIAL_SCREEN = 31,
        REPORTING_SCREEN = 32,
        SHEETS_GALLERY_SCREEN = 33,
        SHEET_FULLVIEW_SCREEN = 34,
        SHEETS_IMPORT_SCREEN = 35,
        DOCUMENT_REVISIONS_SCREEN = 36,
        ABOUT_SCREEN = 37,
        MAP_SCREEN = 38,
        TRACK_RECORDER_SCREEN = 39,
        TRACK_VIEWER_SCREEN = 40,
        OBSERVER_SCREEN = 41,
        EDIT_ISSUES_TAGS_SCREEN = 42,
        MANAGE_STAMPS_SCREEN = 43,
        STAMPS_3D_SCREEN = 44,
        INTEGRATION_LIST_SCREEN = 45,
        CDE_GALLERY = 46,
        CONNECT_BOX_FOLDER_SCREEN = 47,
        PROCORE_INTEGRATION_SCREEN = 48,
        FORGE_INTEGRATION_SCREEN = 49,
        SELECT_LINKS_BEFORE_LOAD_3D = 50,
        SELECT_LINKS_FOR_RELOAD_3D = 51,
        MANAGE_CUSTOM_PROPERTIES = 52,
        CLASH_TEST_REVISION_SINGLE = 53,
        CLASH_TEST_REVISION_MULTI = 54,
        CLASH_TEST_ARCHIVED = 55,
        POSITION_3D_POINT = 56,
        PROFILE_SCREEN = 57,
        ENTER_SHAREPOINT_URL_LOGIN = 58,
        CONNECT_SHAREPOINT_LIBRARIES_SCREEN = 59,
        ENTER_SHAREPOINT_URL_CONNECT = 60,
        /// <summary>
        /// The SharePoint URL and Asite region screens each have a login and a connect member (58
        /// and 60, 61 and 63), so the same step in the two flows is a different state.
        /// </summary>
        SELECT_ASITE_REGION_SCREEN_LOGIN = 61,
        ASITE_INTEGRATION_SCREEN = 62,
        SELECT_ASITE_REGION_SCREEN_CONNECT = 63,
        // the export settings' and the project editor's sub-screens, each pair kept next to each other (range checks)
        PROJECT_EXPORT_SETTINGS_MATERIALS = 64,
        PROJECT_EXPORT_SETTINGS_MEMBERS = 65,
        BRANCH_VIEWER = 66,
        PROJECT_DESCRIPTION_WINDOW = 67,
        // the comment form and the selected-object actions (the camera input stays on there)
        COMMENTFORM_SCREEN = 68,
        SELECTEDACTION_SCREEN = 69,
    }
}
