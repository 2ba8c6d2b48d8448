namespace PellaTia {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resources {
        
        /// <summary>
        ///   Looks up a localized string similar to Issue created.
        /// </summary>
        public static string ClashGroup_IssueOpen {
            get {
                return ResourceManager.GetString("ClashGroup_IssueOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Issue closed.
        /// </summary>
        public static string ClashGroup_IssueSolved {
            get {
                return ResourceManager.GetString("ClashGroup_IssueSolved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New.
        /// </summary>
        public static string ClashGroup_New {
            get {
                return ResourceManager.GetString("ClashGroup_New", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash has been approved.
        /// </summary>
        public static string ClashGroup_NotReviewed {
            get {
                return ResourceManager.GetString("ClashGroup_NotReviewed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To be discussed or reserved.
        /// </summary>
        public static string ClashGroup_OnHold {
            get {
                return ResourceManager.GetString("ClashGroup_OnHold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash has been reviewed.
        /// </summary>
        public static string ClashGroup_Reviewed {
            get {
                return ResourceManager.GetString("ClashGroup_Reviewed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clash of clashes results.
        /// </summary>
        public static string ClashOfClashes {
            get {
                return ResourceManager.GetString("ClashOfClashes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only issues.
        /// </summary>
        public static string ClashOnlyIssues {
            get {
                return ResourceManager.GetString("ClashOnlyIssues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} - {1} clashes.
        /// </summary>
        public static string ClashTestNameAndResult {
            get {
                return ResourceManager.GetString("ClashTestNameAndResult", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear.
        /// </summary>
        public static string Clear {
            get {
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click Cancel to interrupt the session.
        /// </summary>
        public static string ClickCancelToInterrupt {
            get {
                return ResourceManager.GetString("ClickCancelToInterrupt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click No to discard your changes.
        /// </summary>
        public static string ClickNoToDiscardYours {
            get {
                return ResourceManager.GetString("ClickNoToDiscardYours", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click Yes to discard Cloud changes.
        /// </summary>
        public static string ClickYesToDiscardCloud {
            get {
                return ResourceManager.GetString("ClickYesToDiscardCloud", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to China (Beijing).
        /// </summary>
        public static string cn_north_1 {
            get {
                return ResourceManager.GetString("cn-north-1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to China (Shanghai).
        /// </summary>
        public static string cn_shanghai {
            get {
                return ResourceManager.GetString("cn-shanghai", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This code isn&apos;t right.
        /// </summary>
        public static string CodeIsntRight {
            get {
                return ResourceManager.GetString("CodeIsntRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide.
        /// </summary>
        public static string Collapse_Hide {
            get {
                return ResourceManager.GetString("Collapse_Hide", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to :.
        /// </summary>
        public static string Colon {
            get {
                return ResourceManager.GetString("Colon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ,.
        /// </summary>
        public static string Comma {
            get {
                return ResourceManager.GetString("Comma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to changed assignee from {0} to {1}.
        /// </summary>
        public static string Comment_AssigneeChanged {
            get {
                return ResourceManager.GetString("Comment_AssigneeChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to changed deadline from {0} to {1}.
        /// </summary>
        public static string Comment_DeadlineChanged {
            get {
                return ResourceManager.GetString("Comment_DeadlineChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to quit watching.
        /// </summary>
        public static string Comment_QuitWatching {
            get {
                return ResourceManager.GetString("Comment_QuitWatching", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to changed reporter from {0} to {1}.
        /// </summary>
        public static string Comment_ReporterChanged {
            get {
                return ResourceManager.GetString("Comment_ReporterChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to started watching.
        /// </summary>
        public static string Comment_StartedWatching {
            get {
                return ResourceManager.GetString("Comment_StartedWatching", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to changed status from &lt;span class=&quot;special-icons screen-icon-{0}&quot;&gt;&lt;/span&gt;{1} to &lt;span class=&quot;special-icons screen-icon-{2}&quot;&gt;&lt;/span&gt;{3}.
        /// </summary>
        public static string Comment_StatusChanged {
            get {
                return ResourceManager.GetString("Comment_StatusChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to added tags: {0}.
        /// </summary>
        public static string Comment_TagsAdded {
            get {
                return ResourceManager.GetString("Comment_TagsAdded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to removed tags: {0}.
        /// </summary>
        public static string Comment_TagsRemoved {
            get {
                return ResourceManager.GetString("Comment_TagsRemoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to changed title from &lt;span style=&quot;opacity: 0.5&quot;&gt;»{0}&lt;/span&gt;&lt;br&gt;to&lt;br&gt;“{1}”.
        /// </summary>
        public static string Comment_TitleChanged {
            get {
                return ResourceManager.GetString("Comment_TitleChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to changed visibility from {0} to {1}.
        /// </summary>
        public static string Comment_VisibilityChanged {
            get {
                return ResourceManager.GetString("Comment_VisibilityChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to added watchers: {0}.
        /// </summary>
        public static string Comment_WatchersAdded {
            get {
                return ResourceManager.GetString("Comment_WatchersAdded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to removed watchers: {0}.
        /// </summary>
        public static string Comment_WatchersRemoved {
            get {
                return ResourceManager.GetString("Comment_WatchersRemoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Committing scenes.
        /// </summary>
        public static string CommittingScenes {
            get {
                return ResourceManager.GetString("CommittingScenes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Configure worksets to load.
        /// </summary>
        public static string ConfigureWorksetsToLoad {
            get {
                return ResourceManager.GetString("ConfigureWorksetsToLoad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Confirm overwriting of read-only.
        /// </summary>
        public static string Confirmation {
            get {
                return ResourceManager.GetString("Confirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to exit?.
        /// </summary>
        public static string ConfirmExit {
            get {
                return ResourceManager.GetString("ConfirmExit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to change the password?.
        /// </summary>
        public static string ConfirmPasswordChanges {
            get {
                return ResourceManager.GetString("ConfirmPasswordChanges", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to save profile changes?.
        /// </summary>
        public static string ConfirmProfileChanges {
            get {
                return ResourceManager.GetString("ConfirmProfileChanges", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to overwrite this read-only project?.
        /// </summary>
        public static string ConfirmReadonlyOverwrite {
            get {
                return ResourceManager.GetString("ConfirmReadonlyOverwrite", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear history for all tasks.
        /// </summary>
        public static string ConsoleCommand_Scheduler_All {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_All", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup for new tasks.
        /// </summary>
        public static string ConsoleCommand_Scheduler_BackupNewTasks {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_BackupNewTasks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup for old tasks.
        /// </summary>
        public static string ConsoleCommand_Scheduler_BackupOldTasks {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_BackupOldTasks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot find the running scheduler service!.
        /// </summary>
        public static string ConsoleCommand_Scheduler_CannotFindRunningSchedulerService {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_CannotFindRunningSchedulerService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to migration from version 3 to version 5.
        /// </summary>
        public static string ConsoleCommand_Scheduler_Command_Migrate {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_Command_Migrate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear scheduler&apos;s task history.
        /// </summary>
        public static string ConsoleCommand_Scheduler_CommandClearHistoryDescription {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_CommandClearHistoryDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sorry, an error occurred while clearing the task history..
        /// </summary>
        public static string ConsoleCommand_Scheduler_CommandClearHistoryErrorMessage {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_CommandClearHistoryErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to n.
        /// </summary>
        public static string ConsoleCommand_Scheduler_DaysArgument {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_DaysArgument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Task.
        /// </summary>
        public static string ConsoleCommand_Scheduler_DeleteTask {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_DeleteTask", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to either specific task&apos;s alias or &apos;--all&apos; option must be present.
        /// </summary>
        public static string ConsoleCommand_Scheduler_EitherTaskAliasOrAllOptions {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_EitherTaskAliasOrAllOptions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to From.
        /// </summary>
        public static string ConsoleCommand_Scheduler_From {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_From", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RevitAddinSchedulerMigrationOldTask.
        /// </summary>
        public static string ConsoleCommand_Scheduler_Message_MigrationOldTask {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_Message_MigrationOldTask", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear history for all tasks..
        /// </summary>
        public static string ConsoleCommand_Scheduler_OptionAllForClearHistoryDescription {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_OptionAllForClearHistoryDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear task history older than &apos;n&apos; days. If not set, history will be removed entirely..
        /// </summary>
        public static string ConsoleCommand_Scheduler_OptionDaysArgumentForClearHistoryDescription {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_OptionDaysArgumentForClearHistoryDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore for old tasks.
        /// </summary>
        public static string ConsoleCommand_Scheduler_RestoreOldTasks {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_RestoreOldTasks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sorry, we are still initializing the cache worker..
        /// </summary>
        public static string ConsoleCommand_Scheduler_Run_ErrorCacheWorkerIsNotReady {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_Run_ErrorCacheWorkerIsNotReady", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sorry, the task was not found. You may first try to list all tasks with the {0} command and double-check..
        /// </summary>
        public static string ConsoleCommand_Scheduler_Run_ErrorTaskWasNotFound {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_Run_ErrorTaskWasNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To.
        /// </summary>
        public static string ConsoleCommand_Scheduler_To {
            get {
                return ResourceManager.GetString("ConsoleCommand_Scheduler_To", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to alias.
        /// </summary>
        public static string ConsoleCommand_SchedulerRun_Argument {
            get {
                return ResourceManager.GetString("ConsoleCommand_SchedulerRun_Argument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom Action (After).
        /// </summary>
        public static string ConsoleCommandCustomActionAfterFailedTitle {
            get {
                return ResourceManager.GetString("ConsoleCommandCustomActionAfterFailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom Action (Before).
        /// </summary>
        public static string ConsoleCommandCustomActionBeforeFailedTitle {
            get {
                return ResourceManager.GetString("ConsoleCommandCustomActionBeforeFailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export the current admin settings of the Evvirel Editor.
        /// </summary>
        public static string ConsoleCommandExportUserPropertiesDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandExportUserPropertiesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File to export current admin settings to..
        /// </summary>
        public static string ConsoleCommandExportUserPropertiesExportKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandExportUserPropertiesExportKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to save the admin settings file!.
        /// </summary>
        public static string ConsoleCommandExportUserPropertiesMessageFail {
            get {
                return ResourceManager.GetString("ConsoleCommandExportUserPropertiesMessageFail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to admin settings succesfully exported to file..
        /// </summary>
        public static string ConsoleCommandExportUserPropertiesMessageSuccess {
            get {
                return ResourceManager.GetString("ConsoleCommandExportUserPropertiesMessageSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Imports the Admin Console settings..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File containing hierarchical text data with editor settings (.conf format)..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesExportKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesExportKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restarting Evvirel.
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesImported {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesImported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settings file to import..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesImportKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesImportKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to import the admin settings!.
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesMessageFail {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesMessageFail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Admin settings were imported successfully..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesMessageSuccess {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesMessageSuccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Import file data already matches current settings..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesMissed {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesMissed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Import file not found..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesNotImported {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesNotImported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Whether to clear settings.xml or not before resetting requested setting from the specified file.
        ///If enabled, will remove all settings.xml before setting new values..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesReplaceWithImportedKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesReplaceWithImportedKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Root folder containing util project folders at first level of nesting..
        /// </summary>
        public static string ConsoleCommandImportUserPropertiesRootDirectoryKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandImportUserPropertiesRootDirectoryKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Commands related to project clashes.
        /// </summary>
        public static string ConsoleCommandIssuesDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandIssuesDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to save global issues file! Check --output value for any errors.
        ///.
        /// </summary>
        public static string ConsoleCommandIssuesMessageExportError {
            get {
                return ResourceManager.GetString("ConsoleCommandIssuesMessageExportError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Destination of a CSV file containing issues..
        /// </summary>
        public static string ConsoleCommandIssuesOutFileKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandIssuesOutFileKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Move a local project to the Cloud changing its ID.
        /// </summary>
        public static string ConsoleCommandLocalToCloudDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandLocalToCloudDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project copied. Options: {0}.
        /// </summary>
        public static string ConsoleCommandLocalToCloudMessageCopy {
            get {
                return ResourceManager.GetString("ConsoleCommandLocalToCloudMessageCopy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source project alias. Use `--watch &lt;EXE&gt;` to launch Evvirel for this project.
        ///May be a path to the project folder.
        ///May also be an absolute or a relative path to the project&apos;s .rvt file..
        /// </summary>
        public static string ConsoleCommandLocalToCloudProjectKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandLocalToCloudProjectKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Closing!.
        /// </summary>
        public static string ConsoleCommandProjectClosing {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectClosing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Found.
        /// </summary>
        public static string ConsoleCommandProjectFound {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t find revit file for the given project.
        ///Check the spelling and try again..
        /// </summary>
        public static string ConsoleCommandProjectNotFound {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Opened!.
        /// </summary>
        public static string ConsoleCommandProjectOpened {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectOpened", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Opening.
        /// </summary>
        public static string ConsoleCommandProjectOpening {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectOpening", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Returns the list of project and cloud ids.
        /// </summary>
        public static string ConsoleCommandProjectsDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The projects file was not found!.
        /// </summary>
        public static string ConsoleCommandProjectsMessageNotFound {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectsMessageNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use it to skip opening the Export dialog in Revit..
        /// </summary>
        public static string ConsoleCommandProjectsNoKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectsNoKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Revit folders.
        /// </summary>
        public static string ConsoleCommandProjectsTableHeadFolder {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectsTableHeadFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project titles.
        /// </summary>
        public static string ConsoleCommandProjectsTableHeadTitle {
            get {
                return ResourceManager.GetString("ConsoleCommandProjectsTableHeadTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fetch the list of local project revisions.
        /// </summary>
        public static string ConsoleCommandRevisionsDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Added.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageAdded {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageAdded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changed.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChanged {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Changes.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChanges {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChanges", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cad path (Added).
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesAddedCadPath {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesAddedCadPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Path (Added).
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesAddedPath {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesAddedPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cad path (Changed).
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesChangedCadPath {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesChangedCadPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Path (Changed).
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesChangedPath {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesChangedPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Editor settings.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesEditorSettings {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesEditorSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Home view point.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesHomeViewPoint {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesHomeViewPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project title.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesProjectTitle {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesProjectTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cad path (Removed).
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesRemovedCadPath {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesRemovedCadPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Path (Removed).
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesRemovedPath {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesRemovedPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scene background.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesSceneDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesSceneDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sky.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesSky {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesSky", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thumb.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesThumb {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesThumb", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Viewer scene background.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesViewerScene {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesViewerScene", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Watermark.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageChangesWatermark {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageChangesWatermark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to save output file! Check ‘--output’ value for any errors..
        /// </summary>
        public static string ConsoleCommandRevisionsMessageError {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageProjectLocal {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageProjectLocal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Revisions.
        /// </summary>
        public static string ConsoleCommandRevisionsMessageProjectRevisionsCount {
            get {
                return ResourceManager.GetString("ConsoleCommandRevisionsMessageProjectRevisionsCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contains scheduler service command-line utilities.
        ///.
        /// </summary>
        public static string ConsoleCommandRootDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandRootDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow to view scheduled tasks and clear scheduler history.
        /// </summary>
        public static string ConsoleCommandSchedulerDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandSchedulerDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Run scheduled task immediately.
        /// </summary>
        public static string ConsoleCommandSchedulerRunDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandSchedulerRunDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to See command&apos;s help options.
        /// </summary>
        public static string ConsoleCommandsCommonHelpKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandsCommonHelpKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The alias or id of the project..
        /// </summary>
        public static string ConsoleCommandsCommonProjectKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandsCommonProjectKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Id of the task.
        /// </summary>
        public static string ConsoleCommandsCommonTaskIdDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandsCommonTaskIdDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The access level does not allow this operation!.
        /// </summary>
        public static string ConsoleCommandsMessageAccessLevelError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageAccessLevelError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cloud is of the lower version that doesn&apos;t support commands!.
        /// </summary>
        public static string ConsoleCommandsMessageCloudLowerVersionError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageCloudLowerVersionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Id was found! Please check projects and fix this!.
        /// </summary>
        public static string ConsoleCommandsMessageDuplicateIdError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageDuplicateIdError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local file is of the lower version that doesn&apos;t support commands!.
        /// </summary>
        public static string ConsoleCommandsMessageLocalLowerVersionError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageLocalLowerVersionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Couldn&apos;t find local project with the given id in managed projects! Please check projects.ssv and fix this!.
        /// </summary>
        public static string ConsoleCommandsMessageLocalProjectNotFoundError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageLocalProjectNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Marker api error.
        /// </summary>
        public static string ConsoleCommandsMessageMarkerApiError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageMarkerApiError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Model not found!.
        /// </summary>
        public static string ConsoleCommandsMessageModelNotFoundError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageModelNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local file is open but we couldn&apos;t connect to its database!.
        /// </summary>
        public static string ConsoleCommandsMessageOpenDbConnectionError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageOpenDbConnectionError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Could not open the project!.
        /// </summary>
        public static string ConsoleCommandsMessageOpenProjectException {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageOpenProjectException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local file is open but project properties are invalid!.
        /// </summary>
        public static string ConsoleCommandsMessageOpenPropertiesError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageOpenPropertiesError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project is archived!.
        /// </summary>
        public static string ConsoleCommandsMessageProjectArchive {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageProjectArchive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local file is open and locked by another user!.
        /// </summary>
        public static string ConsoleCommandsMessageProjectLockedError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageProjectLockedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cloud project not found or you don&apos;t have enough rights!.
        /// </summary>
        public static string ConsoleCommandsMessageProjectNotFoundError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageProjectNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local file could not be opened (bad location, wrong format, etc.)! Please check and fix it..
        /// </summary>
        public static string ConsoleCommandsMessageProjectOfflineError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageProjectOfflineError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to open project!.
        /// </summary>
        public static string ConsoleCommandsMessageProjectOpenError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageProjectOpenError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project is suspended!.
        /// </summary>
        public static string ConsoleCommandsMessageProjectSuspend {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageProjectSuspend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sync error.
        /// </summary>
        public static string ConsoleCommandsMessageSyncError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageSyncError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fail of waiting updateUserCaps command!.
        /// </summary>
        public static string ConsoleCommandsMessageWaitUpdateUserCapsError {
            get {
                return ResourceManager.GetString("ConsoleCommandsMessageWaitUpdateUserCapsError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An error occurred while executing the operation!.
        /// </summary>
        public static string ConsoleCommandsRPCError {
            get {
                return ResourceManager.GetString("ConsoleCommandsRPCError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Try the following commands:.
        /// </summary>
        public static string ConsoleCommandsUsageCommonTitle {
            get {
                return ResourceManager.GetString("ConsoleCommandsUsageCommonTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to use --help flag to find commands and options available for each command..
        /// </summary>
        public static string ConsoleCommandUsageAboutHelpFlag {
            get {
                return ResourceManager.GetString("ConsoleCommandUsageAboutHelpFlag", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Usage invokes Revit.Addin utility tools.
        /// </summary>
        public static string ConsoleCommandUsageDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandUsageDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accessible sub-commands:.
        /// </summary>
        public static string ConsoleCommandUsageHelpAccessibleCommands {
            get {
                return ResourceManager.GetString("ConsoleCommandUsageHelpAccessibleCommands", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Help.
        /// </summary>
        public static string ConsoleCommandUsageHelpTitle {
            get {
                return ResourceManager.GetString("ConsoleCommandUsageHelpTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Root folder to search for customizations (Optional; standard location: under projects folder)..
        /// </summary>
        public static string ConsoleCommandUserPropertiesRootDirectoryKeyDescription {
            get {
                return ResourceManager.GetString("ConsoleCommandUserPropertiesRootDirectoryKeyDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Coordinates.
        /// </summary>
        public static string Coordinates {
            get {
                return ResourceManager.GetString("Coordinates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Corresponding Evvirel model.
        /// </summary>
        public static string CorrespondingEvvirelModel {
            get {
                return ResourceManager.GetString("CorrespondingEvvirelModel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create a new project.
        /// </summary>
        public static string CreateNewProject {
            get {
                return ResourceManager.GetString("CreateNewProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (Screen/clash status).
        /// </summary>
        public static string CreatePictureOfGroup {
            get {
                return ResourceManager.GetString("CreatePictureOfGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Creator.
        /// </summary>
        public static string Creator {
            get {
                return ResourceManager.GetString("Creator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to cu. f.
        /// </summary>
        public static string CubFeetShort {
            get {
                return ResourceManager.GetString("CubFeetShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to cu. m.
        /// </summary>
        public static string CubMetersShort {
            get {
                return ResourceManager.GetString("CubMetersShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create new project for curves from the original project.
        /// </summary>
        public static string CurveTriangulation {
            get {
                return ResourceManager.GetString("CurveTriangulation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use custom origin position.
        /// </summary>
        public static string CustomOriginPosition {
            get {
                return ResourceManager.GetString("CustomOriginPosition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Can&apos;t open the project.
        /// </summary>
        public static string Deeplink_CantOpenProject_Header {
            get {
                return ResourceManager.GetString("Deeplink_CantOpenProject_Header", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project with URL &quot;{0}&quot; wasn&apos;t found..
        /// </summary>
        public static string Deeplink_ProjectNotFound_Message {
            get {
                return ResourceManager.GetString("Deeplink_ProjectNotFound_Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stamp assignee.
        /// </summary>
        public static string Default_stamp_assignee {
            get {
                return ResourceManager.GetString("Default_stamp_assignee", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ° .
        /// </summary>
        public static string DegreesShort {
            get {
                return ResourceManager.GetString("DegreesShort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete.
        /// </summary>
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delivering.
        /// </summary>
        public static string Delivering {
            get {
                return ResourceManager.GetString("Delivering", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Publish to Evvirel.
        /// </summary>
        public static string DialogTitle_PublishToEvvirel {
            get {
                return ResourceManager.GetString("DialogTitle_PublishToEvvirel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Export directly.
        /// </summary>
        public static string Direct_Export {
            get {
                return ResourceManager.GetString("Direct_Export", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Distance.
        /// </summary>
        public static string Distance {
            get {
                return ResourceManager.GetString("Distance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit.
        /// </summary>
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The editor is out of memory, please restart Revit or log out and log back in to Windows OS!.
        /// </summary>
        public static string EditorOutOfMemory {
            get {
                return ResourceManager.GetString("EditorOutOfMemory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} h {1} min.
        /// </summary>
        public static string ElapsedTimeHoursMinutes {
            get {
                return ResourceManager.GetString("ElapsedTimeHoursMinutes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} min.
        /// </summary>
        public static string ElapsedTimeMinutesOnly {
            get {
                return ResourceManager.GetString("ElapsedTimeMinutesOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Revit element ID.
        /// </summary>
        public static string ElementId {
            get {
                return ResourceManager.GetString("ElementId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Worksharing info ID.
        /// </summary>
        public static string ElementWorksharingInfo {
            get {
                return ResourceManager.GetString("ElementWorksharingInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email.
        /// </summary>
        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong.
        /// </summary>
        public static string EncounteredUnexpectedError {
            get {
                return ResourceManager.GetString("EncounteredUnexpectedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter the code from the Google Authenticator password generator application.
        /// </summary>
        public static string EnterCodeFromGAuth {
            get {
                return ResourceManager.GetString("EnterCodeFromGAuth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have been banned.
        /// </summary>
        public static string Error_AuthenticationBanned {
            get {
                return ResourceManager.GetString("Error_AuthenticationBanned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You can&apos;t export if you are offline..
        /// </summary>
        public static string Error_CantExportOffline {
            get {
                return ResourceManager.GetString("Error_CantExportOffline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Incorrect login/password..
        /// </summary>
        public static string Error_IncorrectLogin {
            get {
                return ResourceManager.GetString("Error_IncorrectLogin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Internal error. Please refer to support..
        /// </summary>
        public static string Error_Internal {
            get {
                return ResourceManager.GetString("Error_Internal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to We cannot verify your license..
        /// </summary>
        public static string Error_InvalidLicense {
            get {
                return ResourceManager.GetString("Error_InvalidLicense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Linked project not found!.
        /// </summary>
        public static string Error_LinkedProjectNotFound {
            get {
                return ResourceManager.GetString("Error_LinkedProjectNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: Failed to access network path.
        /// </summary>
        public static string Error_NetworkPathUnavailable1 {
            get {
                return ResourceManager.GetString("Error_NetworkPathUnavailable1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to access one or more network folders. Please check your connection and try again. If this problem persists, please contact support.
        /// </summary>
        public static string Error_NetworkPathUnavailable2 {
            get {
                return ResourceManager.GetString("Error_NetworkPathUnavailable2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No camera.
        /// </summary>
        public static string Error_NoCamera {
            get {
                return ResourceManager.GetString("Error_NoCamera", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: Internet is unavailable.
        /// </summary>
        public static string Error_NoInternet1 {
            get {
                return ResourceManager.GetString("Error_NoInternet1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to We are unable to connect to the internet. Please check that Revit has access to the network and try again. If this problem persists, please contact support.
        /// </summary>
        public static string Error_NoInternet2 {
            get {
                return ResourceManager.GetString("Error_NoInternet2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There is no snapshot..
        /// </summary>
        public static string Error_NoSnapshot {
            get {
                return ResourceManager.GetString("Error_NoSnapshot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Insufficient permission.
        /// </summary>
        public static string Error_NotEnoughRights {
            get {
                return ResourceManager.GetString("Error_NotEnoughRights", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not connected to Evvirel.
        /// </summary>
        public static string Error_NotSignedEvvirel {
            get {
                return ResourceManager.GetString("Error_NotSignedEvvirel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error opening project.
        /// </summary>
        public static string Error_OpeningProject {
            get {
                return ResourceManager.GetString("Error_OpeningProject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project is being managed by another manager.
        /// </summary>
        public static string Error_ProjectInactive {
            get {
                return ResourceManager.GetString("Error_ProjectInactive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error: The file being published is locked by another user.
        /// </summary>
        public static string Error_ProjectLocked {
            get {
                return ResourceManager.GetString("Error_ProjectLocked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The file being published is locked by another user. One way to resolve this issue is to sync the file, which will unlock it and allow others to view &amp; publish changes. Alternatively, you can manually unlock the file through the sync status indicator. Please do not resolve the issue in any other way as doing so could compromise your model&apos;s integrity. If you need any further assistance, please contact support.
        /// </summary>
        public static string Error_ProjectLockedDesc {
            get {
                return ResourceManager.GetString("Error_ProjectLockedDesc", resourceCulture);
            }
        }
    }
}
