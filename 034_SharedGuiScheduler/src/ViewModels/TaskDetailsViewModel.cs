/*
 * Coordinates the child view models that make up one scheduler task's details page: header, export
 * and import models and settings, clash detection, schedule and additional actions. Init must run
 * after the init-only children are set; it seeds the alias and wires child events so their errors
 * bubble up and project changes refresh sync, notification and persistent options. ViewMode
 * switches every present child between read-only View and editable Modify. StartEditing snapshots
 * a backup built from the original task, which RequestToDiscardChanges compares against to skip
 * the prompt and Restore hands back. Validation, clearing, equality and unsupported-part reporting
 * fan out to the children, and absent optional children count as valid or unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.ViewModels;
using PellaTia;
using vim;
using vim.AppOp;

namespace SharedGui.Scheduler.ViewModels;

public class TaskDetailsViewModel : BaseViewModel, INotifyDataErrorInfo
{
    /// <summary>
    /// Snapshot built from OriginalTask in StartEditing; null outside editing, so Restore then
    /// returns null and RequestToDiscardChanges cannot use it to skip the prompt.
    /// </summary>
    private TaskDetailsViewModel _backUpVm;

    /// <summary>
    /// Non-null only while the discard prompt is being shown, which lets DiscardChangesRequested
    /// and AbortDiscardChangesRequest reach it from outside.
    /// </summary>
    private ModalDialog _requestDiscardChangesDialog;

    /// <summary>
    /// Guards Init against wiring the child event handlers twice, and keeps OnViewModeUpdated from
    /// touching children before Init has run.
    /// </summary>
    private bool _initialized;
    private DetailsMode _viewMode;
    private bool _isReadOnly;
    private bool _useNewScheduler;
    
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
    
    public TaskDetailsViewModel()
    {
    }

    /// <summary>
    /// A new task with no OriginalTask is always treated as supported.
    /// </summary>
    public bool IsSupportedVersion =>
        OriginalTask == null || !OriginalTask.HasNotSupportedConfiguration();

    public string UnsupportedPartNames => GetUnsupportedPartNames();

    /// <summary>
    /// Header, schedule and additional actions are dereferenced without null checks, so they must
    /// always be set; the other children are optional. ImportSettingsVm is not consulted here.
    /// </summary>
    public bool HasErrors => TaskHeaderVm.HasErrors ||
                             (ExportModelVm?.HasErrors ?? false) ||
                             (ExportSettingsVm?.HasErrors ?? false) ||
                             (ImportModelsVm?.HasErrors ?? false) ||
                             (ClashDetectionVm?.HasErrors ?? false) ||
                             ScheduleVm.HasErrors ||
                             AdditionalActionsVm.HasErrors;

    public string TaskUuid { get; set; } = String.Empty;
    
    /// <summary>
    /// Set once at construction; Init relies on these being in place before it is called.
    /// </summary>
    public TaskHeaderViewModel TaskHeaderVm { get; init; }

    public ExportModelViewModel ExportModelVm { get; init; }

    public ImportModelsViewModel ImportModelsVm { get; init; }

    public ClashDetectionViewModel ClashDetectionVm { get; init; }

    public ExportSettingsViewModel ExportSettingsVm { get; init; }

    public ImportSettingsViewModel ImportSettingsVm { get; init; }
    
    public ScheduleViewModel ScheduleVm { get; init; }
    
    public AdditionalActionsViewModel AdditionalActionsVm { get; init; } 

    /// <summary>
    /// Handed to the header and import models in Init; replaced with a fresh export resolver when
    /// the export model is unlinked.
    /// </summary>
    public ScenesMergeResolver ScenesMergeResolver { get; set; }

    public ISchedulerTask OriginalTask { get; set; }

    public bool DiscardChangesRequested => _requestDiscardChangesDialog?.IsVisible ?? false;

    public DetailsMode ViewMode
    {
        get => _viewMode;
        set
        {
            // OnViewModeUpdated runs on every assignment, so re-setting the same mode still
            // re-pushes read-only state to the children.
            SetField(ref _viewMode, value);

            OnViewModeUpdated(value);
        }
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetField(ref _isReadOnly, value);
    }
    
    public bool UseNewScheduler
    {
        get => _useNewScheduler;
        set => SetField(ref _useNewScheduler, value);
    }

    private bool _isProjectAvailable = true;

    public bool IsProjectAvailable
    {
        get => _isProjectAvailable;
        set => SetField(ref _isProjectAvailable, value);
    }

    public void Init()
    {
        if (_initialized)
        {
            return;
        }

        // A task loaded from storage keeps its Uuid; a new task gets a fresh GUID string.
        TaskUuid = OriginalTask?.Uuid ?? Guid.NewGuid().ToString();

        // Without a stored alias, the first eight characters of the uuid are used; for a generated
        // GUID these are the hex digits before the first hyphen. A stored Uuid must therefore have
        // at least eight characters.
        TaskHeaderVm.TaskAlias = string.IsNullOrEmpty(OriginalTask?.Alias.Value)
            ? TaskUuid[..8]
            : OriginalTask.Alias.Value;
        TaskHeaderVm.DefaultAlias = TaskHeaderVm.TaskAlias;
        TaskHeaderVm.ScenesMergeResolver = ScenesMergeResolver;
        TaskHeaderVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;

        // Seeded once here from the current project; the PropertyChanged handler below keeps these
        // flags in step with later project changes.
        AdditionalActionsVm.SyncIsAllowed = TaskHeaderVm.EvvirelProjectItemProvider?.IsCloudProject ?? false;
        AdditionalActionsVm.NotificationsAreAllowed = TaskHeaderVm.EvvirelProjectItemProvider?.IsCloudProject ?? false;
        IsProjectAvailable = !(TaskHeaderVm.EvvirelProjectItemProvider?.IsUnavailable ?? false);
        
        TaskHeaderVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TaskHeaderVm.EvvirelProjectName) || 
                e.PropertyName == nameof(TaskHeaderVm.EvvirelProjectItem))
            {
                var isCloud = TaskHeaderVm.EvvirelProjectItemProvider?.IsCloudProject ?? false;
                AdditionalActionsVm.SyncIsAllowed = isCloud;
                AdditionalActionsVm.NotificationsAreAllowed = isCloud;
                IsProjectAvailable = !(TaskHeaderVm.EvvirelProjectItemProvider?.IsUnavailable ?? false);
                
                // Sync and notification choices are reset to their defaults only when the original
                // task was not already on a cloud project, which includes new tasks because null
                // is not true. This keeps the saved choices of existing cloud tasks.
                if (OriginalTask?.ProjectReference.IsCloud != true)
                {
                    AdditionalActionsVm.SyncAfterTaskRunning = isCloud && TaskDefinition.SyncProjectDefault;
                    AdditionalActionsVm.SendNotifications = isCloud && UserNotificationsView.EnabledDefault;
                    AdditionalActionsVm.FailNotificationEnabled = isCloud && UserNotificationsView.FailNotificationEnabledDefault;
                }
            }
        };

        if (ExportSettingsVm != null)
        {
            // Picking a project routes through SetPersistentAndProjectOptions, which chooses
            // export or import settings by task type and reinitializes them.
            TaskHeaderVm.EvvirelProjectSelected += TaskHeader_OnEvvirelProjectSelected;
            ExportSettingsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        }

        if (ImportSettingsVm != null)
        {
            ImportSettingsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
            TaskHeaderVm.EvvirelProjectSelected += TaskHeader_OnEvvirelProjectSelected;
        }
        
        if (ExportModelVm != null)
        {
            ExportModelVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
            TaskHeaderVm.UserWantsToChangeEvvirelProject += TaskHeaderOnUserWantsToChangeEvvirelProject;
            // Unlinking drops scene mappings and RPC providers. ExportSettingsVm is used without a
            // null check, so an export model is expected to come with export settings.
            ExportModelVm.Unlinked += (_, _) =>
            {
                ScenesMergeResolver = ScenesMergeResolver.CreateExport(null);
                TaskHeaderVm.ScenesMergeResolver = ScenesMergeResolver;
                // The public CAD id is recomputed from the header's CadId now that the linked
                // scene is gone.
                TaskHeaderVm.CadPublicId = HostApp.IdToCadOfficialName(TaskHeaderVm.CadId);
                TaskHeaderVm.RpcProvider = null;
                ExportSettingsVm.RpcProvider = null;
            };
        }

        if (ImportModelsVm != null)
        {
            ImportModelsVm.ScenesMergeResolver = ScenesMergeResolver;
            
            // On a new model selection, import settings are reapplied for the selected project
            // with reinitialize on; nothing happens while no project reference is selected.
            // ImportSettingsVm must be present alongside ImportModelsVm.
            ImportModelsVm.SelectedModels += (_, _) =>
            {
                var reference = TaskHeaderVm.EvvirelProjectItem?.Reference;
                if (reference == null)
                {
                    return;
                }
                
                ImportSettingsVm.SetPersistentAndProjectOptions(reference, GetImportExternalUuid(), true);
            };
            ImportModelsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
            ImportModelsVm.FilesErrorsResolved += SourceModelsVm_OnFilesErrorsResolved;
            ImportModelsVm.UserWantsToSelectFiles += TaskHeaderOnUserWantsToSelectFilesForImport;
            
            TaskHeaderVm.UserWantsToChangeEvvirelProject += TaskHeaderOnUserWantsToChangeEvvirelProject;
        }

        ScheduleVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        AdditionalActionsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        // Set before ViewMode so that OnViewModeUpdated gets past its guard and makes every child
        // read-only.
        _initialized = true;

        ViewMode = DetailsMode.View;
    }

    public async Task<bool> RequestToDiscardChangesAsync()
    {
        // Resumes on the UI context so the modal dialog is created and shown on the UI thread.
        await AsyncUtil.SynchronizationContextUI;
        return RequestToDiscardChanges();
    }

    /// <summary>
    /// Returns true when leaving the page may proceed: in View mode, when nothing differs from the
    /// backup, or when the user picks Discard.
    /// </summary>
    public bool RequestToDiscardChanges()
    {
        if (ViewMode == DetailsMode.View) return true;
        
        // With no backup, for example after Modify was entered through FilesErrorsResolved rather
        // than StartEditing, the prompt is always shown.
        if (_backUpVm != null && IsSameAs(_backUpVm)) return true;

        _requestDiscardChangesDialog = new ModalDialog()
        {
            Title = Resources.Scheduler_TaskDetails_DiscardChangedDialogTitle,
            InnerContent = Resources.Scheduler_TaskDetails_DiscardChangedDialogMessage,
            ButtonsType = ModalDialogButtons.ProceedAndCancel,
            ProceedButtonContent = Resources.Scheduler_TaskDetails_DiscardChangedDialogDiscardButton,
            CancelButtonContent = Resources.Scheduler_TaskDetails_DiscardChangedDialogKeepButton
        };

        // Only an explicit true from the dialog counts as discarding; false or null keeps the
        // edits.
        var result = _requestDiscardChangesDialog == null ||
                     _requestDiscardChangesDialog.ShowDialogWithOverlay(setMessageBoxResult: true) == true;
        // Cleared once the dialog returns, so DiscardChangesRequested goes back to false.
        _requestDiscardChangesDialog = null;

        return result;
    }

    /// <summary>
    /// Closes the prompt if one is open; does nothing otherwise.
    /// </summary>
    public void AbortDiscardChangesRequest()
    {
        _requestDiscardChangesDialog?.Close();
        _requestDiscardChangesDialog = null;
    }
    
    /// <summary>
    /// Every child is validated without short-circuiting, so all of them show their errors at once.
    /// Earlier errors are cleared first so that stale ones do not linger. ImportSettingsVm is not
    /// validated.
    /// </summary>
    public bool IsValid()
    {
        ClearErrors();

        var isHeaderValid = TaskHeaderVm.IsValid();
        var isSourceModelValid = ImportModelsVm?.IsValid() ?? true;
        var isExportModelValid = ExportModelVm?.IsValid() ?? true;
        var isClashDetectionValid = ClashDetectionVm?.IsValid() ?? true;
        var isExportSettingsValid = ExportSettingsVm?.IsValid() ?? true;
        var isScheduleValid = ScheduleVm.IsValid();
        var isAdditionalActionValid = AdditionalActionsVm.IsValid();

        return isHeaderValid &&
               isSourceModelValid &&
               isExportModelValid &&
               isClashDetectionValid &&
               isExportSettingsValid &&
               isScheduleValid &&
               isAdditionalActionValid;
    }

    /// <summary>
    /// Being async void, callers cannot await it: the mode switches to Modify only after the task
    /// arguments are fetched, and exceptions surface on the synchronization context. The backup
    /// reflects the stored task, not any unsaved state.
    /// </summary>
    public async void StartEditing(global::Scheduler.Library.Cache.CacheClientWorker cacheClientWorker)
    {
        ExportSettingsVm?.SetCacheClientWorker(cacheClientWorker);
        TaskHeaderVm.SetCacheClientWorker(cacheClientWorker);

        var taskDetailsViewModelArgs = await new TaskViewModel(OriginalTask).GetArgsAsync();
        _backUpVm = CreateBackUpVm(taskDetailsViewModelArgs);
        ViewMode = DetailsMode.Modify;
    }

    public void StopEditing()
    {
        // Dropping the backup makes later discard checks and Restore see no snapshot.
        _backUpVm = null;
        ViewMode = DetailsMode.View;
    }

    public TaskDetailsViewModel Restore() => _backUpVm;

    public void ClearErrors()
    {
        TaskHeaderVm.ClearErrors();
        ExportModelVm?.ClearErrors();
        ImportModelsVm?.ClearErrors();
        ClashDetectionVm?.ClearErrors();
        ExportSettingsVm?.ClearErrors();
        ImportSettingsVm?.ClearErrors();
        ScheduleVm.ClearErrors();
        AdditionalActionsVm.ClearErrors();
    }

    /// <summary>
    /// Only header, schedule and additional actions errors are returned here. Other children still
    /// raise ErrorsChanged through ErrorsVm_OnErrorsChanged, but their messages are not listed by
    /// this method.
    /// </summary>
    public IEnumerable GetErrors(string propertyName) =>
        TaskHeaderVm.GetErrors(propertyName).OfType<string>()
            .Concat(ScheduleVm.GetErrors(propertyName).OfType<string>())
            .Concat(AdditionalActionsVm.GetErrors(propertyName).OfType<string>());

    public bool IsSameAs(TaskDetailsViewModel other)
    {
        if (other == null)
            return false;

        // Runtime types must match exactly, so a derived view model never equals a base instance.
        if (GetType() != other.GetType())
            return false;

        if (ReferenceEquals(this, other))
            return true;

        var isHeaderVmSame = TaskHeaderVm.IsSameAs(other.TaskHeaderVm);
        // An optional child missing on this side counts as the same, whatever the other side
        // holds.
        var isExportModelSame = ExportModelVm?.IsSameAs(other.ExportModelVm) ?? true;
        var isSourceModelSame = ImportModelsVm?.IsSameAs(other.ImportModelsVm) ?? true;
        var isClashModelSame = ClashDetectionVm?.IsSameAs(other.ClashDetectionVm) ?? true;
        var isExportSettingsSame = ExportSettingsVm?.IsSameAs(other.ExportSettingsVm) ?? true;
        var isImportSettingsSame = ImportSettingsVm?.IsSameAs(other.ImportSettingsVm) ?? true;
        var isScheduleSame = ScheduleVm.IsSameAs(other.ScheduleVm);
        var isAdditionalActionsSame = AdditionalActionsVm.IsSameAs(other.AdditionalActionsVm);

        return isHeaderVmSame &&
               isExportModelSame &&
               isSourceModelSame &&
               isClashModelSame &&
               isExportSettingsSame &&
               isImportSettingsSame &&
               isScheduleSame &&
               isAdditionalActionsSame;
    }

    /// <summary>
    /// Task types other than Export and Import are ignored. The matching settings view model must
    /// be present for the chosen branch.
    /// </summary>
    public void SetPersistentAndProjectOptions(ralveto.ProjectReference reference, bool reinitialize)
    {
        switch (TaskHeaderVm.TaskType)
        {
            case TaskType.Export:
                ExportSettingsVm.SetPersistentAndProjectOptions(reference, GetCadExternalUuid(), reinitialize);
                break;
            case TaskType.Import:
                ImportSettingsVm.SetPersistentAndProjectOptions(reference, GetImportExternalUuid(), reinitialize);
                break;
        }
    }

    /// <summary>
    /// Looks up the export source file path in the resolver's scene mapping. It returns null when
    /// there is no resolver, no source path, or no mapping for that path, since TryGetValue leaves
    /// the output null.
    /// </summary>
    public string GetCadExternalUuid()
    {
        var cadExternalRefs = ScenesMergeResolver?.GetScenesMapping();
        var sourceModelFilePath = ExportModelVm?.SourceModel?.FilePath;

        if (cadExternalRefs == null || string.IsNullOrEmpty(sourceModelFilePath))
        {
            return null;
        }

        cadExternalRefs.TryGetValue(sourceModelFilePath, out var cadExternalRef);
        return cadExternalRef;
    }

    /// <summary>
    /// Returns the mapping of the first selected model that has one, in the order GetSelectedModels
    /// yields; null when nothing is selected or nothing matches.
    /// </summary>
    public string GetImportExternalUuid()
    {
        var importExternalRefs = ScenesMergeResolver?.GetScenesMapping();
        var selectedModels = ImportModelsVm?.GetSelectedModels();

        if (importExternalRefs == null || !(selectedModels?.Any() ?? false))
        {
            return null;
        }

        foreach (var model in selectedModels)
        {
            if (importExternalRefs.TryGetValue(model.FilePath, out var importExternalRef))
            {
                return importExternalRef;
            }
        }

        return null;
    }

    /// <summary>
    /// Virtual so a subclass can build a backup of its own type, which IsSameAs requires because it
    /// rejects mismatched runtime types.
    /// </summary>
    protected virtual TaskDetailsViewModel CreateBackUpVm(TaskDetailsViewModelArgs args) => args.Create<TaskDetailsViewModel>();

    /// <summary>
    /// Builds a comma-joined list of section titles whose settings are unsupported, for example the
    /// schedule and additional actions titles when only those two fail. It returns an empty string
    /// when all sections are supported. Import settings share the publish-settings title with
    /// export settings.
    /// </summary>
    private string GetUnsupportedPartNames()
    {
        var parts = new List<string>();

        if (ExportSettingsVm?.IsSupportedVersion == false)
        {
            parts.Add(Resources.Scheduler_PublishSettings_Header);
        }

        if (ImportModelsVm?.IsSupportedVersion == false)
        {
            parts.Add(Resources.Scheduler_ImportModels_Title);
        }

        if (ImportSettingsVm?.IsSupportedVersion == false)
        {
            parts.Add(Resources.Scheduler_PublishSettings_Header);
        }

        if (ClashDetectionVm?.IsSupportedVersion == false)
        {
            parts.Add(Resources.Scheduler_ClashDetectionSettings_Title);
        }

        if (ScheduleVm.IsSupportedVersion == false)
        {
            parts.Add(Resources.Scheduler_Schedule_Header);
        }

        if (AdditionalActionsVm.IsSupportedVersion == false)
        {
            parts.Add(Resources.Scheduler_AdditionalActions_Title);
        }

        return string.Join(Resources.Comma, parts);
    }

    /// <summary>
    /// Import and export children are updated only in pairs, when both members of the pair are
    /// present.
    /// </summary>
    private void OnViewModeUpdated(DetailsMode mode)
    {
        if (!_initialized)
        {
            return;
        }

        IsReadOnly = mode == DetailsMode.View;

        TaskHeaderVm.IsReadOnly = IsReadOnly;
        ScheduleVm.IsReadOnly = IsReadOnly;
        AdditionalActionsVm.IsReadOnly = IsReadOnly;

        if (ImportModelsVm != null && ImportSettingsVm != null)
        {
            ImportModelsVm.IsReadOnly = IsReadOnly;
            ImportSettingsVm.IsReadOnly = IsReadOnly;
        }

        if (ExportModelVm != null && ExportSettingsVm != null)
        {
            ExportModelVm.IsReadOnly = IsReadOnly;
            ExportSettingsVm.IsReadOnly = IsReadOnly;
        }

        if (ClashDetectionVm != null)
        {
            ClashDetectionVm.IsReadOnly = IsReadOnly;
        }
    }

    /// <summary>
    /// Resolving file errors jumps straight into Modify without StartEditing, so no backup exists
    /// for that editing session.
    /// </summary>
    private void SourceModelsVm_OnFilesErrorsResolved(object sender, EventArgs e)
    {
        ViewMode = DetailsMode.Modify;
    }

    /// <summary>
    /// Re-raised with this object as sender so bindings on the details page see errors from any
    /// wired child.
    /// </summary>
    private void ErrorsVm_OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
    {
        ErrorsChanged?.Invoke(this, e);
    }

    private void TaskHeader_OnEvvirelProjectSelected(object sender, amazon.lib.RevisionControl.ProjectItem item)
    {
        SetPersistentAndProjectOptions(item.Reference, true);
    }

    /// <summary>
    /// Setting Handled cancels the project change. The offline check comes first, and its dialog
    /// returns early so that at most one error is shown.
    /// </summary>
    private void TaskHeaderOnUserWantsToChangeEvvirelProject(object sender, SharedGui.Data.HandlerEventArgs e)
    {
        if (!IsOnlineForRequiredCloudProject())
        {
            ModalDialog.ShowError(
                Resources.Scheduler_TaskHeader_CannotChangeEvvirelProject_DialogTitle,
                Resources.Scheduler_TaskHeader_CantChangeCloudProjectWhileOffline);
            e.Handled = true;
            return;
        }

        if (!IsSourceModelForExportExists())
        {
            ModalDialog.ShowError(
                Resources.Scheduler_TaskHeader_CannotChangeEvvirelProject_DialogTitle,
                Resources.Scheduler_TaskHeader_CannotChangeEvvirelProject_DialogMessage);
            e.Handled = true;
        }
    }

    private void TaskHeaderOnUserWantsToSelectFilesForImport(object sender, SharedGui.Data.HandlerEventArgs e)
    {
        if (!IsOnlineForRequiredCloudProject())
        {
            ModalDialog.ShowError(
                Resources.Scheduler_ImportModels_CantAddModelsMessageHeader,
                Resources.Scheduler_ImportModels_CantAddModelsForCloudTaskWhileOffline);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only a local source model must exist on disk; a non-local source is always accepted.
    /// </summary>
    private bool IsSourceModelForExportExists()
    {
        if (ExportModelVm?.SourceModelIsLocal == true)
        {
            return ExportModelVm?.SourceModelExists == true;
        }

        return true;
    }

    /// <summary>
    /// Connectivity matters only when the header requires a cloud project; IsConnected is compared
    /// with true, so an unknown state counts as offline.
    /// </summary>
    private bool IsOnlineForRequiredCloudProject()
    {
        if (TaskHeaderVm.CloudProjectIsRequired)
        {
            return amazon.lib.Web.IsConnected == true;
        }

        return true;
    }
}
