namespace PellaTia {
    public partial class Resources {

        public static string Scheduler_ProjectIsLockedErrorOnEditMessage {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_ProjectIsLockedErrorOnEditMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_ProjectItem_ToolTip_BucketName {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_ProjectItem_ToolTip_BucketName", resourceCulture);
            }
        }
        
        public static string Scheduler_ProjectItem_ToolTip_LocalPath {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_ProjectItem_ToolTip_LocalPath", resourceCulture);
            }
        }
        
        public static string Scheduler_ProjectItem_ToolTip_LocalPathWithBucketName {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_ProjectItem_ToolTip_LocalPathWithBucketName", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_3DModelCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_3DModelCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_3DModelsButton {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_3DModelsButton", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_3DViewComboBoxLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_3DViewComboBoxLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_ActionRequired {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_ActionRequired", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_AdvancedOptionsExpander {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_AdvancedOptionsExpander", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_AreasCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_AreasCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_ChangingSourceModel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_ChangingSourceModel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_CurveTriangulationComboBoxLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_CurveTriangulationComboBoxLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_ExportModelTypeComboBoxLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_ExportModelTypeComboBoxLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_GridsCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_GridsCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_Header {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_Header", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_Launching {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_Launching", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_LineObjects {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_LineObjects", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_LineObjectsTooltip {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_LineObjectsTooltip", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_LineObjectsWarning {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_LineObjectsWarning", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_LinesCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_LinesCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_LinesCompabilityMode {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_LinesCompabilityMode", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_LinesCompabilityModeTooltip {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_LinesCompabilityModeTooltip", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_NavisworksLicenseTypeHeader {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_NavisworksLicenseTypeHeader", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_OpenCadModel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_OpenCadModel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_PointCloudCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_PointCloudCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_PointCloudImportComboBoxHelperText {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_PointCloudImportComboBoxHelperText", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_PointCloudImportComboBoxLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_PointCloudImportComboBoxLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_RevitLanguageComboBoxLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_RevitLanguageComboBoxLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_RevitLinesWarning {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_RevitLinesWarning", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_RoomsCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_RoomsCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_SelectAnyOptionMessage {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_SelectAnyOptionMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_SelectSheetsButton {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_SelectSheetsButton", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_SheetsCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_SheetsCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_TexturesCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_TexturesCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_TexturesComboBoxLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_TexturesComboBoxLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_UnitsComboBoxLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_UnitsComboBoxLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_ViewpointsCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_ViewpointsCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_WaitSourceModel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_WaitSourceModel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishSettings_WorksetsPublish {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishSettings_WorksetsPublish", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_AllSelectedModels_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_AllSelectedModels_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_CadNotFound {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_CadNotFound", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_CannotDuplicateTask {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_CannotDuplicateTask", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_CannotDuplicateTasks {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_CannotDuplicateTasks", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_CantLinkCloudTaskToModelWhileOffline {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_CantLinkCloudTaskToModelWhileOffline", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_DataEmpty {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_DataEmpty", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_EditTaskInCurrent {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_EditTaskInCurrent", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_ErrorCadLostConnected {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_ErrorCadLostConnected", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_ImportErrorTitle {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_ImportErrorTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_LinkTaskCurrentModel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_LinkTaskCurrentModel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_LinkTaskToModel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_LinkTaskToModel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_MigrateTaskTo {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_MigrateTaskTo", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_OtherModels_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_OtherModels_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_ProjectNotFound {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_ProjectNotFound", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_SomeOfTheseModels_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_SomeOfTheseModels_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_TaskListItem_OtherModelsLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_TaskListItem_OtherModelsLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_TaskListItem_SelectedModelsCounts {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_TaskListItem_SelectedModelsCounts", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_TaskListItem_SelectedModelsLabel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_TaskListItem_SelectedModelsLabel", resourceCulture);
            }
        }
        
        public static string Scheduler_PublishToEvvirel_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_PublishToEvvirel_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_CannotOpenProject {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_CannotOpenProject", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_CannotRestoreTasks {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_CannotRestoreTasks", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_NotABackup {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_NotABackup", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_ProjectNotFound {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_ProjectNotFound", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_RestoreFailed {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_RestoreFailed", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_SceneNotFound {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_SceneNotFound", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_SceneNotFoundWithoutRevisionNumber {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_SceneNotFoundWithoutRevisionNumber", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Message_TaskAlreadyExists {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Message_TaskAlreadyExists", resourceCulture);
            }
        }

        public static string Scheduler_RestoreErrorDialog_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Title_CannotOpenProject {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title_CannotOpenProject", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Title_CannotRestoreTasks {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title_CannotRestoreTasks", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Title_NotABackup {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title_NotABackup", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Title_ProjectNotFound {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title_ProjectNotFound", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Title_RestoreFailed {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title_RestoreFailed", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Title_SceneNotFound {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title_SceneNotFound", resourceCulture);
            }
        }
        
        public static string Scheduler_RestoreErrorDialog_Title_TaskAlreadyExists {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RestoreErrorDialog_Title_TaskAlreadyExists", resourceCulture);
            }
        }
        
        public static string Scheduler_RevitBrokenLinks_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RevitBrokenLinks_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RevitBrokenLinks_Message {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RevitBrokenLinks_Message", resourceCulture);
            }
        }
        
        public static string Scheduler_RevitBrokenMissingLinks_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RevitBrokenMissingLinks_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RevitBrokenNotFoundAndUnloadedLinks_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RevitBrokenNotFoundAndUnloadedLinks_Description", resourceCulture);
            }
        }

        public static string Scheduler_RevitBrokenUnloadedLinks_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RevitBrokenUnloadedLinks_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_CdIsOffline {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_CdIsOffline", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_CdIsOffline_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_CdIsOffline_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_ErrorWhenShowingPopup {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ErrorWhenShowingPopup", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_FailedToRequestApproveClashDetection {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_FailedToRequestApproveClashDetection", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_FileDoesNotExist {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_FileDoesNotExist", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_ProjectDataIsUnavailable {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ProjectDataIsUnavailable", resourceCulture);
            }
        }

        public static string Scheduler_RunError_ProjectDataIsUnavailable_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ProjectDataIsUnavailable_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_ProjectIsLocked {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ProjectIsLocked", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_ProjectIsLocked_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ProjectIsLocked_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_ProjectIsUnavailable {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ProjectIsUnavailable", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_Publish_NotEnough2dRights {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_Publish_NotEnough2dRights", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_Publish_NotEnough3dRights {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_Publish_NotEnough3dRights", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_ServiceStopped {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ServiceStopped", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_UnsupportedTaskFormatMessage {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_UnsupportedTaskFormatMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_UnsupportedTaskFormatTitle {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_UnsupportedTaskFormatTitle", resourceCulture);
            }
        }

        public static string Scheduler_RunError_UserLogOut {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_UserLogOut", resourceCulture);
            }
        }
        
        public static string Scheduler_RunError_ViewerWasBlockedByTheWindow {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunError_ViewerWasBlockedByTheWindow", resourceCulture);
            }
        }
        
        public static string Scheduler_RunExport_CouldNotConnectToAuthoringTool {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunExport_CouldNotConnectToAuthoringTool", resourceCulture);
            }
        }
        
        public static string Scheduler_RunExport_CouldNotFindCadInRegistry {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunExport_CouldNotFindCadInRegistry", resourceCulture);
            }
        }
        
        public static string Scheduler_RunExport_CouldNotFindCadInRegistry_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunExport_CouldNotFindCadInRegistry_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RunExport_InternalError {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunExport_InternalError", resourceCulture);
            }
        }
        
        public static string Scheduler_RunExport_InternalError_Description {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunExport_InternalError_Description", resourceCulture);
            }
        }
        
        public static string Scheduler_RunExport_StoppedUnexpectedly {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunExport_StoppedUnexpectedly", resourceCulture);
            }
        }
        
        public static string Scheduler_RunSelectedTasksButton_Tooltip {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunSelectedTasksButton_Tooltip", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_CannotRunTaskErrorDialog_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_CannotRunTaskErrorDialog_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_RunningCustomAction_OnBefore {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_RunningCustomAction_OnBefore", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_RunningCustomAction_OnBefore_Single {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_RunningCustomAction_OnBefore_Single", resourceCulture);
            }
        }

        public static string Scheduler_RunTask_RunningCustomAction_OnFailure {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_RunningCustomAction_OnFailure", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_RunningCustomAction_OnFailure_Single {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_RunningCustomAction_OnFailure_Single", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_RunningCustomAction_OnSuccess {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_RunningCustomAction_OnSuccess", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_RunningCustomAction_OnSuccess_Single {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_RunningCustomAction_OnSuccess_Single", resourceCulture);
            }
        }

        public static string Scheduler_RunTask_StartCustomAction_LogPath {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_StartCustomAction_LogPath", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_StartCustomAction_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_StartCustomAction_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_TaskWasCancelled {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_TaskWasCancelled", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTask_UnableToFindServiceError {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTask_UnableToFindServiceError", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTaskButton_Tooltip {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTaskButton_Tooltip", resourceCulture);
            }
        }
        
        public static string Scheduler_RunTaskFromPlugin_ErrorDialogTitle {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunTaskFromPlugin_ErrorDialogTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_RunWarning_InstanceWithTheSameProjectIsAlreadyOpened {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_RunWarning_InstanceWithTheSameProjectIsAlreadyOpened", resourceCulture);
            }
        }
        
        public static string Scheduler_SaveTasksErrorDialog_Message {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SaveTasksErrorDialog_Message", resourceCulture);
            }
        }
        
        public static string Scheduler_SaveTasksErrorDialog_Title {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SaveTasksErrorDialog_Title", resourceCulture);
            }
        }
        
        public static string Scheduler_SceneMerge_ModelMappingModalTitle {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SceneMerge_ModelMappingModalTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_SceneMerge_SelectDestModelModalTitle {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SceneMerge_SelectDestModelModalTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_AddDateAndTimeButton {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_AddDateAndTimeButton", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_AddTimeButton {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_AddTimeButton", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_BiWeeklyScheduleName {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_BiWeeklyScheduleName", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_CustomDatesScheduleName {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_CustomDatesScheduleName", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_DateAndTime {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_DateAndTime", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_DayOfWeekErrorMessage {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_DayOfWeekErrorMessage", resourceCulture);
            }
        }

        public static string Scheduler_Schedule_DaysOfWeek {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_DaysOfWeek", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_EndDateCheckBox {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_EndDateCheckBox", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_EnterEndDateErrorMessage {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_EnterEndDateErrorMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_Header {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_Header", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_LastDayTaskRun {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_LastDayTaskRun", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_NextRunDate {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_NextRunDate", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_NextRunDateFormat {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_NextRunDateFormat", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_NotUniqueDateTimeEntryError {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_NotUniqueDateTimeEntryError", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_NotUniqueTimeEntryError {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_NotUniqueTimeEntryError", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_PastDateError {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_PastDateError", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_PastTimeError {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_PastTimeError", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_Recurrence {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_Recurrence", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_RunTaskAutomaticallyMessage {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_RunTaskAutomaticallyMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_RunTaskAutomaticallyToggle {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_RunTaskAutomaticallyToggle", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_SelectDateErrorMessage {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_SelectDateErrorMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_Time {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_Time", resourceCulture);
            }
        }
        
        public static string Scheduler_Schedule_WeeklyScheduleName {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_Schedule_WeeklyScheduleName", resourceCulture);
            }
        }
        
        public static string Scheduler_ScheduleIsUnavailable {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_ScheduleIsUnavailable", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_AddSelectedModelsButton {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_AddSelectedModelsButton", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_CheckFollowingTasksBeRunOn {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_CheckFollowingTasksBeRunOn", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_CheckFollowingTasksRelateModel {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_CheckFollowingTasksRelateModel", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_LinkToCurrentModelButton {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_LinkToCurrentModelButton", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_NoTasksCreatedYet {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_NoTasksCreatedYet", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_NotFoundTask {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_NotFoundTask", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_TasksCreatedOtherVersions {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_TasksCreatedOtherVersions", resourceCulture);
            }
        }
        
        public static string Scheduler_SchedulerTasksListsView_TasksNotLinked_Message {
            get {
                return global::PellaTia.Resources.ResourceManager.GetString("Scheduler_SchedulerTasksListsView_TasksNotLinked_Message", resourceCulture);
            }
        }
    }
}
