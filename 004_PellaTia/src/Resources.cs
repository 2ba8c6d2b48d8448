/*
 * Exposes the scheduler's localized user-interface text as static, read-only string properties,
 * one property per resource key. Each getter passes its own key literal and the shared
 * resourceCulture value to ResourceManager.GetString, so every read does a lookup at that moment
 * rather than returning a stored copy. These members hold no state of their own. They depend only
 * on the class's ResourceManager and resourceCulture members, and they can be read in any order.
 * The text that comes back varies with culture, so it is for display only and never serves as a
 * key or identifier.
 */
namespace PellaTia {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resources {
        
        /// <summary>
        /// The lookup uses the string literal, not the property name. Renaming the property leaves
        /// the lookup working. Changing the literal without also changing the resource entry does
        /// not fail at compile time; the getter then returns null.
        /// </summary>
        public static string Scheduler_FilesErrors_MainCaption {
            get {
                // GetString returns null when no resource set on the culture fallback chain holds
                // this key. Callers that concatenate, measure or bind this text should therefore
                // allow for a null result.
                return ResourceManager.GetString("Scheduler_FilesErrors_MainCaption", resourceCulture);
            }
        }
        
        /// <summary>
        /// The stored text is returned exactly as written, with nothing substituted. If the entry
        /// holds a placeholder for the missing-file count, the caller must fill it, for example
        /// with string.Format.
        /// </summary>
        public static string Scheduler_FilesErrors_MissingCount {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_MissingCount", resourceCulture);
            }
        }
        
        /// <summary>
        /// Every read repeats the GetString call. ResourceManager caches the resource sets it has
        /// loaded, so only the first read for a culture pays the loading cost. Later reads are
        /// dictionary lookups, which makes reading the property in a loop cheap.
        /// </summary>
        public static string Scheduler_FilesErrors_RemovedFromTaskMessage {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_RemovedFromTaskMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key and Scheduler_FilesErrors_SelectFolderButton below are separate entries.
        /// Nothing in this class chooses between the two labels; whichever code reads them decides
        /// which one a button shows.
        /// </summary>
        public static string Scheduler_FilesErrors_SelectAnotherFolderButton {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_SelectAnotherFolderButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like every member here, this property is static and has no setter. Code cannot replace
        /// the text through this class; changing it means editing the resource entry stored under
        /// the key.
        /// </summary>
        public static string Scheduler_FilesErrors_SelectFolderButton {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_SelectFolderButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// GetString matches keys case-sensitively unless the ResourceManager's IgnoreCase flag is
        /// set. The literal must match the entry's casing as well as its spelling.
        /// </summary>
        public static string Scheduler_FilesErrors_SelectNewFolderDialogName {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrors_SelectNewFolderDialogName", resourceCulture);
            }
        }
        
        /// <summary>
        /// The four table-header properties that start here are independent lookups. Their order in
        /// this class has no link to any column order, so moving them changes nothing at run time.
        /// </summary>
        public static string Scheduler_FilesErrorsTable_FilesStatusColumn {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrorsTable_FilesStatusColumn", resourceCulture);
            }
        }
        
        /// <summary>
        /// Strings in .NET are immutable. A caller that trims or edits the returned header gets a
        /// new string, and later reads of this property still return the stored text.
        /// </summary>
        public static string Scheduler_FilesErrorsTable_MissingFilesColumn {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrorsTable_MissingFilesColumn", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_FilesErrorsTable_NewPathColumn and Scheduler_FilesErrorsTable_OldPathColumn
        /// are looked up separately. If one key is absent from the resources, only that header
        /// comes back null and the other still resolves.
        /// </summary>
        public static string Scheduler_FilesErrorsTable_NewPathColumn {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrorsTable_NewPathColumn", resourceCulture);
            }
        }
        
        public static string Scheduler_FilesErrorsTable_OldPathColumn {
            get {
                return ResourceManager.GetString("Scheduler_FilesErrorsTable_OldPathColumn", resourceCulture);
            }
        }
        
        /// <summary>
        /// The brace layout here differs from the members above, but the behavior is the same: one
        /// GetString call with the key literal and resourceCulture, and no other logic.
        /// </summary>
        public static string Scheduler_Filter_Alerts_HasErrors
        {
            get
            {
                // When resourceCulture is null, GetString uses the current UI culture of the
                // calling thread. Two threads with different UI cultures can then receive
                // different text from the same property.
                return ResourceManager.GetString("Scheduler_Filter_Alerts_HasErrors", resourceCulture);
            }
        }

        /// <summary>
        /// The alert filter options here return display text that changes with the language. Code
        /// that compares a selected filter against these strings would stop matching once the
        /// culture changes, so any comparison should rely on a separate value.
        /// </summary>
        public static string Scheduler_Filter_Alerts_HasWarnings
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Filter_Alerts_HasWarnings", resourceCulture);
            }
        }

        /// <summary>
        /// For a specific culture such as fr-CA, GetString first tries that culture's resources,
        /// then the neutral fr resources, then the default resources. It stops at the first set
        /// that holds the key, so a partial translation falls back per key.
        /// </summary>
        public static string Scheduler_Filter_Alerts_None
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Filter_Alerts_None", resourceCulture);
            }
        }

        /// <summary>
        /// A new entry needs two things: a resource under the exact key, and a property here whose
        /// literal matches it. If the property exists without the resource, reading it yields null.
        /// </summary>
        public static string Scheduler_Filter_AlertsLabel
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Filter_AlertsLabel", resourceCulture);
            }
        }

        /// <summary>
        /// GetString may be called from any thread. The culture it resolves for each call depends
        /// on the arguments and thread described above, not on which window or control makes the
        /// read.
        /// </summary>
        public static string Scheduler_Filter_ProjectLabel {
            get {
                return ResourceManager.GetString("Scheduler_Filter_ProjectLabel", resourceCulture);
            }
        }
        
        /// <summary>
        /// If the ResourceManager cannot locate any usable resource set, not even the default one,
        /// GetString throws MissingManifestResourceException instead of returning null. That
        /// exception surfaces from this getter.
        /// </summary>
        public static string Scheduler_Filter_StatusLabel
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Filter_StatusLabel", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_Filter_TaskTypeLabel is a plain label lookup like its neighbors. It performs
        /// no formatting and carries no task-type data.
        /// </summary>
        public static string Scheduler_Filter_TaskTypeLabel
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Filter_TaskTypeLabel", resourceCulture);
            }
        }
        
        /// <summary>
        /// The getter does nothing beyond the resource lookup. It does not query or check any
        /// access rights; it only returns the text stored under this key.
        /// </summary>
        public static string Scheduler_GettingProjectAccessRights
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GettingProjectAccessRights", resourceCulture);
            }
        }
        
        /// <summary>
        /// This returns a caption only. No machine name is read or combined into the result here.
        /// </summary>
        public static string Scheduler_GlobalSettings_ComputerName
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_ComputerName", resourceCulture);
            }
        }
        
        /// <summary>
        /// The text comes back raw. If the entry holds placeholders for a current value and a
        /// default value, the caller supplies both, in the order the stored text expects.
        /// </summary>
        public static string Scheduler_GlobalSettings_CurrentAndDefaultValues
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_CurrentAndDefaultValues", resourceCulture);
            }
        }
        
        /// <summary>
        /// The enqueued-time and run-time check-box captions are two unrelated keys. Editing one
        /// entry does not change the other's text.
        /// </summary>
        public static string Scheduler_GlobalSettings_EnqueuedTimeLimitCheckBox
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_EnqueuedTimeLimitCheckBox", resourceCulture);
            }
        }
        
        /// <summary>
        /// No validation happens in this class. It only supplies this message and
        /// Scheduler_GlobalSettings_EnterTimeoutError below; the check that decides which of the
        /// two to show is made by the code that reads them.
        /// </summary>
        public static string Scheduler_GlobalSettings_EnterNonzeroTimeoutError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_EnterNonzeroTimeoutError", resourceCulture);
            }
        }
        
        public static string Scheduler_GlobalSettings_EnterTimeoutError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_EnterTimeoutError", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_GlobalSettings_MigrateMessageBox and
        /// Scheduler_GlobalSettings_MigrateTasksButton are independent keys, even though their
        /// names pair them. A missing translation for one falls back on its own.
        /// </summary>
        public static string Scheduler_GlobalSettings_MigrateMessageBox
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_MigrateMessageBox", resourceCulture);
            }
        }
        
        public static string Scheduler_GlobalSettings_MigrateTasksButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_MigrateTasksButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// Reading this label has no side effect. No revert or switch is started from here; the
        /// getter only returns stored text.
        /// </summary>
        public static string Scheduler_GlobalSettings_RevertToOldButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_RevertToOldButton", resourceCulture);
            }
        }
        
        public static string Scheduler_GlobalSettings_RunTimeLimitCheckBox
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_RunTimeLimitCheckBox", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key differs from Scheduler_Plugin_Scheduler_GlobalSettingsModifiedMessage further
        /// down. The two are separate entries, so updating the wording of one leaves the other
        /// unchanged.
        /// </summary>
        public static string Scheduler_GlobalSettings_SettingsModifiedMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_SettingsModifiedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// The four switch keys that start here form two button/message-box pairs, one pair for
        /// each direction. Each is fetched on its own call, so a caller needing a matched pair
        /// makes two reads.
        /// </summary>
        public static string Scheduler_GlobalSettings_SwitchToNewSchedulerButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_SwitchToNewSchedulerButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// Reads of this message and of the button caption above can resolve against different
        /// cultures. That happens when the thread's UI culture changes between the two reads and
        /// resourceCulture is null.
        /// </summary>
        public static string Scheduler_GlobalSettings_SwitchToNewSchedulerMessageBox
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_SwitchToNewSchedulerMessageBox", resourceCulture);
            }
        }
        
        public static string Scheduler_GlobalSettings_SwitchToOldSchedulerButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_SwitchToOldSchedulerButton", resourceCulture);
            }
        }
        
        public static string Scheduler_GlobalSettings_SwitchToOldSchedulerMessageBox
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_SwitchToOldSchedulerMessageBox", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_GlobalSettings_TimeLimitsDescription and
        /// Scheduler_GlobalSettings_TimeLimitsHeader are separate lookups. This class sets no
        /// length rule for either, and a long description is returned unshortened.
        /// </summary>
        public static string Scheduler_GlobalSettings_TimeLimitsDescription
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_TimeLimitsDescription", resourceCulture);
            }
        }
        
        public static string Scheduler_GlobalSettings_TimeLimitsHeader
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_TimeLimitsHeader", resourceCulture);
            }
        }
        
        /// <summary>
        /// The title is looked up on each access. A window that reads it only once at creation
        /// keeps the old text after a culture change until it reads the property again.
        /// </summary>
        public static string Scheduler_GlobalSettings_Title
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettings_Title", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key is GlobalSettingsModifiedTitle with no separator after GlobalSettings, unlike
        /// the Scheduler_GlobalSettings_ entries above. Code that builds keys by joining that
        /// prefix with a suffix would not find this one.
        /// </summary>
        public static string Scheduler_GlobalSettingsModifiedTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GlobalSettingsModifiedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_GoToTaskButton returns only the caption. Nothing here knows which task the
        /// button leads to.
        /// </summary>
        public static string Scheduler_GoToTaskButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_GoToTaskButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_Import_SomeFilesNotFound and Scheduler_Import_SourceFilesNotFound are separate
        /// messages. No count or file list is passed in, so this class never chooses between them.
        /// </summary>
        public static string Scheduler_Import_SomeFilesNotFound
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Import_SomeFilesNotFound", resourceCulture);
            }
        }
        
        public static string Scheduler_Import_SourceFilesNotFound
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Import_SourceFilesNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        /// The singular and plural forms are two distinct keys, this one and
        /// Scheduler_ImportErrorControl_FilesHaveErrors next. No pluralization happens here; the
        /// caller picks the key that fits its count.
        /// </summary>
        public static string Scheduler_ImportErrorControl_FileHasErrors
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportErrorControl_FileHasErrors", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportErrorControl_FilesHaveErrors
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportErrorControl_FilesHaveErrors", resourceCulture);
            }
        }
        
        /// <summary>
        /// The multiple-task title comes first here and the single-task title follows. Their order
        /// in this class has no effect, and each resolves independently.
        /// </summary>
        public static string Scheduler_ImportFailedTitle_MultipleTasks
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportFailedTitle_MultipleTasks", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportFailedTitle_SingleTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportFailedTitle_SingleTask", resourceCulture);
            }
        }
        
        /// <summary>
        /// A tooltip read this way is fixed at the moment of the read. A control that caches it
        /// does not see later culture changes.
        /// </summary>
        public static string Scheduler_ImportFromFileButton_Tooltip
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportFromFileButton_Tooltip", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Warning and Error suffixes in these four FileTreeNode keys appear only in their
        /// names. Every getter returns an ordinary string, so severity is not carried by the value
        /// that comes back.
        /// </summary>
        public static string Scheduler_ImportModel_FileTreeNodeDirectoryDuplicateFileWarning
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModel_FileTreeNodeDirectoryDuplicateFileWarning", resourceCulture);
            }
        }
        
        /// <summary>
        /// The directory-missing error has no directory path filled in. Any path shown with it has
        /// to be added by the caller.
        /// </summary>
        public static string Scheduler_ImportModel_FileTreeNodeDirectoryMissingError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModel_FileTreeNodeDirectoryMissingError", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportModel_FileTreeNodeDuplicateFileWarning
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModel_FileTreeNodeDuplicateFileWarning", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportModel_FileTreeNodeFileNotFoundError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModel_FileTreeNodeFileNotFoundError", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_ImportModels_AddModelsButton is a caption lookup with no state. Reading it
        /// twice in a row returns equal text while the culture stays the same.
        /// </summary>
        public static string Scheduler_ImportModels_AddModelsButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_AddModelsButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// This getter does not check connectivity or task type. It returns the same text whether
        /// the program is online or offline.
        /// </summary>
        public static string Scheduler_ImportModels_CantAddModelsForCloudTaskWhileOffline
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_CantAddModelsForCloudTaskWhileOffline", resourceCulture);
            }
        }
        
        /// <summary>
        /// Header and body messages in this group are separate entries. A dialog that needs both
        /// performs two lookups.
        /// </summary>
        public static string Scheduler_ImportModels_CantAddModelsMessageHeader
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_CantAddModelsMessageHeader", resourceCulture);
            }
        }
        
        /// <summary>
        /// The duplicated-file-names message is returned without any file names. The caller inserts
        /// them if the stored text expects them.
        /// </summary>
        public static string Scheduler_ImportModels_DuplicatedFileNamesMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_DuplicatedFileNamesMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportModels_FileNotFoundMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_FileNotFoundMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_ImportModels_ImportHeader resolves through the same culture fallback as every
        /// other member. A culture that lacks this entry receives the default text instead of null,
        /// as long as the default resources hold it.
        /// </summary>
        public static string Scheduler_ImportModels_ImportHeader
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_ImportHeader", resourceCulture);
            }
        }
        
        /// <summary>
        /// This message is plain text. It does not inspect any file tree to decide whether it
        /// applies.
        /// </summary>
        public static string Scheduler_ImportModels_NoFilesFoundInTreeMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_NoFilesFoundInTreeMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportModels_ResolveErrorsButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_ResolveErrorsButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// The key is spelled Diloag, both here and in the title key below. The literal must match
        /// the resource entry letter for letter, so correcting the spelling in only one place turns
        /// the result into null.
        /// </summary>
        public static string Scheduler_ImportModels_SelectFileFormatDiloagHelpText
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_SelectFileFormatDiloagHelpText", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportModels_SelectFileFormatDiloagTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_SelectFileFormatDiloagTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_ImportModels_SelectSourceFilesError is a single lookup. Nothing is checked
        /// about the selected files before the text is returned.
        /// </summary>
        public static string Scheduler_ImportModels_SelectSourceFilesError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_SelectSourceFilesError", resourceCulture);
            }
        }
        
        /// <summary>
        /// Any list of supported formats inside this message is whatever the resource entry holds.
        /// The getter does not build it from a set of file types.
        /// </summary>
        public static string Scheduler_ImportModels_SupportedImportModelsMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_SupportedImportModelsMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportModels_Title
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportModels_Title", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_ImportTask and Scheduler_ImportTasks, two members down, differ only by a final
        /// s. Mixing them up still compiles and resolves, so only the displayed text shows the
        /// mistake.
        /// </summary>
        public static string Scheduler_ImportTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportTask", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportTaskButton_Tooltip
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportTaskButton_Tooltip", resourceCulture);
            }
        }
        
        public static string Scheduler_ImportTasks
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ImportTasks", resourceCulture);
            }
        }
        
        /// <summary>
        /// The LastRunFailed keys and the LastRunHasErrors keys below form two parallel sets of
        /// three: empty-project message, dialog title and error message. All six are independent
        /// entries.
        /// </summary>
        public static string Scheduler_LastRunFailed_EmptyProjectErrorMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LastRunFailed_EmptyProjectErrorMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_LastRunFailed_ErrorDialogTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LastRunFailed_ErrorDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// The error message is returned without any task name or error detail. The caller supplies
        /// those if the stored text has placeholders for them.
        /// </summary>
        public static string Scheduler_LastRunFailed_ErrorMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LastRunFailed_ErrorMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_LastRunHasErrors_EmptyProjectErrorMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LastRunHasErrors_EmptyProjectErrorMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_LastRunHasErrors_ErrorDialogTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LastRunHasErrors_ErrorDialogTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_LastRunHasErrors_ErrorMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LastRunHasErrors_ErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_LinkTaskToCurrentModelFromPlugin_ErrorDialogTitle is a dialog title lookup
        /// only. No linking or error handling is done by reading it.
        /// </summary>
        public static string Scheduler_LinkTaskToCurrentModelFromPlugin_ErrorDialogTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LinkTaskToCurrentModelFromPlugin_ErrorDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// The LodingCadError keys must keep this exact spelling to match their entries. Each
        /// _Description key is a separate lookup from its short key, so a dialog showing both reads
        /// two properties.
        /// </summary>
        public static string Scheduler_LodingCadError_OpenScene
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LodingCadError_OpenScene", resourceCulture);
            }
        }
        
        public static string Scheduler_LodingCadError_OpenScene_Description
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LodingCadError_OpenScene_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_LodingCadError_Timeout returns text with no timeout value filled in. Any
        /// duration has to be formatted by the caller.
        /// </summary>
        public static string Scheduler_LodingCadError_Timeout
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LodingCadError_Timeout", resourceCulture);
            }
        }
        
        public static string Scheduler_LodingCadError_Timeout_Description
        {
            get
            {
                return ResourceManager.GetString("Scheduler_LodingCadError_Timeout_Description", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_Log returns a short label like the others. It writes nothing and reads no log.
        /// </summary>
        public static string Scheduler_Log
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Log", resourceCulture);
            }
        }
        
        /// <summary>
        /// Three main-window titles start here, one plain and two with suffixes. Each is a separate
        /// key, and this class does not decide which window uses which.
        /// </summary>
        public static string Scheduler_MainWindow_Title
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MainWindow_Title", resourceCulture);
            }
        }

        public static string Scheduler_MainWindow_Title_Plugins
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MainWindow_Title_Plugins", resourceCulture);
            }
        }

        public static string Scheduler_MainWindow_Title_Viewer
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MainWindow_Title_Viewer", resourceCulture);
            }
        }
        
        /// <summary>
        /// The single-item and general export error titles are separate keys. Nothing here picks
        /// between them; the choice is made where they are read.
        /// </summary>
        public static string Scheduler_MasterTableViewModel_ExportErrorSingleTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MasterTableViewModel_ExportErrorSingleTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_MasterTableViewModel_ExportErrorTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MasterTableViewModel_ExportErrorTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_MasterTableViewModel_ImportTasksHaveErrors is fetched on each access. No task
        /// data is attached to it.
        /// </summary>
        public static string Scheduler_MasterTableViewModel_ImportTasksHaveErrors
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MasterTableViewModel_ImportTasksHaveErrors", resourceCulture);
            }
        }
        
        /// <summary>
        /// The MatchingAndMergindScenes keys must keep the Mergind spelling to match their entries.
        /// A spelling change in the literal alone makes these getters return null.
        /// </summary>
        public static string Scheduler_MatchingAndMergindScenes_CannotOpenProject
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MatchingAndMergindScenes_CannotOpenProject", resourceCulture);
            }
        }
        
        public static string Scheduler_MatchingAndMergindScenes_CannotPublishToProject
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MatchingAndMergindScenes_CannotPublishToProject", resourceCulture);
            }
        }
        
        /// <summary>
        /// The getter does not test whether the program is offline. It only returns the message
        /// stored for that case.
        /// </summary>
        public static string Scheduler_MatchingAndMergindScenes_CantPublishOffline
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MatchingAndMergindScenes_CantPublishOffline", resourceCulture);
            }
        }
        
        public static string Scheduler_MatchingAndMergindScenes_OpenProjectError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MatchingAndMergindScenes_OpenProjectError", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_MergeModelsDialog_AddAsNew is a caption lookup with no merge logic behind it.
        /// </summary>
        public static string Scheduler_MergeModelsDialog_AddAsNew
        {
            get
            {
                return ResourceManager.GetString("Scheduler_MergeModelsDialog_AddAsNew", resourceCulture);
            }
        }
        
        /// <summary>
        /// The two migration keys here return task-type display text. They do not create or migrate
        /// any task.
        /// </summary>
        public static string Scheduler_Migration_ImportTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Migration_ImportTask", resourceCulture);
            }
        }
        
        public static string Scheduler_Migration_PublishTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Migration_PublishTask", resourceCulture);
            }
        }
        
        /// <summary>
        /// The seven modal-dialog button captions that start here each resolve on their own. A
        /// dialog showing three buttons therefore makes three lookups, all cheap once the resource
        /// set is cached.
        /// </summary>
        public static string Scheduler_ModalDialog_Button_Migrate
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Button_Migrate", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Button_SelectFile
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Button_SelectFile", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Button_SelectFolder
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Button_SelectFolder", resourceCulture);
            }
        }
        
        /// <summary>
        /// Skip and its variants SkipBackup, SkipMigrate and SkipRestore are four separate keys.
        /// The text for one does not fall back to another; a missing variant resolves along its own
        /// culture chain only.
        /// </summary>
        public static string Scheduler_ModalDialog_Button_Skip
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Button_Skip", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Button_SkipBackup
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Button_SkipBackup", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Button_SkipMigrate
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Button_SkipMigrate", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Button_SkipRestore
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Button_SkipRestore", resourceCulture);
            }
        }
        
        /// <summary>
        /// The loader keys pair a message with titles for the restore and migrate cases. Each read
        /// is independent, and none of them starts or reports any progress.
        /// </summary>
        public static string Scheduler_ModalDialog_Loader_Message_Restore
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Loader_Message_Restore", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Loader_Title_Migrate
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Loader_Title_Migrate", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Loader_Title_Restore
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Loader_Title_Restore", resourceCulture);
            }
        }
        
        /// <summary>
        /// Backup, migrate, restore, revert and upgrade messages are distinct entries. A change to
        /// one wording does not affect the others.
        /// </summary>
        public static string Scheduler_ModalDialog_Message_BackUp
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_BackUp", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Message_BackUpFromNewScheduler
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_BackUpFromNewScheduler", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Message_Migrate
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_Migrate", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Message_MigrateSucceed
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_MigrateSucceed", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_ModalDialog_Message_PleaseWait is returned as stored. Nothing here delays,
        /// waits or tracks time.
        /// </summary>
        public static string Scheduler_ModalDialog_Message_PleaseWait
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_PleaseWait", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Message_Restore
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_Restore", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Message_RevertSucceed
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_RevertSucceed", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Message_UpgradeSucceed
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Message_UpgradeSucceed", resourceCulture);
            }
        }
        
        /// <summary>
        /// The MessageBox variant of the revert-succeeded text is a different key from
        /// Scheduler_ModalDialog_Message_RevertSucceed above. The two can hold different wording.
        /// </summary>
        public static string Scheduler_ModalDialog_MessageBox_RevertSucceed
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_MessageBox_RevertSucceed", resourceCulture);
            }
        }
        
        /// <summary>
        /// Warning shown in a message box inside the restore-from-backup dialog.
        /// </summary>
        public static string Scheduler_ModalDialog_MessageBox_Restore
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_MessageBox_Restore", resourceCulture);
            }
        }
        
        /// <summary>
        /// The modal-dialog titles from here on pair with the message keys above by name only. This
        /// class enforces no matching between a title and its message.
        /// </summary>
        public static string Scheduler_ModalDialog_Title_BackUp
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Title_BackUp", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Title_Migrate
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Title_Migrate", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Title_MigrateSucceed
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Title_MigrateSucceed", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Title_Restore
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Title_Restore", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Title_RevertSucceed
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Title_RevertSucceed", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Title_UpgradeSucceed
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Title_UpgradeSucceed", resourceCulture);
            }
        }
        
        public static string Scheduler_ModalDialog_Title_Upgrading
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_Title_Upgrading", resourceCulture);
            }
        }
        
        /// <summary>
        /// The warning for backing up from the new scheduler is a separate key from the plain
        /// message of that name above. A dialog that shows both reads two properties.
        /// </summary>
        public static string Scheduler_ModalDialog_WarningMessage_BackUpFromNewScheduler
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModalDialog_WarningMessage_BackUpFromNewScheduler", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Diffrent spelling in these two keys must match the resource entries exactly, or the
        /// getters return null.
        /// </summary>
        public static string Scheduler_Model_DiffrentCadError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Model_DiffrentCadError", resourceCulture);
            }
        }
        
        public static string Scheduler_Model_DiffrentModelAndCadError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Model_DiffrentModelAndCadError", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_Model_UnexpectedError returns fixed text with no exception detail attached.
        /// Any detail has to be appended by the caller.
        /// </summary>
        public static string Scheduler_Model_UnexpectedError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Model_UnexpectedError", resourceCulture);
            }
        }
        
        /// <summary>
        /// The imported, partially published and published results are three separate keys. No
        /// result state is computed here.
        /// </summary>
        public static string Scheduler_ModelImported
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModelImported", resourceCulture);
            }
        }
        
        public static string Scheduler_ModelPartiallyPublished
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModelPartiallyPublished", resourceCulture);
            }
        }
        
        public static string Scheduler_ModelPublished
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ModelPublished", resourceCulture);
            }
        }
        
        public static string Scheduler_NewTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_NewTask", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_NextTimeIsUnavailable returns only the text. No schedule is consulted to
        /// decide whether a next time exists.
        /// </summary>
        public static string Scheduler_NextTimeIsUnavailable
        {
            get
            {
                return ResourceManager.GetString("Scheduler_NextTimeIsUnavailable", resourceCulture);
            }
        }
        
        /// <summary>
        /// This message does not receive the task type's name. If its text has a placeholder for
        /// one, the caller fills it.
        /// </summary>
        public static string Scheduler_NotImplementTaskType
        {
            get
            {
                return ResourceManager.GetString("Scheduler_NotImplementTaskType", resourceCulture);
            }
        }
        
        /// <summary>
        /// Reading Scheduler_NotLoggedin does not check login state. The text comes back the same
        /// whether or not anyone is signed in.
        /// </summary>
        public static string Scheduler_NotLoggedin
        {
            get
            {
                return ResourceManager.GetString("Scheduler_NotLoggedin", resourceCulture);
            }
        }
        
        /// <summary>
        /// The number of deleted tasks is not part of the lookup. A caller reporting, say, 3
        /// deleted tasks formats the returned text with that count itself.
        /// </summary>
        public static string Scheduler_NTasksDeleted_ToastNotification
        {
            get
            {
                return ResourceManager.GetString("Scheduler_NTasksDeleted_ToastNotification", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_OfflineMessage is fetched on each access. Connectivity is never tested in this
        /// class.
        /// </summary>
        public static string Scheduler_OfflineMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_OfflineMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// The caption and the _Message text for opening the new scheduler from the old one are
        /// separate entries, and each is read on its own.
        /// </summary>
        public static string Scheduler_Old_OpenNewEvvirelScheduler
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Old_OpenNewEvvirelScheduler", resourceCulture);
            }
        }
        
        public static string Scheduler_Old_OpenNewEvvirelScheduler_Message
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Old_OpenNewEvvirelScheduler_Message", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_OnTime is a display label. Comparing against it to decide scheduling state
        /// would break once the culture changes.
        /// </summary>
        public static string Scheduler_OnTime
        {
            get
            {
                return ResourceManager.GetString("Scheduler_OnTime", resourceCulture);
            }
        }
        
        /// <summary>
        /// The filter text is returned as stored. If it is assigned to a file dialog's Filter
        /// property, the entry must already be in that property's description and pattern form,
        /// because nothing here builds it.
        /// </summary>
        public static string Scheduler_OpenFileDialog_Filter_BAKFile
        {
            get
            {
                return ResourceManager.GetString("Scheduler_OpenFileDialog_Filter_BAKFile", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_OpenSceneStep_ErrorMatchModelAndEvvirelProject is a lookup with no matching
        /// logic. Any model or project names have to be added by the caller.
        /// </summary>
        public static string Scheduler_OpenSceneStep_ErrorMatchModelAndEvvirelProject
        {
            get
            {
                return ResourceManager.GetString("Scheduler_OpenSceneStep_ErrorMatchModelAndEvvirelProject", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_OpenViewerButton returns a caption only. Reading it opens nothing.
        /// </summary>
        public static string Scheduler_OpenViewerButton
        {
            get
            {
                return ResourceManager.GetString("Scheduler_OpenViewerButton", resourceCulture);
            }
        }
        
        /// <summary>
        /// The empty-list texts for the current model and for selected models come as separate
        /// content and title keys. A message box needs two reads, one for each part.
        /// </summary>
        public static string Scheduler_Plugin_EmptyTasksListCaption
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Plugin_EmptyTasksListCaption", resourceCulture);
            }
        }
        
        public static string Scheduler_Plugin_EmptyTasksListForCurrentModel_MessageBoxContent
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Plugin_EmptyTasksListForCurrentModel_MessageBoxContent", resourceCulture);
            }
        }
        
        public static string Scheduler_Plugin_EmptyTasksListForCurrentModel_MessageBoxTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Plugin_EmptyTasksListForCurrentModel_MessageBoxTitle", resourceCulture);
            }
        }
        
        public static string Scheduler_Plugin_EmptyTasksListForSelectedModels_MessageBoxContent
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Plugin_EmptyTasksListForSelectedModels_MessageBoxContent", resourceCulture);
            }
        }
        
        public static string Scheduler_Plugin_EmptyTasksListForSelectedModels_MessageBoxTitle
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Plugin_EmptyTasksListForSelectedModels_MessageBoxTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_Plugin_FilesFormat returns whatever the entry holds. If that is a format
        /// string, its arguments come from the caller.
        /// </summary>
        public static string Scheduler_Plugin_FilesFormat {
            get {
                return ResourceManager.GetString("Scheduler_Plugin_FilesFormat", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_Plugin_HaveTasksMigrate and Scheduler_Plugin_OpenEvvirelScheduler are plain
        /// text lookups. Neither starts a migration or opens any window.
        /// </summary>
        public static string Scheduler_Plugin_HaveTasksMigrate {
            get {
                return ResourceManager.GetString("Scheduler_Plugin_HaveTasksMigrate", resourceCulture);
            }
        }
        
        public static string Scheduler_Plugin_OpenEvvirelScheduler {
            get {
                return ResourceManager.GetString("Scheduler_Plugin_OpenEvvirelScheduler", resourceCulture);
            }
        }
        
        /// <summary>
        /// This plugin key holds its own settings-modified message, separate from
        /// Scheduler_GlobalSettings_SettingsModifiedMessage. The two are edited and translated
        /// independently.
        /// </summary>
        public static string Scheduler_Plugin_Scheduler_GlobalSettingsModifiedMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_Plugin_Scheduler_GlobalSettingsModifiedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        /// The task-has-errors text and the view-details caption are separate entries. They are
        /// typically read together, but each resolves on its own.
        /// </summary>
        public static string Scheduler_Plugin_SchedulerTaskDetailsControl_TaskHasErrors {
            get {
                return ResourceManager.GetString("Scheduler_Plugin_SchedulerTaskDetailsControl_TaskHasErrors", resourceCulture);
            }
        }
        
        public static string Scheduler_Plugin_SchedulerTaskDetailsControl_ViewDetails {
            get {
                return ResourceManager.GetString("Scheduler_Plugin_SchedulerTaskDetailsControl_ViewDetails", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_PM follows the same single-lookup pattern as every other member here.
        /// </summary>
        public static string Scheduler_PM {
            get {
                return ResourceManager.GetString("Scheduler_PM", resourceCulture);
            }
        }
        
        /// <summary>
        /// The popup-with-timeout keys supply captions and messages only. No countdown, timer or
        /// cancellation logic runs in these getters.
        /// </summary>
        public static string Scheduler_PopupWithTimeout_CancelTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_PopupWithTimeout_CancelTask", resourceCulture);
            }
        }
        
        public static string Scheduler_PopupWithTimeout_ClashDetection_ViewerIsNotInWhiteListState
        {
            get
            {
                return ResourceManager.GetString("Scheduler_PopupWithTimeout_ClashDetection_ViewerIsNotInWhiteListState", resourceCulture);
            }
        }
        
        public static string Scheduler_PopupWithTimeout_ConfirmCancelMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_PopupWithTimeout_ConfirmCancelMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_PopupWithTimeout_KeepTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_PopupWithTimeout_KeepTask", resourceCulture);
            }
        }
        
        /// <summary>
        /// The remaining time is not passed in. A caller showing, for example, 30 seconds left
        /// formats the returned text with that value on each update, rereading the property or
        /// reusing a stored copy.
        /// </summary>
        public static string Scheduler_PopupWithTimeout_TaskWillFailIn
        {
            get
            {
                return ResourceManager.GetString("Scheduler_PopupWithTimeout_TaskWillFailIn", resourceCulture);
            }
        }
        
        public static string Scheduler_PopupWithTimeout_Title
        {
            get
            {
                return ResourceManager.GetString("Scheduler_PopupWithTimeout_Title", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_ProductName is looked up like any other entry. It may differ by culture if the
        /// resources hold localized names.
        /// </summary>
        public static string Scheduler_ProductName
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ProductName", resourceCulture);
            }
        }
        
        /// <summary>
        /// The progress-popup cancel caption is a different key from
        /// Scheduler_PopupWithTimeout_CancelTask above. Both can exist with different wording.
        /// </summary>
        public static string Scheduler_ProgressPopup_CancelTask
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ProgressPopup_CancelTask", resourceCulture);
            }
        }
        
        /// <summary>
        /// The clash-detection, export and import progress messages are three separate entries. The
        /// caller chooses one according to the operation it runs.
        /// </summary>
        public static string Scheduler_ProgressPopup_ClashDetectionMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ProgressPopup_ClashDetectionMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_ProgressPopup_ExportMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ProgressPopup_ExportMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_ProgressPopup_ImportMessage
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ProgressPopup_ImportMessage", resourceCulture);
            }
        }
        
        public static string Scheduler_ProgressPopup_Title
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ProgressPopup_Title", resourceCulture);
            }
        }
        
        /// <summary>
        /// Scheduler_ProjectIsLockedError returns only the message. It does not test whether the
        /// project is locked, and it returns null if the key has no entry.
        /// </summary>
        public static string Scheduler_ProjectIsLockedError
        {
            get
            {
                return ResourceManager.GetString("Scheduler_ProjectIsLockedError", resourceCulture);
            }
        }
    }
}
