/*
 * Exposes localized text as static read-only string properties on the partial Resources class, for
 * keys that sort from T through Z. Every getter passes a literal equal to its own property name,
 * together with the class's shared resourceCulture field, to the shared ResourceManager. Nothing
 * is cached in these properties, so each read performs a fresh lookup and reflects the culture
 * resourceCulture holds at that moment. The getters are independent of one another and can be read
 * in any order. They rely only on ResourceManager being usable when first touched.
 */
namespace PellaTia {
    public partial class Resources {
        
        /// <summary>
        /// The literal is the lookup key and is matched case-sensitively unless the manager's
        /// IgnoreCase is set. GetString returns null when no resource of that name exists in the
        /// culture or its fallbacks, so callers that format or concatenate the result should allow
        /// for null.
        /// </summary>
        public static string Test_Notification_DoubleQuotes {
            get {
                // When resourceCulture is null, GetString uses the current thread's UI culture.
                // Otherwise it searches that culture, then its parent cultures, then the neutral
                // resources, and returns null only after all of them miss.
                return ResourceManager.GetString("Test_Notification_DoubleQuotes", resourceCulture);
            }
        }
        
        /// <summary>
        /// The getter does no trimming, escaping or splitting, so the caller receives exactly the
        /// text stored for the resolved culture, whatever characters or line structure it contains.
        /// </summary>
        public static string Test_Notification_Multiline {
            get {
                return ResourceManager.GetString("Test_Notification_Multiline", resourceCulture);
            }
        }
        
        public static string Test_Notification_Simple {
            get {
                return ResourceManager.GetString("Test_Notification_Simple", resourceCulture);
            }
        }
        
        /// <summary>
        /// GetString throws InvalidOperationException if the named resource exists but is not a
        /// string. Any such throw surfaces from this getter at the point of reading.
        /// </summary>
        public static string Test_Notification_SpecialCharacters {
            get {
                return ResourceManager.GetString("Test_Notification_SpecialCharacters", resourceCulture);
            }
        }

        /// <summary>
        /// The literal and the property name are kept in step by hand. Renaming the property alone
        /// keeps the old key, while changing only the literal makes the lookup miss and return
        /// null.
        /// </summary>
        public static string Textures {
            get {
                return ResourceManager.GetString("Textures", resourceCulture);
            }
        }
        
        public static string ThisModelsCoordinates {
            get {
                return ResourceManager.GetString("ThisModelsCoordinates", resourceCulture);
            }
        }
        
        /// <summary>
        /// Every read repeats the lookup, so code reading this in a loop pays the manager's
        /// per-call cost each time; cache the value in a local if needed.
        /// </summary>
        public static string TotalExportTime {
            get {
                return ResourceManager.GetString("TotalExportTime", resourceCulture);
            }
        }
        
        public static string TwoFactorAuthentication {
            get {
                return ResourceManager.GetString("TwoFactorAuthentication", resourceCulture);
            }
        }
        
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key and UnableToExportView2 below are looked up separately. Nothing here joins
        /// them, so a caller that needs both must read both properties.
        /// </summary>
        public static string UnableToExportView1 {
            get {
                return ResourceManager.GetString("UnableToExportView1", resourceCulture);
            }
        }
        
        public static string UnableToExportView2 {
            get {
                return ResourceManager.GetString("UnableToExportView2", resourceCulture);
            }
        }
        
        /// <summary>
        /// This property and the _Message variant that follows are independent lookups. Either can
        /// resolve while the other returns null if only one key exists for a culture.
        /// </summary>
        public static string UnableToOpenEvvirelScheduler {
            get {
                return ResourceManager.GetString("UnableToOpenEvvirelScheduler", resourceCulture);
            }
        }
        
        public static string UnableToOpenEvvirelScheduler_Message {
            get {
                return ResourceManager.GetString("UnableToOpenEvvirelScheduler_Message", resourceCulture);
            }
        }
        
        public static string UnavailableShaderLocation {
            get {
                return ResourceManager.GetString("UnavailableShaderLocation", resourceCulture);
            }
        }
        
        /// <summary>
        /// Short, common words such as this one are still separate keys. Two properties never share
        /// an entry even when their text might be equal.
        /// </summary>
        public static string Undo {
            get {
                return ResourceManager.GetString("Undo", resourceCulture);
            }
        }
        
        public static string Units {
            get {
                return ResourceManager.GetString("Units", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static string UnlinkProjects {
            get {
                return ResourceManager.GetString("UnlinkProjects", resourceCulture);
            }
        }
        
        /// <summary>
        /// The casing of the key differs from UnSkipButton below. Each literal must match its
        /// resource exactly, so these two spellings are not interchangeable.
        /// </summary>
        public static string UnscheduleButton {
            get {
                return ResourceManager.GetString("UnscheduleButton", resourceCulture);
            }
        }
        
        public static string UnSkipButton {
            get {
                return ResourceManager.GetString("UnSkipButton", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string Update_screenshots {
            get {
                return ResourceManager.GetString("Update_screenshots", resourceCulture);
            }
        }
        
        public static string UpToDate {
            get {
                return ResourceManager.GetString("UpToDate", resourceCulture);
            }
        }
        
        /// <summary>
        /// The key keeps its underscores exactly as written. The getter applies no name
        /// transformation, so a resource stored under a differently spelled key would not be found.
        /// </summary>
        public static string us_east_1 {
            get {
                return ResourceManager.GetString("us_east_1", resourceCulture);
            }
        }
        
        public static string UseDwf {
            get {
                return ResourceManager.GetString("UseDwf", resourceCulture);
            }
        }
        
        public static string UseProxyServer {
            get {
                return ResourceManager.GetString("UseProxyServer", resourceCulture);
            }
        }
        
        /// <summary>
        /// Adding a new string means adding a property like this one and a matching named entry in
        /// the neutral resources. Without that entry, cultures lacking the key fall through to
        /// null.
        /// </summary>
        public static string UsernameOpt {
            get {
                return ResourceManager.GetString("UsernameOpt", resourceCulture);
            }
        }
        
        public static string UserProperties {
            get {
                return ResourceManager.GetString("UserProperties", resourceCulture);
            }
        }
        
        public static string UseSystemSettings {
            get {
                return ResourceManager.GetString("UseSystemSettings", resourceCulture);
            }
        }
        
        public static string UseThisModelsCoordinates {
            get {
                return ResourceManager.GetString("UseThisModelsCoordinates", resourceCulture);
            }
        }
        
        /// <summary>
        /// The property name is used verbatim as the key. It does not collide with type names
        /// elsewhere, because the value is only ever read as Resources.Version.
        /// </summary>
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        public static string Viewpoints {
            get {
                return ResourceManager.GetString("Viewpoints", resourceCulture);
            }
        }
        
        public static string ViewpointSelection {
            get {
                return ResourceManager.GetString("ViewpointSelection", resourceCulture);
            }
        }
        
        public static string WaitingForThumbnails {
            get {
                return ResourceManager.GetString("WaitingForThumbnails", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Warning group below, like the rest of the file, is plain lookups. Each returns text
        /// for its own key and shares no state beyond ResourceManager and resourceCulture.
        /// </summary>
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        public static string Warning_FailedToConnectToCloud {
            get {
                return ResourceManager.GetString("Warning_FailedToConnectToCloud", resourceCulture);
            }
        }
        
        public static string Warning_FailedToOpenCloudProj {
            get {
                return ResourceManager.GetString("Warning_FailedToOpenCloudProj", resourceCulture);
            }
        }
        
        public static string Warning_FailedToOpenLocalProj {
            get {
                return ResourceManager.GetString("Warning_FailedToOpenLocalProj", resourceCulture);
            }
        }
        
        public static string Warning_FillIssueTitle {
            get {
                return ResourceManager.GetString("Warning_FillIssueTitle", resourceCulture);
            }
        }
        
        public static string Warning_LargeAttachment {
            get {
                return ResourceManager.GetString("Warning_LargeAttachment", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key and Warning_LargeAttachment above are separate entries. A caller picking
        /// between them must decide which to read; the getters do no selection.
        /// </summary>
        public static string Warning_LargeSnapshot {
            get {
                return ResourceManager.GetString("Warning_LargeSnapshot", resourceCulture);
            }
        }
        
        public static string Warning_MissingProject {
            get {
                return ResourceManager.GetString("Warning_MissingProject", resourceCulture);
            }
        }
        
        public static string Warning_NotPaid {
            get {
                return ResourceManager.GetString("Warning_NotPaid", resourceCulture);
            }
        }
        
        public static string Warning_OpenedInDiffApp {
            get {
                return ResourceManager.GetString("Warning_OpenedInDiffApp", resourceCulture);
            }
        }
        
        public static string Warning_OpenedInViewer {
            get {
                return ResourceManager.GetString("Warning_OpenedInViewer", resourceCulture);
            }
        }
        
        public static string Warning_PointCloudRecapMissing {
            get {
                return ResourceManager.GetString("Warning_PointCloudRecapMissing", resourceCulture);
            }
        }
        
        public static string Warning_ServerUnreachable {
            get {
                return ResourceManager.GetString("Warning_ServerUnreachable", resourceCulture);
            }
        }
        
        public static string Warning_UntitledProject {
            get {
                return ResourceManager.GetString("Warning_UntitledProject", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key and Warning_UntitledProject above are fetched independently. Reading one does
        /// not load or validate the other.
        /// </summary>
        public static string Warning_UntitledProject_Title {
            get {
                return ResourceManager.GetString("Warning_UntitledProject_Title", resourceCulture);
            }
        }
        
        public static string Warning_WantToRetry {
            get {
                return ResourceManager.GetString("Warning_WantToRetry", resourceCulture);
            }
        }
        
        public static string WarningFileNotFound {
            get {
                return ResourceManager.GetString("WarningFileNotFound", resourceCulture);
            }
        }
        
        public static string WarningWaitBrowserSSO {
            get {
                return ResourceManager.GetString("WarningWaitBrowserSSO", resourceCulture);
            }
        }
        
        /// <summary>
        /// The seven Weekday properties are declared in alphabetical order, not calendar order.
        /// Code needing a Monday-to-Sunday or Sunday-first sequence must build it explicitly rather
        /// than rely on declaration or reflection order.
        /// </summary>
        public static string Weekday_Fri {
            get {
                return ResourceManager.GetString("Weekday_Fri", resourceCulture);
            }
        }
        
        public static string Weekday_Mon {
            get {
                return ResourceManager.GetString("Weekday_Mon", resourceCulture);
            }
        }
        
        public static string Weekday_Sat {
            get {
                return ResourceManager.GetString("Weekday_Sat", resourceCulture);
            }
        }
        
        public static string Weekday_Sun {
            get {
                return ResourceManager.GetString("Weekday_Sun", resourceCulture);
            }
        }
        
        public static string Weekday_Thu {
            get {
                return ResourceManager.GetString("Weekday_Thu", resourceCulture);
            }
        }
        
        public static string Weekday_Tue {
            get {
                return ResourceManager.GetString("Weekday_Tue", resourceCulture);
            }
        }
        
        public static string Weekday_Wed {
            get {
                return ResourceManager.GetString("Weekday_Wed", resourceCulture);
            }
        }
        
        /// <summary>
        /// The four WI_ properties are separate keys with no shared logic. Each can be missing for
        /// a culture independently of the others.
        /// </summary>
        public static string WI_AllWorksets {
            get {
                return ResourceManager.GetString("WI_AllWorksets", resourceCulture);
            }
        }
        
        public static string WI_LoadExcept {
            get {
                return ResourceManager.GetString("WI_LoadExcept", resourceCulture);
            }
        }
        
        public static string WI_LoadSelected {
            get {
                return ResourceManager.GetString("WI_LoadSelected", resourceCulture);
            }
        }
        
        public static string WI_Previously {
            get {
                return ResourceManager.GetString("WI_Previously", resourceCulture);
            }
        }
        
        public static string WillBeDelivered {
            get {
                return ResourceManager.GetString("WillBeDelivered", resourceCulture);
            }
        }
        
        /// <summary>
        /// The four WindowButton properties are plain lookups. Nothing here ties a returned string
        /// to a window state; that mapping belongs to whoever reads them.
        /// </summary>
        public static string WindowButton_Close {
            get {
                return ResourceManager.GetString("WindowButton_Close", resourceCulture);
            }
        }
        
        public static string WindowButton_Maximize {
            get {
                return ResourceManager.GetString("WindowButton_Maximize", resourceCulture);
            }
        }
        
        public static string WindowButton_Minimize {
            get {
                return ResourceManager.GetString("WindowButton_Minimize", resourceCulture);
            }
        }
        
        public static string WindowButton_Restore {
            get {
                return ResourceManager.GetString("WindowButton_Restore", resourceCulture);
            }
        }
        
        /// <summary>
        /// The key keeps the underscores exactly as written. A mismatch of even one character makes
        /// GetString return null instead of throwing.
        /// </summary>
        public static string Won_t_be_synced_as_per {
            get {
                return ResourceManager.GetString("Won_t_be_synced_as_per", resourceCulture);
            }
        }
        
        public static string WorksetSelection {
            get {
                return ResourceManager.GetString("WorksetSelection", resourceCulture);
            }
        }
        
        public static string WorksetsToLoadText {
            get {
                return ResourceManager.GetString("WorksetsToLoadText", resourceCulture);
            }
        }
        
        /// <summary>
        /// Repeated reads may return different text if resourceCulture or the thread UI culture
        /// changes between them, because no result is kept.
        /// </summary>
        public static string WrongCodeTryAgain {
            get {
                return ResourceManager.GetString("WrongCodeTryAgain", resourceCulture);
            }
        }
        
        public static string Yards {
            get {
                return ResourceManager.GetString("Yards", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        /// <summary>
        /// Long keys like this one must match character for character, including case and
        /// underscores, or the lookup falls through every culture and yields null.
        /// </summary>
        public static string Your_Revit_model_has_unsaved_changes {
            get {
                return ResourceManager.GetString("Your_Revit_model_has_unsaved_changes", resourceCulture);
            }
        }
        
        /// <summary>
        /// The last property follows the same pattern, so any change to how lookups resolve belongs
        /// in ResourceManager or resourceCulture rather than in the getters.
        /// </summary>
        public static string Zoom_FitToScreen {
            get {
                return ResourceManager.GetString("Zoom_FitToScreen", resourceCulture);
            }
        }
    }
}
