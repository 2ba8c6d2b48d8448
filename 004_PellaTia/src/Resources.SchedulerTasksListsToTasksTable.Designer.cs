namespace PellaTia
{
    public partial class Resources
    {
        public static string Scheduler_SchedulerTasksListsView_UseCadButton => ResourceManager.GetString("Scheduler_SchedulerTasksListsView_UseCadButton", resourceCulture);

        public static string Scheduler_SelectScene_Label => ResourceManager.GetString("Scheduler_SelectScene_Label", resourceCulture);

        public static string Scheduler_ServiceIsNotRunningError => ResourceManager.GetString("Scheduler_ServiceIsNotRunningError", resourceCulture);

        public static string Scheduler_SingToEvvirelBody => ResourceManager.GetString("Scheduler_SingToEvvirelBody", resourceCulture);

        public static string Scheduler_SingToEvvirelTitle => ResourceManager.GetString("Scheduler_SingToEvvirelTitle", resourceCulture);

        public static string Scheduler_SkipTask_CannotSkipTask_DialogTtitle => ResourceManager.GetString("Scheduler_SkipTask_CannotSkipTask_DialogTtitle", resourceCulture);

        public static string Scheduler_SomethingWentWronOnClashDetection => ResourceManager.GetString("Scheduler_SomethingWentWronOnClashDetection", resourceCulture);

        public static string Scheduler_SourceModels_Cancel => ResourceManager.GetString("Scheduler_SourceModels_Cancel", resourceCulture);

        public static string Scheduler_SourceModels_ResolveFilesErrorsDialogName => ResourceManager.GetString("Scheduler_SourceModels_ResolveFilesErrorsDialogName", resourceCulture);

        public static string Scheduler_SourceModels_SelectFilesDialogName => ResourceManager.GetString("Scheduler_SourceModels_SelectFilesDialogName", resourceCulture);

        public static string Scheduler_SourceModels_UnlinkMessageTitle => ResourceManager.GetString("Scheduler_SourceModels_UnlinkMessageTitle", resourceCulture);

        public static string Scheduler_StartEditFromPlugin_ErrorDialogTitle => ResourceManager.GetString("Scheduler_StartEditFromPlugin_ErrorDialogTitle", resourceCulture);

        public static string Scheduler_SyncErrorsOccured_MessageBox => ResourceManager.GetString("Scheduler_SyncErrorsOccured_MessageBox", resourceCulture);

        public static string Scheduler_SyncErrorsOccured_ViewErrorsButton => ResourceManager.GetString("Scheduler_SyncErrorsOccured_ViewErrorsButton", resourceCulture);

        public static string Scheduler_SyncErrorWarning_MessageContent_ForTask => ResourceManager.GetString("Scheduler_SyncErrorWarning_MessageContent_ForTask", resourceCulture);

        public static string Scheduler_SyncErrorWarning_MessageContent_ForTaskRun => ResourceManager.GetString("Scheduler_SyncErrorWarning_MessageContent_ForTaskRun", resourceCulture);

        public static string Scheduler_SyncErrorWarning_MessageTitle => ResourceManager.GetString("Scheduler_SyncErrorWarning_MessageTitle", resourceCulture);

        public static string Scheduler_SyncWarning_CannotSyncTaskDefinitionMessage => ResourceManager.GetString("Scheduler_SyncWarning_CannotSyncTaskDefinitionMessage", resourceCulture);

        public static string Scheduler_SyncWarning_CannotSyncTaskDefinitionTitle => ResourceManager.GetString("Scheduler_SyncWarning_CannotSyncTaskDefinitionTitle", resourceCulture);

        public static string Scheduler_SyncWarning_CannotSyncTaskHistoryMessage => ResourceManager.GetString("Scheduler_SyncWarning_CannotSyncTaskHistoryMessage", resourceCulture);

        public static string Scheduler_SyncWarning_CannotSyncTaskHistoryTitle => ResourceManager.GetString("Scheduler_SyncWarning_CannotSyncTaskHistoryTitle", resourceCulture);

        public static string Scheduler_TabView_HistoryButton => ResourceManager.GetString("Scheduler_TabView_HistoryButton", resourceCulture);

        public static string Scheduler_TabView_TasksButton => ResourceManager.GetString("Scheduler_TabView_TasksButton", resourceCulture);

        public static string Scheduler_TabView_UpcomingScheduleButton => ResourceManager.GetString("Scheduler_TabView_UpcomingScheduleButton", resourceCulture);

        public static string Scheduler_TaskDetails_DiscardChangedDialogDiscardButton => ResourceManager.GetString("Scheduler_TaskDetails_DiscardChangedDialogDiscardButton", resourceCulture);

        public static string Scheduler_TaskDetails_DiscardChangedDialogKeepButton => ResourceManager.GetString("Scheduler_TaskDetails_DiscardChangedDialogKeepButton", resourceCulture);

        public static string Scheduler_TaskDetails_DiscardChangedDialogMessage => ResourceManager.GetString("Scheduler_TaskDetails_DiscardChangedDialogMessage", resourceCulture);

        public static string Scheduler_TaskDetails_DiscardChangedDialogTitle => ResourceManager.GetString("Scheduler_TaskDetails_DiscardChangedDialogTitle", resourceCulture);

        public static string Scheduler_TaskDetails_NewTaskHeader => ResourceManager.GetString("Scheduler_TaskDetails_NewTaskHeader", resourceCulture);

        public static string Scheduler_TaskDetails_TaskNameTooltipWithUuid => ResourceManager.GetString("Scheduler_TaskDetails_TaskNameTooltipWithUuid", resourceCulture);

        public static string Scheduler_TaskDetails_UnsupportedTaskFormatMessage => ResourceManager.GetString("Scheduler_TaskDetails_UnsupportedTaskFormatMessage", resourceCulture);

        public static string Scheduler_TaskDetails_UnsupportedTaskFormatTitle => ResourceManager.GetString("Scheduler_TaskDetails_UnsupportedTaskFormatTitle", resourceCulture);

        public static string Scheduler_TaskError_Missing3DBody => ResourceManager.GetString("Scheduler_TaskError_Missing3DBody", resourceCulture);

        public static string Scheduler_TaskError_Missing3DViewTitle => ResourceManager.GetString("Scheduler_TaskError_Missing3DViewTitle", resourceCulture);

        public static string Scheduler_TaskError_MissingWorksetsBody => ResourceManager.GetString("Scheduler_TaskError_MissingWorksetsBody", resourceCulture);

        public static string Scheduler_TaskError_MissingWorksetsTitle => ResourceManager.GetString("Scheduler_TaskError_MissingWorksetsTitle", resourceCulture);

        public static string Scheduler_TaskError_SettingsMightDisplayedIncorrectlyBody => ResourceManager.GetString("Scheduler_TaskError_SettingsMightDisplayedIncorrectlyBody", resourceCulture);

        public static string Scheduler_TaskError_SettingsMightDisplayedIncorrectlyTitle => ResourceManager.GetString("Scheduler_TaskError_SettingsMightDisplayedIncorrectlyTitle", resourceCulture);

        public static string Scheduler_TaskHeader_CannotChangeEvvirelProject_DialogMessage => ResourceManager.GetString("Scheduler_TaskHeader_CannotChangeEvvirelProject_DialogMessage", resourceCulture);

        public static string Scheduler_TaskHeader_CannotChangeEvvirelProject_DialogTitle => ResourceManager.GetString("Scheduler_TaskHeader_CannotChangeEvvirelProject_DialogTitle", resourceCulture);

        public static string Scheduler_TaskHeader_CantChangeCloudProjectWhileOffline => ResourceManager.GetString("Scheduler_TaskHeader_CantChangeCloudProjectWhileOffline", resourceCulture);

        public static string Scheduler_TaskHeader_EvvirelProject => ResourceManager.GetString("Scheduler_TaskHeader_EvvirelProject", resourceCulture);

        public static string Scheduler_TaskHeader_EvvirelProjectEmptyErrorMessage => ResourceManager.GetString("Scheduler_TaskHeader_EvvirelProjectEmptyErrorMessage", resourceCulture);

        public static string Scheduler_TaskHeader_EvvirelProjectInaccessible => ResourceManager.GetString("Scheduler_TaskHeader_EvvirelProjectInaccessible", resourceCulture);

        public static string Scheduler_TaskHeader_SelectedProject_IsNotEvvirelPlusLicense_Message => ResourceManager.GetString("Scheduler_TaskHeader_SelectedProject_IsNotEvvirelPlusLicense_Message", resourceCulture);

        public static string Scheduler_TaskHeader_SelectedProject_IsNotEvvirelPlusLicense_Title => ResourceManager.GetString("Scheduler_TaskHeader_SelectedProject_IsNotEvvirelPlusLicense_Title", resourceCulture);

        public static string Scheduler_TaskHeader_SelectedProjectIsInactiveError => ResourceManager.GetString("Scheduler_TaskHeader_SelectedProjectIsInactiveError", resourceCulture);

        public static string Scheduler_TaskHeader_SelectProjectButton => ResourceManager.GetString("Scheduler_TaskHeader_SelectProjectButton", resourceCulture);

        public static string Scheduler_TaskHeader_TaskAliasEmptyErrorMessage => ResourceManager.GetString("Scheduler_TaskHeader_TaskAliasEmptyErrorMessage", resourceCulture);

        public static string Scheduler_TaskHeader_TaskName => ResourceManager.GetString("Scheduler_TaskHeader_TaskName", resourceCulture);

        public static string Scheduler_TaskHeader_TaskNameEmptyErrorMessage => ResourceManager.GetString("Scheduler_TaskHeader_TaskNameEmptyErrorMessage", resourceCulture);

        public static string Scheduler_TaskHeader_TaskNameIsTooLongErrorMessage => ResourceManager.GetString("Scheduler_TaskHeader_TaskNameIsTooLongErrorMessage", resourceCulture);

        public static string Scheduler_TaskHeader_TaskType => ResourceManager.GetString("Scheduler_TaskHeader_TaskType", resourceCulture);

        public static string Scheduler_TaskHeader_TaskTypeClashDetection => ResourceManager.GetString("Scheduler_TaskHeader_TaskTypeClashDetection", resourceCulture);

        public static string Scheduler_TaskHeader_TaskTypeExport => ResourceManager.GetString("Scheduler_TaskHeader_TaskTypeExport", resourceCulture);

        public static string Scheduler_TaskHeader_TaskTypeExport_AutoCAD => ResourceManager.GetString("Scheduler_TaskHeader_TaskTypeExport_AutoCAD", resourceCulture);

        public static string Scheduler_TaskHeader_TaskTypeImport => ResourceManager.GetString("Scheduler_TaskHeader_TaskTypeImport", resourceCulture);

        public static string Scheduler_TaskImporter_ErrorPublishingFromOtherCad => ResourceManager.GetString("Scheduler_TaskImporter_ErrorPublishingFromOtherCad", resourceCulture);

        public static string Scheduler_TaskImporter_ErrorTaskType => ResourceManager.GetString("Scheduler_TaskImporter_ErrorTaskType", resourceCulture);

        public static string Scheduler_TaskIsQueued => ResourceManager.GetString("Scheduler_TaskIsQueued", resourceCulture);

        public static string Scheduler_TaskIsQueuedMessage => ResourceManager.GetString("Scheduler_TaskIsQueuedMessage", resourceCulture);

        public static string Scheduler_TaskIsRunningMessage => ResourceManager.GetString("Scheduler_TaskIsRunningMessage", resourceCulture);

        public static string Scheduler_TaskQueue_CancelAll => ResourceManager.GetString("Scheduler_TaskQueue_CancelAll", resourceCulture);

        public static string Scheduler_TaskQueue_CancelFollowingTasks => ResourceManager.GetString("Scheduler_TaskQueue_CancelFollowingTasks", resourceCulture);

        public static string Scheduler_TaskQueue_CancelNTasksButton => ResourceManager.GetString("Scheduler_TaskQueue_CancelNTasksButton", resourceCulture);

        public static string Scheduler_TaskQueue_CancelNTasksTitle => ResourceManager.GetString("Scheduler_TaskQueue_CancelNTasksTitle", resourceCulture);

        public static string Scheduler_TaskQueue_CancelUnexpectedError => ResourceManager.GetString("Scheduler_TaskQueue_CancelUnexpectedError", resourceCulture);

        public static string Scheduler_TaskQueue_KeepTasksButton => ResourceManager.GetString("Scheduler_TaskQueue_KeepTasksButton", resourceCulture);

        public static string Scheduler_TaskQueue_TaskAndProject => ResourceManager.GetString("Scheduler_TaskQueue_TaskAndProject", resourceCulture);

        public static string Scheduler_TaskQueue_TasksRollbackChangesInProject => ResourceManager.GetString("Scheduler_TaskQueue_TasksRollbackChangesInProject", resourceCulture);

        public static string Scheduler_TaskRun_AverageDuration => ResourceManager.GetString("Scheduler_TaskRun_AverageDuration", resourceCulture);

        public static string Scheduler_TaskRun_AverageDuration_InvalidDate => ResourceManager.GetString("Scheduler_TaskRun_AverageDuration_InvalidDate", resourceCulture);

        public static string Scheduler_TaskRun_CanceledAt => ResourceManager.GetString("Scheduler_TaskRun_CanceledAt", resourceCulture);

        public static string Scheduler_TaskRun_CurrentStep => ResourceManager.GetString("Scheduler_TaskRun_CurrentStep", resourceCulture);

        public static string Scheduler_TaskRun_Delay => ResourceManager.GetString("Scheduler_TaskRun_Delay", resourceCulture);

        public static string Scheduler_TaskRun_Duration => ResourceManager.GetString("Scheduler_TaskRun_Duration", resourceCulture);

        public static string Scheduler_TaskRun_Elapsed => ResourceManager.GetString("Scheduler_TaskRun_Elapsed", resourceCulture);

        public static string Scheduler_TaskRun_Ended => ResourceManager.GetString("Scheduler_TaskRun_Ended", resourceCulture);

        public static string Scheduler_TaskRun_ProjectSyncSkippedDueNoChanges => ResourceManager.GetString("Scheduler_TaskRun_ProjectSyncSkippedDueNoChanges", resourceCulture);

        public static string Scheduler_TaskRun_RemovedFromQueueAt => ResourceManager.GetString("Scheduler_TaskRun_RemovedFromQueueAt", resourceCulture);

        public static string Scheduler_TaskRun_RunNowButton => ResourceManager.GetString("Scheduler_TaskRun_RunNowButton", resourceCulture);

        public static string Scheduler_TaskRun_ScheduledStart => ResourceManager.GetString("Scheduler_TaskRun_ScheduledStart", resourceCulture);

        public static string Scheduler_TaskRun_SkippedImportDueUnchanged => ResourceManager.GetString("Scheduler_TaskRun_SkippedImportDueUnchanged", resourceCulture);

        public static string Scheduler_TaskRun_SomethingWentWrong => ResourceManager.GetString("Scheduler_TaskRun_SomethingWentWrong", resourceCulture);

        public static string Scheduler_TaskRun_SyncFailed => ResourceManager.GetString("Scheduler_TaskRun_SyncFailed", resourceCulture);

        public static string Scheduler_TaskRun_SyncSkippedDueToViewer => ResourceManager.GetString("Scheduler_TaskRun_SyncSkippedDueToViewer", resourceCulture);

        public static string Scheduler_TaskRun_SyncSuccess => ResourceManager.GetString("Scheduler_TaskRun_SyncSuccess", resourceCulture);

        public static string Scheduler_TaskRun_TaskIsSkippedBy => ResourceManager.GetString("Scheduler_TaskRun_TaskIsSkippedBy", resourceCulture);

        public static string Scheduler_TaskRun_TaskSkippedMessage_TaskAlreadyRunningOrQueued => ResourceManager.GetString("Scheduler_TaskRun_TaskSkippedMessage_TaskAlreadyRunningOrQueued", resourceCulture);

        public static string Scheduler_TaskRun_TaskSkippedMessageTitle => ResourceManager.GetString("Scheduler_TaskRun_TaskSkippedMessageTitle", resourceCulture);

        public static string Scheduler_TaskRun_ViewLogsButton => ResourceManager.GetString("Scheduler_TaskRun_ViewLogsButton", resourceCulture);

        public static string Scheduler_TaskRunDetails_RunMessageTooltip => ResourceManager.GetString("Scheduler_TaskRunDetails_RunMessageTooltip", resourceCulture);

        public static string Scheduler_TaskRunDetails_TaskNameTooltipWithUuid => ResourceManager.GetString("Scheduler_TaskRunDetails_TaskNameTooltipWithUuid", resourceCulture);

        public static string Scheduler_TaskRunMessageTitle_Error => ResourceManager.GetString("Scheduler_TaskRunMessageTitle_Error", resourceCulture);

        public static string Scheduler_TaskRunMessageTitle_Info => ResourceManager.GetString("Scheduler_TaskRunMessageTitle_Info", resourceCulture);

        public static string Scheduler_TaskRunMessageTitle_Success => ResourceManager.GetString("Scheduler_TaskRunMessageTitle_Success", resourceCulture);

        public static string Scheduler_TaskRunMessageTitle_Warning => ResourceManager.GetString("Scheduler_TaskRunMessageTitle_Warning", resourceCulture);

        public static string Scheduler_TaskRunsTable_DelayColumn => ResourceManager.GetString("Scheduler_TaskRunsTable_DelayColumn", resourceCulture);

        public static string Scheduler_TaskRunsTable_DurationColumn => ResourceManager.GetString("Scheduler_TaskRunsTable_DurationColumn", resourceCulture);

        public static string Scheduler_TaskRunsTable_Header => ResourceManager.GetString("Scheduler_TaskRunsTable_Header", resourceCulture);

        public static string Scheduler_TaskRunsTable_NoTasksCompletedMessage => ResourceManager.GetString("Scheduler_TaskRunsTable_NoTasksCompletedMessage", resourceCulture);

        public static string Scheduler_TaskRunsTable_OpenTask_NotFoundErrorMessage => ResourceManager.GetString("Scheduler_TaskRunsTable_OpenTask_NotFoundErrorMessage", resourceCulture);

        public static string Scheduler_TaskRunsTable_OpenTask_NotFoundErrorTitle => ResourceManager.GetString("Scheduler_TaskRunsTable_OpenTask_NotFoundErrorTitle", resourceCulture);

        public static string Scheduler_TaskRunsTable_ScheduledStartColumn => ResourceManager.GetString("Scheduler_TaskRunsTable_ScheduledStartColumn", resourceCulture);

        public static string Scheduler_TaskRunsTable_StartedColumn => ResourceManager.GetString("Scheduler_TaskRunsTable_StartedColumn", resourceCulture);

        public static string Scheduler_TaskRunsTable_StatusColumn => ResourceManager.GetString("Scheduler_TaskRunsTable_StatusColumn", resourceCulture);

        public static string Scheduler_TaskRunsTable_UnableLoadTaskRunMessagesDialog_Title => ResourceManager.GetString("Scheduler_TaskRunsTable_UnableLoadTaskRunMessagesDialog_Title", resourceCulture);

        public static string Scheduler_TaskRunsTable_UnableLoadTaskRunsDialog_Title => ResourceManager.GetString("Scheduler_TaskRunsTable_UnableLoadTaskRunsDialog_Title", resourceCulture);

        public static string Scheduler_TaskRunStatus_Canceled => ResourceManager.GetString("Scheduler_TaskRunStatus_Canceled", resourceCulture);

        public static string Scheduler_TaskRunStatus_DeviceUnreachable => ResourceManager.GetString("Scheduler_TaskRunStatus_DeviceUnreachable", resourceCulture);

        public static string Scheduler_TaskRunStatus_Failure => ResourceManager.GetString("Scheduler_TaskRunStatus_Failure", resourceCulture);

        public static string Scheduler_TaskRunStatus_PartialFailure => ResourceManager.GetString("Scheduler_TaskRunStatus_PartialFailure", resourceCulture);

        public static string Scheduler_TaskRunStatus_Queued => ResourceManager.GetString("Scheduler_TaskRunStatus_Queued", resourceCulture);

        public static string Scheduler_TaskRunStatus_Running => ResourceManager.GetString("Scheduler_TaskRunStatus_Running", resourceCulture);

        public static string Scheduler_TaskRunStatus_Skipped => ResourceManager.GetString("Scheduler_TaskRunStatus_Skipped", resourceCulture);

        public static string Scheduler_TaskRunStatus_Success => ResourceManager.GetString("Scheduler_TaskRunStatus_Success", resourceCulture);

        public static string Scheduler_TasksImporter_FileEmpty => ResourceManager.GetString("Scheduler_TasksImporter_FileEmpty", resourceCulture);

        public static string Scheduler_TasksImporter_FileIsNotValid => ResourceManager.GetString("Scheduler_TasksImporter_FileIsNotValid", resourceCulture);

        public static string Scheduler_TasksImporter_ImportModelConflict => ResourceManager.GetString("Scheduler_TasksImporter_ImportModelConflict", resourceCulture);

        public static string Scheduler_TasksImporter_ImportTaskHasModel => ResourceManager.GetString("Scheduler_TasksImporter_ImportTaskHasModel", resourceCulture);

        public static string Scheduler_TasksImporter_ImportTaskNotHaveModel => ResourceManager.GetString("Scheduler_TasksImporter_ImportTaskNotHaveModel", resourceCulture);

        public static string Scheduler_TasksImporter_NoTasksSelected => ResourceManager.GetString("Scheduler_TasksImporter_NoTasksSelected", resourceCulture);

        public static string Scheduler_TasksList_InvalidTaskSettings => ResourceManager.GetString("Scheduler_TasksList_InvalidTaskSettings", resourceCulture);

        public static string Scheduler_TasksList_LastRunFailed => ResourceManager.GetString("Scheduler_TasksList_LastRunFailed", resourceCulture);

        public static string Scheduler_TasksList_Queued => ResourceManager.GetString("Scheduler_TasksList_Queued", resourceCulture);

        public static string Scheduler_TasksList_Running => ResourceManager.GetString("Scheduler_TasksList_Running", resourceCulture);

        public static string Scheduler_TasksList_TaskHasErrors => ResourceManager.GetString("Scheduler_TasksList_TaskHasErrors", resourceCulture);

        public static string Scheduler_TasksQueue_AverageDurationField => ResourceManager.GetString("Scheduler_TasksQueue_AverageDurationField", resourceCulture);

        public static string Scheduler_TasksQueue_CloseButton_Tooltip => ResourceManager.GetString("Scheduler_TasksQueue_CloseButton_Tooltip", resourceCulture);

        public static string Scheduler_TasksQueue_DelayField => ResourceManager.GetString("Scheduler_TasksQueue_DelayField", resourceCulture);

        public static string Scheduler_TasksQueue_ListCounter => ResourceManager.GetString("Scheduler_TasksQueue_ListCounter", resourceCulture);

        public static string Scheduler_TasksQueue_NoTasksQueuedPlaceHolder => ResourceManager.GetString("Scheduler_TasksQueue_NoTasksQueuedPlaceHolder", resourceCulture);

        public static string Scheduler_TasksQueue_ProjectField => ResourceManager.GetString("Scheduler_TasksQueue_ProjectField", resourceCulture);

        public static string Scheduler_TasksQueue_ScheduledStartField => ResourceManager.GetString("Scheduler_TasksQueue_ScheduledStartField", resourceCulture);

        public static string Scheduler_TasksQueue_Title => ResourceManager.GetString("Scheduler_TasksQueue_Title", resourceCulture);

        public static string Scheduler_TasksQueue_ToggleButton_Tooltip => ResourceManager.GetString("Scheduler_TasksQueue_ToggleButton_Tooltip", resourceCulture);

        public static string Scheduler_TasksQueue_UnableToLoadTasksQueue_ModalDialogTitle => ResourceManager.GetString("Scheduler_TasksQueue_UnableToLoadTasksQueue_ModalDialogTitle", resourceCulture);

        public static string Scheduler_TasksRemove_ConfirmationMessage => ResourceManager.GetString("Scheduler_TasksRemove_ConfirmationMessage", resourceCulture);

        public static string Scheduler_TasksRemove_ConfirmationMessageOnSeveralTasks => ResourceManager.GetString("Scheduler_TasksRemove_ConfirmationMessageOnSeveralTasks", resourceCulture);

        public static string Scheduler_TasksRemove_ConfirmationMessageOnSingleTask => ResourceManager.GetString("Scheduler_TasksRemove_ConfirmationMessageOnSingleTask", resourceCulture);

        public static string Scheduler_TasksRemove_ConfirmationTitle => ResourceManager.GetString("Scheduler_TasksRemove_ConfirmationTitle", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_MissingSourceFilesTitle => ResourceManager.GetString("Scheduler_TasksTable_Alerts_MissingSourceFilesTitle", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_NoSourceModelMessage => ResourceManager.GetString("Scheduler_TasksTable_Alerts_NoSourceModelMessage", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_NoSourceModelTitle => ResourceManager.GetString("Scheduler_TasksTable_Alerts_NoSourceModelTitle", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_ProjectInaccessibleMessage => ResourceManager.GetString("Scheduler_TasksTable_Alerts_ProjectInaccessibleMessage", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_ProjectInaccessibleTitle => ResourceManager.GetString("Scheduler_TasksTable_Alerts_ProjectInaccessibleTitle", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_SourceModelFilesNotFoundMessage => ResourceManager.GetString("Scheduler_TasksTable_Alerts_SourceModelFilesNotFoundMessage", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_SourceModelFilesNotFoundTitle => ResourceManager.GetString("Scheduler_TasksTable_Alerts_SourceModelFilesNotFoundTitle", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_SourceModelNotFoundMessage => ResourceManager.GetString("Scheduler_TasksTable_Alerts_SourceModelNotFoundMessage", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_SourceModelNotFoundTitle => ResourceManager.GetString("Scheduler_TasksTable_Alerts_SourceModelNotFoundTitle", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_TaskScheduleDataDuplicatedMessage => ResourceManager.GetString("Scheduler_TasksTable_Alerts_TaskScheduleDataDuplicatedMessage", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_TaskScheduleDataDuplicatedTitle => ResourceManager.GetString("Scheduler_TasksTable_Alerts_TaskScheduleDataDuplicatedTitle", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_UnsupportedTaskFormatMessage => ResourceManager.GetString("Scheduler_TasksTable_Alerts_UnsupportedTaskFormatMessage", resourceCulture);

        public static string Scheduler_TasksTable_Alerts_UnsupportedTaskFormatTitle => ResourceManager.GetString("Scheduler_TasksTable_Alerts_UnsupportedTaskFormatTitle", resourceCulture);
    }
}
