namespace PellaTia {
    public partial class Resources {
        
        /// <summary>
        ///   Looks up a localized string similar to Write submeshes as grouping objects in the output RVM file..
        /// </summary>
        public static string RVMWriteSubmeshesAsNodes_Tooltip {
            get {
                return ResourceManager.GetString("RVMWriteSubmeshesAsNodes_Tooltip", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Keep all decimal properties with legacy values via converting of units to property value.
        /// </summary>
        public static string RvtDoublePropsCompatibilityFormat {
            get {
                return ResourceManager.GetString("RvtDoublePropsCompatibilityFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to <p><strong>Keep all decimal properties with legacy values.</strong></p>
        ///    <p>By default, export is using non-legacy values in properties. In that case, like <strong>Length</strong> property value being written in feets instead of default millimeters.</p>
        ///    <p>This option changes default set of <strong>Length</strong> property to show value in millimeters which originally has the property.</p>.
        /// </summary>
        public static string RvtDoublePropsCompatibilityFormat_Tooltip {
            get {
                return ResourceManager.GetString("RvtDoublePropsCompatibilityFormat_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No nested link instancing.
        /// </summary>
        public static string RvtNoNestedLinkInstancing {
            get {
                return ResourceManager.GetString("RvtNoNestedLinkInstancing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No nested link instancing. It is recommended to use this option as we use instancing within links, when elements are duplicated. So when a viewer is loading a scene it converts all the elements into list on each instance of the link. This allow us to speed up the scene loading..
        /// </summary>
        public static string RvtNoNestedLinkInstancing_Tooltip {
            get {
                return ResourceManager.GetString("RvtNoNestedLinkInstancing_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Write submeshes as nodes.
        /// </summary>
        public static string RvtWriteSubmeshesAsNodes {
            get {
                return ResourceManager.GetString("RvtWriteSubmeshesAsNodes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Write submeshes into the RVM file as nodes for grouping objects instead of attaching them to the main node. Doesn&amp;apos;t affect geometry..
        /// </summary>
        public static string RvtWriteSubmeshesAsNodes_Tooltip {
            get {
                return ResourceManager.GetString("RvtWriteSubmeshesAsNodes_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to São Paulo.
        /// </summary>
        public static string sa_east_1 {
            get {
                return ResourceManager.GetString("sa_east_1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save.
        /// </summary>
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save and Export.
        /// </summary>
        public static string SaveAndExport {
            get {
                return ResourceManager.GetString("SaveAndExport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scene is too far from the origin point..
        /// </summary>
        public static string SceneIsTooFar {
            get {
                return ResourceManager.GetString("SceneIsTooFar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scheduled.
        /// </summary>
        public static string Scheduled {
            get {
                return ResourceManager.GetString("Scheduled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scheduled Export Cads.
        /// </summary>
        public static string ScheduledExportCads {
            get {
                return ResourceManager.GetString("ScheduledExportCads", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scheduled task has been cancelled at {0}.
        /// </summary>
        public static string ScheduledTaskHasBeenCancelled {
            get {
                return ResourceManager.GetString("ScheduledTaskHasBeenCancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Schedule.
        /// </summary>
        public static string Scheduler {
            get {
                return ResourceManager.GetString("Scheduler", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actions.
        /// </summary>
        public static string Scheduler_AdditionalActions_ActionTitle {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_ActionTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add action.
        /// </summary>
        public static string Scheduler_AdditionalActions_AddAnotherAction {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_AddAnotherAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter emails.
        /// </summary>
        public static string Scheduler_AdditionalActions_EnterEmails {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_EnterEmails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Specify action recipient&apos;s email.
        /// </summary>
        public static string Scheduler_AdditionalActions_EnterEmailsErrorMessage {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_EnterEmailsErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Specify action recipient&apos;s correct email.
        /// </summary>
        public static string Scheduler_AdditionalActions_EnterValidEmailsErrorMessage {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_EnterValidEmailsErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notify if task is skipped or cancelled.
        /// </summary>
        public static string Scheduler_AdditionalActions_NotifyOnTaskCanceledOrSkipped {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_NotifyOnTaskCanceledOrSkipped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notify when task is completed.
        /// </summary>
        public static string Scheduler_AdditionalActions_NotifyOnTaskCompleted {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_NotifyOnTaskCompleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notify when task is failed.
        /// </summary>
        public static string Scheduler_AdditionalActions_NotifyOnTaskFailed {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_NotifyOnTaskFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Perform command line actions.
        /// </summary>
        public static string Scheduler_AdditionalActions_PerformCommandLineActionsBeforeOrAfter {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_PerformCommandLineActionsBeforeOrAfter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If you want to run a command after the current task is completed, place “start /wait &quot;YOUR COMMAND&quot;” at the beginning of a command line for it to be executed after the task has been completed..
        /// </summary>
        public static string Scheduler_AdditionalActions_PerformCommandLineActionsInfo {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_PerformCommandLineActionsInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send notifications.
        /// </summary>
        public static string Scheduler_AdditionalActions_SendNotifications {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_SendNotifications", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync to Evvirel.
        /// </summary>
        public static string Scheduler_AdditionalActions_SyncToEvvirel {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_SyncToEvvirel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Actions.
        /// </summary>
        public static string Scheduler_AdditionalActions_Title {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to On what occasions to notify then.
        /// </summary>
        public static string Scheduler_AdditionalActions_WheToNotify {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalActions_WheToNotify", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notification types are not selected. No notifications will be sent..
        /// </summary>
        public static string Scheduler_AdditionalOptions_NoNotificationTypeSelectedErrorMessage {
            get {
                return ResourceManager.GetString("Scheduler_AdditionalOptions_NoNotificationTypeSelectedErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AM.
        /// </summary>
        public static string Scheduler_AM {
            get {
                return ResourceManager.GetString("Scheduler_AM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Friday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_Friday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_Friday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Monday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_Monday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_Monday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saturday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_Saturday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_Saturday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sunday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_Sunday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_Sunday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thursday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_Thursday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_Thursday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tuesday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_Tuesday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_Tuesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upcoming Friday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_UpcomingFriday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_UpcomingFriday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upcoming Monday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_UpcomingMonday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_UpcomingMonday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upcoming Saturday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_UpcomingSaturday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_UpcomingSaturday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upcoming Sunday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_UpcomingSunday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_UpcomingSunday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upcoming Thursday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_UpcomingThursday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_UpcomingThursday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upcoming Tuesday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_UpcomingTuesday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_UpcomingTuesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upcoming Wednesday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_UpcomingWednesday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_UpcomingWednesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wednesday, {0}.
        /// </summary>
        public static string Scheduler_BiWeekly_Wednesday {
            get {
                return ResourceManager.GetString("Scheduler_BiWeekly_Wednesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cache is disconnected..
        /// </summary>
        public static string Scheduler_CacheDisconnected {
            get {
                return ResourceManager.GetString("Scheduler_CacheDisconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cache is not ready..
        /// </summary>
        public static string Scheduler_CacheIsNotReady {
            get {
                return ResourceManager.GetString("Scheduler_CacheIsNotReady", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abort.
        /// </summary>
        public static string Scheduler_CancellationTaskDialog_CancelTaskButton {
            get {
                return ResourceManager.GetString("Scheduler_CancellationTaskDialog_CancelTaskButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Don&apos;t abort.
        /// </summary>
        public static string Scheduler_CancellationTaskDialog_KeepTaskButton {
            get {
                return ResourceManager.GetString("Scheduler_CancellationTaskDialog_KeepTaskButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Task will be aborted and will not be run by schedule. You can always run it manually..
        /// </summary>
        public static string Scheduler_CancellationTaskDialog_Message {
            get {
                return ResourceManager.GetString("Scheduler_CancellationTaskDialog_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abort task.
        /// </summary>
        public static string Scheduler_CancellationTaskDialog_Title {
            get {
                return ResourceManager.GetString("Scheduler_CancellationTaskDialog_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to find launched Bravavik Viewer for {0} project..
        /// </summary>
        public static string Scheduler_CannotFindLaunchedViewerWithProject {
            get {
                return ResourceManager.GetString("Scheduler_CannotFindLaunchedViewerWithProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to launch Bravavik Viewer: no project has been specified.
        /// </summary>
        public static string Scheduler_CannotLaunchViewerWithOutProject {
            get {
                return ResourceManager.GetString("Scheduler_CannotLaunchViewerWithOutProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to launch Bravavik Viewer for {0} project..
        /// </summary>
        public static string Scheduler_CannotLaunchViewerWithProject {
            get {
                return ResourceManager.GetString("Scheduler_CannotLaunchViewerWithProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to open selected project..
        /// </summary>
        public static string Scheduler_CannotOpenProject {
            get {
                return ResourceManager.GetString("Scheduler_CannotOpenProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to test clashes: there are no tests with the specified type of assignee in the selected project..
        /// </summary>
        public static string Scheduler_CannotRunClasDetectionWithoutProperSettings {
            get {
                return ResourceManager.GetString("Scheduler_CannotRunClasDetectionWithoutProperSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error matching model and Evvirel project, make sure there are no duplicate dictionary entries. Cause: {0}.
        /// </summary>
        public static string Scheduler_CheckRights_ErrorMatchModelAndEvvirelProject {
            get {
                return ResourceManager.GetString("Scheduler_CheckRights_ErrorMatchModelAndEvvirelProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No project has been selected for this task. Please, select project from the list or specify a name of existing Evvirel project.
        /// </summary>
        public static string Scheduler_ClashDetection_ProjectNotSelectedMessage {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetection_ProjectNotSelectedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to find Evvirel project..
        /// </summary>
        public static string Scheduler_ClashDetectionSettigns_CouldNotOpenProjectError {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettigns_CouldNotOpenProjectError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSetting_SelectClashTestsDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSetting_SelectClashTestsDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select labels.
        /// </summary>
        public static string Scheduler_ClashDetectionSetting_SelectLabelsDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSetting_SelectLabelsDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ActionError {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ActionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Run tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ActionRunTests {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ActionRunTests", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actions.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_Actions {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_Actions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync all tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ActionSyncAllTests {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ActionSyncAllTests", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync only reviewed tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ActionSyncReviewedTests {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ActionSyncReviewedTests", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync results with Issue Tracker.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ActionSyncWithIssueTracker {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ActionSyncWithIssueTracker", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select clash tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_AddClashTests {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_AddClashTests", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash tests can&apos;t be loaded from cache. Configure clash detections on the Evvirel&amp;apos;s side..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_AddClashTestsError {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_AddClashTestsError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select labels.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_AddLabels {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_AddLabels", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Labels can&apos;t be loaded from cache. Configure labels on the Evvirel&amp;apos;s side..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_AddLabelsError {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_AddLabelsError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ClashTests {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ClashTests", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash tests (overrides settings in the project).
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ClashTestsLabel {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ClashTestsLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash tests may be configured on Evvirel side.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ClashTestsNotFoundMessage {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ClashTestsNotFoundMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected clash tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ClasTestsBlock_SelectedClashTests {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ClasTestsBlock_SelectedClashTests", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selected labels.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ClasTestsBlock_SelectedLabels {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ClasTestsBlock_SelectedLabels", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Labels are used if no clash test specified.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_ClasTestsBlock_SelectedLabelsHelperText {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_ClasTestsBlock_SelectedLabelsHelperText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Labels.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_Labels {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_Labels", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Labels may be configured on Evvirel side.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_LabelsNotFoundMessage {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_LabelsNotFoundMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There are no clash tests that match your search..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_NoClashTestsMatchSearch {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_NoClashTestsMatchSearch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No clash tests selected..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_NoClashTestsSelected {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_NoClashTestsSelected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There are no labels that match your search..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_NoLabelsMatchSearch {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_NoLabelsMatchSearch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No labels selected..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_NoLabelsSelected {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_NoLabelsSelected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please select project in &apos;Evvirel Project&apos; block above to load clash tests..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_SelectProjectFirstError {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_SelectProjectFirstError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash detection settings.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_Title {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please wait while cache is preparing..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_UnableToLoadClashTestsMessage {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_UnableToLoadClashTestsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to load clash tests.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_UnableToLoadClashTestsTitle {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_UnableToLoadClashTestsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please wait while cache is preparing..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_UnableToLoadlabelsMessage {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_UnableToLoadlabelsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to load labels.
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_UnableToLoadlabelsTitle {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_UnableToLoadlabelsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Evvirel is processing your request, please wait..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_WaitingEvvirelToSelectClashTestsMessage {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_WaitingEvvirelToSelectClashTestsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Evvirel is processing your request, please wait..
        /// </summary>
        public static string Scheduler_ClashDetectionSettings_WaitingEvvirelToSelectLabelsMessage {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionSettings_WaitingEvvirelToSelectLabelsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash test assignees.
        /// </summary>
        public static string Scheduler_ClashDetectionTableSelection_AssigneeColumn {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionTableSelection_AssigneeColumn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Labels.
        /// </summary>
        public static string Scheduler_ClashDetectionTableSelection_LabelColumn {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionTableSelection_LabelColumn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash test name.
        /// </summary>
        public static string Scheduler_ClashDetectionTableSelection_NameColumn {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionTableSelection_NameColumn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash test priority.
        /// </summary>
        public static string Scheduler_ClashDetectionTableSelection_PriorityColumn {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionTableSelection_PriorityColumn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash test status.
        /// </summary>
        public static string Scheduler_ClashDetectionTableSelection_StampColumn {
            get {
                return ResourceManager.GetString("Scheduler_ClashDetectionTableSelection_StampColumn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to After task on failure.
        /// </summary>
        public static string Scheduler_CommandLineActions_AfterTaskOnFailure {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineActions_AfterTaskOnFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to After task on success.
        /// </summary>
        public static string Scheduler_CommandLineActions_AfterTaskOnSuccess {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineActions_AfterTaskOnSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Before task.
        /// </summary>
        public static string Scheduler_CommandLineActions_BeforeTask {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineActions_BeforeTask", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete action.
        /// </summary>
        public static string Scheduler_CommandLineActions_DeleteAction {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineActions_DeleteAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter command to be executed after task&apos;s run..
        /// </summary>
        public static string Scheduler_CommandLineActions_EnterCommandErrorMessage {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineActions_EnterCommandErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to When to perform action.
        /// </summary>
        public static string Scheduler_CommandLineActions_WhenPerformAction {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineActions_WhenPerformAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Paste the string below into the command line.
        /// </summary>
        public static string Scheduler_CommandLineSettings_CommandToRunViaCmd {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineSettings_CommandToRunViaCmd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy to clipboard.
        /// </summary>
        public static string Scheduler_CommandLineSettings_CopyButton {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineSettings_CopyButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copied to clipboard.
        /// </summary>
        public static string Scheduler_CommandLineSettings_CopySucceed {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineSettings_CopySucceed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Command line.
        /// </summary>
        public static string Scheduler_CommandLineSettings_Header {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineSettings_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automatic export tasks of Bravavik can be performed with Java. Specify a task name to be run via Java. Use copy button to get the line you need.
        ///See how to run schedule from command line; 
        ///See aliases for scheduled task.
        ///.
        /// </summary>
        public static string Scheduler_CommandLineSettings_Header_HelpText {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineSettings_Header_HelpText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To run a task using Java, in CMD type JAVA START C:\ProgramData\Autodesk\Revit\Addins\2022\Bravavik for Revit\5_13_12_987_468\Bravavik for Revit\Service\Loc5S5tarter.jar n 1427 where 1427 is the alias of the task.
        ///To refer to a task, use the task number
        ///To be able to refer to a task in Java, specify task alias by selecting the task, right- clicking, and clicking Edit.
        ///In the EDIT TASK window for the particular task, click Command line on the right-hand side within Post-Job actions.
        ///Set the name of the task (only numbers allowed).
        ///Click Save.
        ///.
        /// </summary>
        public static string Scheduler_CommandLineSettings_HeaderInfo {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineSettings_HeaderInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Task alias.
        /// </summary>
        public static string Scheduler_CommandLineSettings_TaskAlias {
            get {
                return ResourceManager.GetString("Scheduler_CommandLineSettings_TaskAlias", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to create task.
        /// </summary>
        public static string Scheduler_CreateTaskFromPlugin_ErrorDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_CreateTaskFromPlugin_ErrorDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete selected tasks.
        /// </summary>
        public static string Scheduler_DeleteSelectedTasksButton_Tooltip {
            get {
                return ResourceManager.GetString("Scheduler_DeleteSelectedTasksButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot delete tasks.
        /// </summary>
        public static string Scheduler_DeleteTask_CannotDeleteTasksDialog_Title {
            get {
                return ResourceManager.GetString("Scheduler_DeleteTask_CannotDeleteTasksDialog_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete selected task.
        /// </summary>
        public static string Scheduler_DeleteTaskButton_Tooltip {
            get {
                return ResourceManager.GetString("Scheduler_DeleteTaskButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to delete task.
        /// </summary>
        public static string Scheduler_DeleteTaskFromPlugin_ErrorDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_DeleteTaskFromPlugin_ErrorDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate.
        /// </summary>
        public static string Scheduler_Duplicate {
            get {
                return ResourceManager.GetString("Scheduler_Duplicate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This type of tasks is not supported in current version..
        /// </summary>
        public static string Scheduler_DuplicateError_UnsupportedTaskFormatMessage {
            get {
                return ResourceManager.GetString("Scheduler_DuplicateError_UnsupportedTaskFormatMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate.
        /// </summary>
        public static string Scheduler_DuplicateError_UnsupportedTaskFormatTitle {
            get {
                return ResourceManager.GetString("Scheduler_DuplicateError_UnsupportedTaskFormatTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate ({0}).
        /// </summary>
        public static string Scheduler_DuplicateN {
            get {
                return ResourceManager.GetString("Scheduler_DuplicateN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate selected tasks.
        /// </summary>
        public static string Scheduler_DuplicateSelectedTasksButton_Tooltip {
            get {
                return ResourceManager.GetString("Scheduler_DuplicateSelectedTasksButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate selected task.
        /// </summary>
        public static string Scheduler_DuplicateTaskButton_Tooltip {
            get {
                return ResourceManager.GetString("Scheduler_DuplicateTaskButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to create duplicate task.
        /// </summary>
        public static string Scheduler_DuplicateTaskFromPlugin_ErrorDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_DuplicateTaskFromPlugin_ErrorDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit selected task.
        /// </summary>
        public static string Scheduler_EditTaskButton_Tooltip {
            get {
                return ResourceManager.GetString("Scheduler_EditTaskButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Task is already queued to run..
        /// </summary>
        public static string Scheduler_Error_TaskIsAlreadyQueued {
            get {
                return ResourceManager.GetString("Scheduler_Error_TaskIsAlreadyQueued", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Task is already running..
        /// </summary>
        public static string Scheduler_Error_TaskIsAlreadyRunning {
            get {
                return ResourceManager.GetString("Scheduler_Error_TaskIsAlreadyRunning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View logs.
        /// </summary>
        public static string Scheduler_ErrorControl_ViewLogs {
            get {
                return ResourceManager.GetString("Scheduler_ErrorControl_ViewLogs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Schedule cannot be open..
        /// </summary>
        public static string Scheduler_ErrorOnAppStartUp {
            get {
                return ResourceManager.GetString("Scheduler_ErrorOnAppStartUp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Task has errors.
        /// </summary>
        public static string Scheduler_ExportErrorControl_TaskHasErrors {
            get {
                return ResourceManager.GetString("Scheduler_ExportErrorControl_TaskHasErrors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tasks has errors.
        /// </summary>
        public static string Scheduler_ExportErrorControl_TasksHasErrors {
            get {
                return ResourceManager.GetString("Scheduler_ExportErrorControl_TasksHasErrors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Model will not be linked to Evvirel project. Continue?.
        /// </summary>
        public static string Scheduler_ExportModel_EmptyProjectUnlink_ApproveMessage {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_EmptyProjectUnlink_ApproveMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The model you have selected has been exported to DWG with different settings / plugin.
        ///To be able to proceed, please select this model in Revit and choose &lt;Upload Model&gt; to Evvirel again..
        /// </summary>
        public static string Scheduler_ExportModel_ImportModelIsNotFoundWarning {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_ImportModelIsNotFoundWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The model you have selected has been exported to DWG with different settings / plugin.
        ///To be able to proceed, please select this model in AutoCAD and choose &lt;Upload Model to Evvirel), and ensure that you have Bravavik loaded in that AutoCAD session..
        /// </summary>
        public static string Scheduler_ExportModel_ImportModelIsNotFoundWarning_AutoCAD {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_ImportModelIsNotFoundWarning_AutoCAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The model you have selected is not linked to Revit.
        ///To be able to proceed, please select the model in AutoCAD and choose &lt;Upload Model to Evvirel), and ensure that you have Bravavik loaded in that AutoCAD session..
        /// </summary>
        public static string Scheduler_ExportModel_ImportModelIsUnlinkedWarning_AutoCAD_Message {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_ImportModelIsUnlinkedWarning_AutoCAD_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The model you have selected is not linked with the exported Revit model.
        ///To be able to proceed, open the DWG that you are trying to export and choose a model / view in a &lt;Link&gt; window, in addition you may need to change settings in &lt;Export Model&gt; so the&lt;Link&gt; window is presented. Export model from AutoCad and then choose a correct &lt;Axis Position&gt;..
        /// </summary>
        public static string Scheduler_ExportModel_ImportModelIsUnlinkedWarning_Message {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_ImportModelIsUnlinkedWarning_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Model.
        /// </summary>
        public static string Scheduler_ExportModel_SourceModel {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_SourceModel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unlink.
        /// </summary>
        public static string Scheduler_ExportModel_Unlink {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_Unlink", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Model will be unlinked from the project. Continue?.
        /// </summary>
        public static string Scheduler_ExportModel_Unlink_ApproveMessage {
            get {
                return ResourceManager.GetString("Scheduler_ExportModel_Unlink_ApproveMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export selected tasks.
        /// </summary>
        public static string Scheduler_ExportSelectedTasksButton_Tooltip {
            get {
                return ResourceManager.GetString("Scheduler_ExportSelectedTasksButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Define whether to create new model of the same name if does not exist or not.
        ///Leave empty to stay with currently selected model in the project..
        /// </summary>
        public static string Scheduler_ExportSettings_CloudModelTooltip {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_CloudModelTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do not publish and set FAILURE.
        /// </summary>
        public static string Scheduler_ExportSettings_RevitLinksSettings_DoNotPublishAndSetFailure {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_RevitLinksSettings_DoNotPublishAndSetFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Broken Revit Links.
        /// </summary>
        public static string Scheduler_ExportSettings_RevitLinksSettings_Label {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_RevitLinksSettings_Label", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Broken Revit Links mean some links to Revit files cannot be found by Bravavik..
        /// </summary>
        public static string Scheduler_ExportSettings_RevitLinksSettings_ModalText {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_RevitLinksSettings_ModalText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Skip broken links.
        /// </summary>
        public static string Scheduler_ExportSettings_RevitLinksSettings_SkipBrokenLinks {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_RevitLinksSettings_SkipBrokenLinks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Skip broken links and set PARTIAL FAILURE.
        /// </summary>
        public static string Scheduler_ExportSettings_RevitLinksSettings_SkipBrokenLinksAndSetPartialFailure {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_RevitLinksSettings_SkipBrokenLinksAndSetPartialFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to export to Evvirel. CAD export is currently running..
        /// </summary>
        public static string Scheduler_ExportSettings_RunningCadErrorDialog_Message {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_RunningCadErrorDialog_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export to Evvirel.
        /// </summary>
        public static string Scheduler_ExportSettings_RunningCadErrorDialog_Title {
            get {
                return ResourceManager.GetString("Scheduler_ExportSettings_RunningCadErrorDialog_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export selected task.
        /// </summary>
        public static string Scheduler_ExportTaskButton_Tooltip {
            get {
                return ResourceManager.GetString("Scheduler_ExportTaskButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export cannot be performed, see task settings: Application says that some linked Revit files cannot be refreshed..
        /// </summary>
        public static string Scheduler_ExportTaskData_ErrorRefreshLinks {
            get {
                return ResourceManager.GetString("Scheduler_ExportTaskData_ErrorRefreshLinks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This export task is not supported by this version of Bravavik..
        /// </summary>
        public static string Scheduler_ExportTaskError_UnsupportedTaskFormatMessage {
            get {
                return ResourceManager.GetString("Scheduler_ExportTaskError_UnsupportedTaskFormatMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to edit task.
        /// </summary>
        public static string Scheduler_ExportTaskError_UnsupportedTaskFormatTitle {
            get {
                return ResourceManager.GetString("Scheduler_ExportTaskError_UnsupportedTaskFormatTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Service GUI failed to initialize e.StackTrace = {0}.
        /// </summary>
        public static string Scheduler_FailedToInitServiceGUI {
            get {
                return ResourceManager.GetString("Scheduler_FailedToInitServiceGUI", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deleted: {0}.
        /// </summary>
        public static string Scheduler_FilesErrors_DeletedCount {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_DeletedCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete files (deletes only missing files in new path).
        /// </summary>
        public static string Scheduler_FilesErrors_DeleteFilesButtonTooltip {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_DeleteFilesButtonTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Files not found.
        /// </summary>
        public static string Scheduler_FilesErrors_FilesNotFoundDialogName {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_FilesNotFoundDialogName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Files not found in new path.
        /// </summary>
        public static string Scheduler_FilesErrors_FilesNotFoundInNewPath {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_FilesNotFoundInNewPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Found: {0}.
        /// </summary>
        public static string Scheduler_FilesErrors_FoundCount {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_FoundCount", resourceCulture);
            }
        }
    }
}
