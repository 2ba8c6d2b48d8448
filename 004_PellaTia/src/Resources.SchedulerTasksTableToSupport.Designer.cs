namespace PellaTia {
    public partial class Resources { 
        
        public static string Scheduler_TasksTable_AverageDurationColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_AverageDurationColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_ClashAutomationPermissionsMessage {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_ClashAutomationPermissionsMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_Create {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_Create", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_CreateTaskButton {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_CreateTaskButton", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_Errors {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_Errors", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_ExportTaskMessage {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_ExportTaskMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_Header {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_Header", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_ImportTaskMessage {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_ImportTaskMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_Infos {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_Infos", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_LastRunDateColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_LastRunDateColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_LastRunStatusColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_LastRunStatusColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_NameColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_NameColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_NextRunDateColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_NextRunDateColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_NoSourceModelMessage {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_NoSourceModelMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_NoSourceModelTitle {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_NoSourceModelTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_NoTasksCreatedMessage {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_NoTasksCreatedMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_OnDemandTask {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_OnDemandTask", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_ProjectColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_ProjectColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_ScheduleColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_ScheduleColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_SelectedTasks {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_SelectedTasks", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_ShowHideColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_ShowHideColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_TaskTypeColumn {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_TaskTypeColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_UnableLoadTasksDialog_Title {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_UnableLoadTasksDialog_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_TasksTable_Warnings {
            get {
                return ResourceManager.GetString("Scheduler_TasksTable_Warnings", resourceCulture);
            }
        }
        
        public static string Scheduler_TaskStarted {
            get {
                return ResourceManager.GetString("Scheduler_TaskStarted", resourceCulture);
            }
        }
        
        public static string Scheduler_TaskTypeIsUnavailable {
            get {
                return ResourceManager.GetString("Scheduler_TaskTypeIsUnavailable", resourceCulture);
            }
        }
        
        public static string Scheduler_TaskViewOrEdit_TaskRemovedDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_TaskViewOrEdit_TaskRemovedDialogTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_TaskViewOrEdit_TaskRemovedUnableEditDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_TaskViewOrEdit_TaskRemovedUnableEditDialogTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_TaskViewOrEdit_TaskRemovedUnableViewDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_TaskViewOrEdit_TaskRemovedUnableViewDialogTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_TaskWasDequeuedMessage {
            get {
                return ResourceManager.GetString("Scheduler_TaskWasDequeuedMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TimeFormatForDuration_Days {
            get {
                return ResourceManager.GetString("Scheduler_TimeFormatForDuration_Days", resourceCulture);
            }
        }
        
        public static string Scheduler_TimeFormatForDuration_Hours {
            get {
                return ResourceManager.GetString("Scheduler_TimeFormatForDuration_Hours", resourceCulture);
            }
        }
        
        public static string Scheduler_TimeFormatForDuration_Minutes {
            get {
                return ResourceManager.GetString("Scheduler_TimeFormatForDuration_Minutes", resourceCulture);
            }
        }
        
        public static string Scheduler_TimeFormatForDuration_Seconds {
            get {
                return ResourceManager.GetString("Scheduler_TimeFormatForDuration_Seconds", resourceCulture);
            }
        }
        
        public static string Scheduler_Timeout_TaksRunQueue {
            get {
                return ResourceManager.GetString("Scheduler_Timeout_TaksRunQueue", resourceCulture);
            }
        }
        
        public static string Scheduler_Timeout_TaksRunRunning {
            get {
                return ResourceManager.GetString("Scheduler_Timeout_TaksRunRunning", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_NTasksDeleted {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_NTasksDeleted", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_NTasksDuplicated {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_NTasksDuplicated", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_NTasksImported {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_NTasksImported", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskAlreadyInTheQueue {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskAlreadyInTheQueue", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskAlreadyRunning {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskAlreadyRunning", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskCanceled {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskCanceled", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskCompleted {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskCompleted", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskDeleted {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskDeleted", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskDuplicated {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskDuplicated", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskFailed {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskFailed", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskImported {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskImported", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskPartiallyFailed {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskPartiallyFailed", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskQueued {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskQueued", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskStarted {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskStarted", resourceCulture);
            }
        }
        
        public static string Scheduler_ToastNotification_TaskWasDeletedFromCloud {
            get {
                return ResourceManager.GetString("Scheduler_ToastNotification_TaskWasDeletedFromCloud", resourceCulture);
            }
        }
        
        public static string Scheduler_Today {
            get {
                return ResourceManager.GetString("Scheduler_Today", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_ConfirmDismiss {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_ConfirmDismiss", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_ConfirmDismissText {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_ConfirmDismissText", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_CurrentTask {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_CurrentTask", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_Dismiss {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_Dismiss", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_DismissMigration {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_DismissMigration", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_EditDeviceNameMessage {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_EditDeviceNameMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_EditDeviceNameTitle {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_EditDeviceNameTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_MigrateTasks {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_MigrateTasks", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_MigrateTasksOrDismissMessage {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_MigrateTasksOrDismissMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_MigratingTasksLoader {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_MigratingTasksLoader", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_Region {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_Region", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_StartMigration {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_StartMigration", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_ThisComputer {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_ThisComputer", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_UseNewScheduler {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_UseNewScheduler", resourceCulture);
            }
        }
        
        public static string Scheduler_TopBar_UseNewSchedulerMessage {
            get {
                return ResourceManager.GetString("Scheduler_TopBar_UseNewSchedulerMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_UnableToCalcAvgDuration {
            get {
                return ResourceManager.GetString("Scheduler_UnableToCalcAvgDuration", resourceCulture);
            }
        }
        
        public static string Scheduler_UnableToCreateArgumentsForCacheOperation {
            get {
                return ResourceManager.GetString("Scheduler_UnableToCreateArgumentsForCacheOperation", resourceCulture);
            }
        }
        
        public static string Scheduler_UndoSkipTask_CannotUndoSkipTask_DialogTtitle {
            get {
                return ResourceManager.GetString("Scheduler_UndoSkipTask_CannotUndoSkipTask_DialogTtitle", resourceCulture);
            }
        }
        
        public static string Scheduler_UnexpectedError {
            get {
                return ResourceManager.GetString("Scheduler_UnexpectedError", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_ActionsColumn {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_ActionsColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_Cancel {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_Cancel", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_DontShowAgainButton {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_DontShowAgainButton", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_Header {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_Header", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_NoTasksScheduledMessage {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_NoTasksScheduledMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_Skip {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_Skip", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_SkippedTask {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_SkippedTask", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_StartColumn {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_StartColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_TaskAlreadySkippedError {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_TaskAlreadySkippedError", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_TaskRemovedUnableViewDialogTitle {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_TaskRemovedUnableViewDialogTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_TaskWasNotSkippedButMarkedSkippedError {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_TaskWasNotSkippedButMarkedSkippedError", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_TodayWithDate {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_TodayWithDate", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_UnableLoadUpcomingTasksDialog_Title {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_UnableLoadUpcomingTasksDialog_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_UndoSkip {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_UndoSkip", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_UnsupportedSkippedTasksWarningMessage {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_UnsupportedSkippedTasksWarningMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_UpcomingSchedule_UnsupportedTasksWarningMessage {
            get {
                return ResourceManager.GetString("Scheduler_UpcomingSchedule_UnsupportedTasksWarningMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_UpdateProjectStep_UpdateProject {
            get {
                return ResourceManager.GetString("Scheduler_UpdateProjectStep_UpdateProject", resourceCulture);
            }
        }
        
        public static string Scheduler_UpdateProjectStep_WaitingInternetConnection {
            get {
                return ResourceManager.GetString("Scheduler_UpdateProjectStep_WaitingInternetConnection", resourceCulture);
            }
        }
        
        public static string Scheduler_ViewLogsButton {
            get {
                return ResourceManager.GetString("Scheduler_ViewLogsButton", resourceCulture);
            }
        }
        
        public static string SchedulerCreateTaskError {
            get {
                return ResourceManager.GetString("SchedulerCreateTaskError", resourceCulture);
            }
        }
        
        public static string SchedulerErrorMissingParams {
            get {
                return ResourceManager.GetString("SchedulerErrorMissingParams", resourceCulture);
            }
        }
        
        public static string SchedulerErrorProjectIsArchived {
            get {
                return ResourceManager.GetString("SchedulerErrorProjectIsArchived", resourceCulture);
            }
        }
        
        public static string SchedulerErrorProjectIsDeleted {
            get {
                return ResourceManager.GetString("SchedulerErrorProjectIsDeleted", resourceCulture);
            }
        }
        
        public static string SchedulerErrorProjectIsSuspended {
            get {
                return ResourceManager.GetString("SchedulerErrorProjectIsSuspended", resourceCulture);
            }
        }
        
        public static string SchedulerErrorSceneRemoved {
            get {
                return ResourceManager.GetString("SchedulerErrorSceneRemoved", resourceCulture);
            }
        }
        
        public static string SchedulerErrorUpdateEvvirel {
            get {
                return ResourceManager.GetString("SchedulerErrorUpdateEvvirel", resourceCulture);
            }
        }
        
        public static string SchedulerSpinner_Loading {
            get {
                return ResourceManager.GetString("SchedulerSpinner_Loading", resourceCulture);
            }
        }
        
        public static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        public static string Section_box_height_defined_by {
            get {
                return ResourceManager.GetString("Section_box_height_defined_by", resourceCulture);
            }
        }
        
        public static string Section_box_size {
            get {
                return ResourceManager.GetString("Section_box_size", resourceCulture);
            }
        }
        
        public static string Security {
            get {
                return ResourceManager.GetString("Security", resourceCulture);
            }
        }
        
        public static string Select {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        
        public static string Select3DModels {
            get {
                return ResourceManager.GetString("Select3DModels", resourceCulture);
            }
        }
        
        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }
        
        public static string SelectAppendOrOverwrite {
            get {
                return ResourceManager.GetString("SelectAppendOrOverwrite", resourceCulture);
            }
        }
        
        public static string SelectAppendOrOverwriteMultiple {
            get {
                return ResourceManager.GetString("SelectAppendOrOverwriteMultiple", resourceCulture);
            }
        }
        
        public static string SelectModels {
            get {
                return ResourceManager.GetString("SelectModels", resourceCulture);
            }
        }
        
        public static string SelectProjectToLink {
            get {
                return ResourceManager.GetString("SelectProjectToLink", resourceCulture);
            }
        }
        
        public static string SelectRegionOfLicense {
            get {
                return ResourceManager.GetString("SelectRegionOfLicense", resourceCulture);
            }
        }
        
        public static string SelectSetsToIntersect {
            get {
                return ResourceManager.GetString("SelectSetsToIntersect", resourceCulture);
            }
        }
        
        public static string SelectSheets {
            get {
                return ResourceManager.GetString("SelectSheets", resourceCulture);
            }
        }
        
        public static string SelectSheetsToExport {
            get {
                return ResourceManager.GetString("SelectSheetsToExport", resourceCulture);
            }
        }
        
        public static string SelectTargetModel {
            get {
                return ResourceManager.GetString("SelectTargetModel", resourceCulture);
            }
        }
        
        public static string SelectTargetModels {
            get {
                return ResourceManager.GetString("SelectTargetModels", resourceCulture);
            }
        }
        
        public static string SelectView {
            get {
                return ResourceManager.GetString("SelectView", resourceCulture);
            }
        }
        
        public static string SelectViewInBrackets {
            get {
                return ResourceManager.GetString("SelectViewInBrackets", resourceCulture);
            }
        }
        
        public static string Send {
            get {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        public static string SendingClashes {
            get {
                return ResourceManager.GetString("SendingClashes", resourceCulture);
            }
        }
        
        public static string SentEmailCode {
            get {
                return ResourceManager.GetString("SentEmailCode", resourceCulture);
            }
        }
        
        public static string ServiceNotAvailableForAccount {
            get {
                return ResourceManager.GetString("ServiceNotAvailableForAccount", resourceCulture);
            }
        }
        
        public static string SetModelPositioning {
            get {
                return ResourceManager.GetString("SetModelPositioning", resourceCulture);
            }
        }
        
        public static string SettingsButton {
            get {
                return ResourceManager.GetString("SettingsButton", resourceCulture);
            }
        }
        
        public static string SettingsForExportToIfc {
            get {
                return ResourceManager.GetString("SettingsForExportToIfc", resourceCulture);
            }
        }
        
        public static string SettingsForExportToIfcSubheader {
            get {
                return ResourceManager.GetString("SettingsForExportToIfcSubheader", resourceCulture);
            }
        }
        
        public static string SharingSettingsTitle {
            get {
                return ResourceManager.GetString("SharingSettingsTitle", resourceCulture);
            }
        }
        
        public static string SheetDonePrinting {
            get {
                return ResourceManager.GetString("SheetDonePrinting", resourceCulture);
            }
        }
        
        public static string SheetFormat {
            get {
                return ResourceManager.GetString("SheetFormat", resourceCulture);
            }
        }
        
        public static string SheetFormatImage {
            get {
                return ResourceManager.GetString("SheetFormatImage", resourceCulture);
            }
        }
        
        public static string SheetFormatVector {
            get {
                return ResourceManager.GetString("SheetFormatVector", resourceCulture);
            }
        }
        
        public static string SheetGettingInfo {
            get {
                return ResourceManager.GetString("SheetGettingInfo", resourceCulture);
            }
        }
        
        public static string SheetMatchingTypeCombo {
            get {
                return ResourceManager.GetString("SheetMatchingTypeCombo", resourceCulture);
            }
        }
        
        public static string SheetMatchingTypeRevitGuid_RevitFileName {
            get {
                return ResourceManager.GetString("SheetMatchingTypeRevitGuid_RevitFileName", resourceCulture);
            }
        }
        
        public static string SheetMatchingTypeSheetNumber {
            get {
                return ResourceManager.GetString("SheetMatchingTypeSheetNumber", resourceCulture);
            }
        }
        
        public static string SheetMatchingTypeSheetNumber_RevitFileName {
            get {
                return ResourceManager.GetString("SheetMatchingTypeSheetNumber_RevitFileName", resourceCulture);
            }
        }
        
        public static string SheetMatchingTypeSheetNumber_RevitGuid {
            get {
                return ResourceManager.GetString("SheetMatchingTypeSheetNumber_RevitGuid", resourceCulture);
            }
        }
        
        public static string SheetMatchingTypeSheetNumber_SheetName {
            get {
                return ResourceManager.GetString("SheetMatchingTypeSheetNumber_SheetName", resourceCulture);
            }
        }
        
        public static string SheetPreview {
            get {
                return ResourceManager.GetString("SheetPreview", resourceCulture);
            }
        }
        
        public static string SheetPrintingInfo {
            get {
                return ResourceManager.GetString("SheetPrintingInfo", resourceCulture);
            }
        }
        
        public static string Sheets {
            get {
                return ResourceManager.GetString("Sheets", resourceCulture);
            }
        }
        
        public static string SheetSet {
            get {
                return ResourceManager.GetString("SheetSet", resourceCulture);
            }
        }
        
        public static string SheetsFromLinkedDocs {
            get {
                return ResourceManager.GetString("SheetsFromLinkedDocs", resourceCulture);
            }
        }
        
        public static string SheetsInCategories {
            get {
                return ResourceManager.GetString("SheetsInCategories", resourceCulture);
            }
        }
        
        public static string SheetStartPrinting {
            get {
                return ResourceManager.GetString("SheetStartPrinting", resourceCulture);
            }
        }
        
        public static string SheetsWindow_FilteredCount {
            get {
                return ResourceManager.GetString("SheetsWindow_FilteredCount", resourceCulture);
            }
        }
        
        public static string SheetsWindow_Ignored {
            get {
                return ResourceManager.GetString("SheetsWindow_Ignored", resourceCulture);
            }
        }
        
        public static string SheetsWindow_NoSheetInProject {
            get {
                return ResourceManager.GetString("SheetsWindow_NoSheetInProject", resourceCulture);
            }
        }
        
        public static string Show {
            get {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }
        
        public static string SignIn {
            get {
                return ResourceManager.GetString("SignIn", resourceCulture);
            }
        }
        
        public static string SignInWithSSO {
            get {
                return ResourceManager.GetString("SignInWithSSO", resourceCulture);
            }
        }
        
        public static string SignupNow {
            get {
                return ResourceManager.GetString("SignupNow", resourceCulture);
            }
        }
        
        public static string Skip {
            get {
                return ResourceManager.GetString("Skip", resourceCulture);
            }
        }
        
        public static string SkipPendingTasks {
            get {
                return ResourceManager.GetString("SkipPendingTasks", resourceCulture);
            }
        }
        
        public static string SomeScenesNotFoundLocal {
            get {
                return ResourceManager.GetString("SomeScenesNotFoundLocal", resourceCulture);
            }
        }
        
        public static string Sorting_ByName {
            get {
                return ResourceManager.GetString("Sorting_ByName", resourceCulture);
            }
        }
        
        public static string Sorting_Recent {
            get {
                return ResourceManager.GetString("Sorting_Recent", resourceCulture);
            }
        }
        
        public static string SourceFile {
            get {
                return ResourceManager.GetString("SourceFile", resourceCulture);
            }
        }
        
        public static string SpecifyDiffPath {
            get {
                return ResourceManager.GetString("SpecifyDiffPath", resourceCulture);
            }
        }
        
        public static string SqrFeetShort {
            get {
                return ResourceManager.GetString("SqrFeetShort", resourceCulture);
            }
        }
        
        public static string SqrMetersShort {
            get {
                return ResourceManager.GetString("SqrMetersShort", resourceCulture);
            }
        }
        
        public static string StampTab {
            get {
                return ResourceManager.GetString("StampTab", resourceCulture);
            }
        }
        
        public static string StandardTextures {
            get {
                return ResourceManager.GetString("StandardTextures", resourceCulture);
            }
        }
        
        public static string Status_CheckingVersion {
            get {
                return ResourceManager.GetString("Status_CheckingVersion", resourceCulture);
            }
        }
        
        public static string Status_ConvertingProject {
            get {
                return ResourceManager.GetString("Status_ConvertingProject", resourceCulture);
            }
        }
        
        public static string Status_GetLinks {
            get {
                return ResourceManager.GetString("Status_GetLinks", resourceCulture);
            }
        }
        
        public static string Status_GettingChanges {
            get {
                return ResourceManager.GetString("Status_GettingChanges", resourceCulture);
            }
        }
        
        public static string Status_GettingIssues {
            get {
                return ResourceManager.GetString("Status_GettingIssues", resourceCulture);
            }
        }
        
        public static string Status_GetViewes {
            get {
                return ResourceManager.GetString("Status_GetViewes", resourceCulture);
            }
        }
        
        public static string Status_Importing {
            get {
                return ResourceManager.GetString("Status_Importing", resourceCulture);
            }
        }
        
        public static string Status_LoggingIn {
            get {
                return ResourceManager.GetString("Status_LoggingIn", resourceCulture);
            }
        }
        
        public static string Status_mapping_settings {
            get {
                return ResourceManager.GetString("Status_mapping_settings", resourceCulture);
            }
        }
        
        public static string Status_ProjectIsBlockedByApp {
            get {
                return ResourceManager.GetString("Status_ProjectIsBlockedByApp", resourceCulture);
            }
        }
        
        public static string Status_ProjectLocked {
            get {
                return ResourceManager.GetString("Status_ProjectLocked", resourceCulture);
            }
        }
        
        public static string Status_ProjectLocking {
            get {
                return ResourceManager.GetString("Status_ProjectLocking", resourceCulture);
            }
        }
        
        public static string Status_PushingViewer {
            get {
                return ResourceManager.GetString("Status_PushingViewer", resourceCulture);
            }
        }
        
        public static string Status_SavingClashes {
            get {
                return ResourceManager.GetString("Status_SavingClashes", resourceCulture);
            }
        }
        
        public static string Status_SecondStage {
            get {
                return ResourceManager.GetString("Status_SecondStage", resourceCulture);
            }
        }
        
        public static string Status_Syncing {
            get {
                return ResourceManager.GetString("Status_Syncing", resourceCulture);
            }
        }
        
        public static string Status_Updating {
            get {
                return ResourceManager.GetString("Status_Updating", resourceCulture);
            }
        }
        
        public static string Subclashes_within_same_test {
            get {
                return ResourceManager.GetString("Subclashes_within_same_test", resourceCulture);
            }
        }
        
        public static string SyncUnsuccessful {
            get {
                return ResourceManager.GetString("SyncUnsuccessful", resourceCulture);
            }
        }
        
        public static string TaskDelayedPreviousTask {
            get {
                return ResourceManager.GetString("TaskDelayedPreviousTask", resourceCulture);
            }
        }
        
        public static string TaskIsCanceled {
            get {
                return ResourceManager.GetString("TaskIsCanceled", resourceCulture);
            }
        }
        
        public static string TaskIsCancelled {
            get {
                return ResourceManager.GetString("TaskIsCancelled", resourceCulture);
            }
        }
        
        public static string TeamInviteAdded {
            get {
                return ResourceManager.GetString("TeamInviteAdded", resourceCulture);
            }
        }
        
        public static string TeamInviteGuest1 {
            get {
                return ResourceManager.GetString("TeamInviteGuest1", resourceCulture);
            }
        }
        
        public static string TeamInviteGuest2 {
            get {
                return ResourceManager.GetString("TeamInviteGuest2", resourceCulture);
            }
        }
        
        public static string TeamInviteInvited {
            get {
                return ResourceManager.GetString("TeamInviteInvited", resourceCulture);
            }
        }
        
        public static string TeamInviteLicenseOverflow {
            get {
                return ResourceManager.GetString("TeamInviteLicenseOverflow", resourceCulture);
            }
        }
        
        public static string TeamInviteLinkToManage {
            get {
                return ResourceManager.GetString("TeamInviteLinkToManage", resourceCulture);
            }
        }
        
        public static string TeamInviteTeamSize {
            get {
                return ResourceManager.GetString("TeamInviteTeamSize", resourceCulture);
            }
        }
        
        public static string TechnicalSupport {
            get {
                return ResourceManager.GetString("TechnicalSupport", resourceCulture);
            }
        }
    }
}
