/*
 * Holds the header of a scheduler task (type, name, alias, UUID, CAD id and the chosen project)
 * for the GUI to bind to, and checks name, alias and project name through an ErrorsViewModel whose
 * results it reports via INotifyDataErrorInfo. ChangeEvvirelProjectCommand runs
 * SelectEvvirelProjectAsync, which stops if an export task's CAD already has a running task run,
 * then lets a UserWantsToChangeEvvirelProject subscriber take over, and otherwise opens the
 * projects window. For Export and Import it repeats project selection and scene matching through
 * ScenesMergeResolver while matching asks for another project; other types only check that the
 * project is active and EvvirelPlus-enabled. The chosen project is wrapped in a new
 * ProjectItemProvider, and that provider's load callback fills EvvirelProjectName.
 * ScenesMergeResolver must be set before an Export or Import selection, while a null RpcProvider
 * or cache worker only skips the step that uses it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SharedGui.Commands.Async;
using SharedGui.Extensions;
using SharedGui.ViewModels;
using vim;
using static vim.AppOp.AsyncUtil;
using vim.AppOp;
using System.Windows;
using amazon.lib;
using SharedGui.Scheduler.Extensions;
using static amazon.lib.RevisionControl;
using PellaTia;
using Scheduler.Library.Cache;
using Scheduler.Library.Tasks.ScenesMerge;
using Scheduler.Proto;
using SharedGui.CustomControls;
using SharedGui.Data;
using SharedGui.Helpers;
using SharedGui.Windows;
using static Scheduler.Library.Tasks.ScenesMerge.MatchSceneAndMergeLogic;

namespace SharedGui.Scheduler.ViewModels
{
    /// <summary>
    /// Validation errors live in _errorsVm, and each validated setter stores its value even when it
    /// is invalid.
    /// </summary>
    public class TaskHeaderViewModel : BaseViewModel, INotifyDataErrorInfo
    {
        public bool IsSupportedVersion { get; init; } = true;
        /// <summary>
        /// Created in the constructor with this view model as owner; its ErrorsChanged is re-raised
        /// as this class's ErrorsChanged.
        /// </summary>
        private readonly ErrorsViewModel _errorsVm;

        private TaskType _taskType = TaskType.Import;
        private string _taskName = string.Empty;
        private string _taskUuid = string.Empty;
        private string _taskAlias = string.Empty;
        private CacheClientWorker _cacheClientWorker;

        public event EventHandler<ScenesMatchResult> ScenesMatched;
        public event EventHandler<HandlerEventArgs> UserWantsToChangeEvvirelProject;

        /// <summary>
        /// Set from the first non-null provider only (the ??= in the provider setter), so later
        /// project changes never alter it; CloudProjectIsRequired reads it to keep an existing
        /// cloud task on cloud projects.
        /// </summary>
        private bool? _originalProjectIsCloud;
        public event EventHandler<ProjectItem> EvvirelProjectSelected;

        private HostApp.Id _cadId;
        private string _cadPublicId;
        
        private ExportParams _exportParams;
        private ProjectItemProvider _evvirelProjectItemProvider;
        private string _evvirelProjectNamePlaceholder;
        
        private string _evvirelProjectName;

        public AsyncCommand<ResultInfo> ChangeEvvirelProjectCommand { get; }

        public IRpcProvider RpcProvider { get; set; }

        public ScenesMergeResolver ScenesMergeResolver { get; set; }

        public TaskHeaderViewModel()
        {
            // Both command arguments are ignored; every execution runs the same selection flow.
            ChangeEvvirelProjectCommand = new AsyncCommand<ResultInfo>((_, _) => SelectEvvirelProjectAsync());
            _errorsVm = new ErrorsViewModel(this);
            // Without this subscription, views bound through INotifyDataErrorInfo would not learn
            // of validation changes.
            _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        }

        public HostApp.Id CadId
        {
            get => _cadId;
            set => SetField(ref _cadId, value);
        }

        public string CadPublicId
        {
            get => _cadPublicId;
            set
            {
                SetField(ref _cadPublicId, value);
                // TaskTypeFullString is built from the public id, so its change is raised here;
                // the CadId setter does not raise it.
                OnPropertyChanged(nameof(TaskTypeFullString));
            }
        }

        /// <summary>
        /// Returns true only for Export tasks with a ready cache worker when some running task run
        /// has export settings with the same CadId; any other type, a null worker or a worker that
        /// is not ready gives false.
        /// </summary>
        public async Task<bool> IsExistRunningCadInTaskRun()
        {
            var isAllowed = false;
            if (TaskType is TaskType.Export
                && _cacheClientWorker is { IsReady: true })
            {
                // Item2 of the returned tuple holds the task runs that are searched.
                isAllowed = (await _cacheClientWorker.GetTaskRunsAsync(new vim.AppOp.Context(nameof(IsExistRunningCadInTaskRun)),TaskRunStateEnum.Running))
                    .Item2.Exists(t =>
                    {
                        // Settings of any other type cast to null and so never match.
                        var taskSettings = t.Settings as global::Scheduler.Library.Tasks.Export.ExportTaskData;
                        return taskSettings != null && taskSettings.CadId == CadId;
                    });
            }

            return isAllowed;
        }

        public ExportParams ExportParams
        {
            get => _exportParams;
            set => SetField(ref _exportParams, value);
        }

        public TaskType TaskType
        {
            get => _taskType;
            set => SetField(ref _taskType, value);
        }

        public string TaskTypeFullString
        {
            get
            {
                // The extension builds the label from type, CAD id and public id; a null or empty
                // result throws, so a binding reading this property surfaces the exception for any
                // combination the extension does not cover.
                var fullString = _taskType.GetTaskTypeFullString(_cadId, _cadPublicId);
                if (string.IsNullOrEmpty(fullString))
                {
                    throw new NotImplementedException();
                }

                return fullString;
            }
        }

        public string TaskName
        {
            get => _taskName;
            set
            {
                // Clearing first makes each assignment replace the previous TaskName error rather
                // than add to it; e.g. a 256-character name gets the too-long error, while 255
                // characters passes.
                _errorsVm.ClearErrors(nameof(TaskName));
                if (string.IsNullOrEmpty(value))
                {
                    _errorsVm.AddError(Resources.Scheduler_TaskHeader_TaskNameEmptyErrorMessage, nameof(TaskName));
                }
                else if (value.Length > 255)
                {
                    _errorsVm.AddError(Resources.Scheduler_TaskHeader_TaskNameIsTooLongErrorMessage, nameof(TaskName));
                }
                SetField(ref _taskName, value);
            }
        }

        public string TaskUuid
        {
            get => _taskUuid;
            set => SetField(ref _taskUuid, value);
        }

        public string TaskAlias
        {
            get => _taskAlias;
            set
            {
                // The alias has just one rule, that it is not empty.
                _errorsVm.ClearErrors(nameof(TaskAlias));
                if (string.IsNullOrEmpty(value))
                {
                    _errorsVm.AddError(Resources.Scheduler_TaskHeader_TaskAliasEmptyErrorMessage, nameof(TaskAlias));
                }

                SetField(ref _taskAlias, value);
            }
        }
        public string DefaultAlias { get; set; }

        public ProjectItemProvider EvvirelProjectItemProvider
        {
            get => _evvirelProjectItemProvider;
            set
            {
                // Unsubscribing the replaced provider stops its later load from overwriting the
                // name of the new project.
                if (_evvirelProjectItemProvider != null)
                {
                    _evvirelProjectItemProvider.Loaded -= EvvirelProjectItemProvider_OnLoaded;
                }

                _evvirelProjectItemProvider = value;
                if (_evvirelProjectItemProvider == null)
                {
                    return;
                }

                // Only the first non-null provider is recorded; a later assignment with a cloud or
                // local project leaves the value unchanged.
                _originalProjectIsCloud ??= _evvirelProjectItemProvider.IsCloudProject;

                _evvirelProjectItemProvider.AddOnLoadedOrInvoke(EvvirelProjectItemProvider_OnLoaded);
                // A provider with no titled item yet shows the loading placeholder; otherwise the
                // title is assigned, which also clears any name error.
                if (_evvirelProjectItemProvider.ProjectItem?.Title == null)
                {
                    EvvirelProjectNamePlaceholder = Resources.LoadingProject;
                }
                else
                {
                    EvvirelProjectName = _evvirelProjectItemProvider.ProjectItem.Title;
                }
            }
        }

        /// <summary>
        /// A task counts as already existing once it has a non-empty UUID.
        /// </summary>
        public bool SchedulerTaskAlreadyExists => !string.IsNullOrEmpty(TaskUuid);

        public string EvvirelProjectNamePlaceholder
        {
            get => _evvirelProjectNamePlaceholder;
            set => SetField(ref _evvirelProjectNamePlaceholder, value);
        }

        public string EvvirelProjectName
        {
            get
            {
                // When no name is stored, the getter takes the provider item's title; if a
                // provider exists but has no item, it sets the placeholder instead (inaccessible
                // once the provider has finished, loading before that), so reading this property
                // can raise a placeholder change.
                if (string.IsNullOrEmpty(_evvirelProjectName))
                {
                    if (EvvirelProjectItemProvider?.ProjectItem is not null)
                    { 
                        _evvirelProjectName = EvvirelProjectItemProvider.ProjectItem.Title;
                    }
                    else if (string.IsNullOrEmpty(_evvirelProjectName) && EvvirelProjectItemProvider is not null)
                    {
                        // An empty name is normalised to null here and in the last branch.
                        _evvirelProjectName = null;
                        EvvirelProjectNamePlaceholder = EvvirelProjectItemProvider.IsFinished
                            ? Resources.ProjectInaccessible
                            : Resources.LoadingProject;
                    }
                    else if(string.IsNullOrEmpty(_evvirelProjectName))
                    {
                        _evvirelProjectName = null;
                    }
                }
                
                return _evvirelProjectName;
            }
            set
            {
                _errorsVm.ClearErrors(nameof(EvvirelProjectName));
                // An empty value gets the inaccessible error only when the provider has finished;
                // with no provider, or one still loading, it gets the empty-project error.
                if (string.IsNullOrEmpty(value))
                {
                    if (EvvirelProjectItemProvider?.IsFinished == true)
                    {
                        _errorsVm.AddError(Resources.Scheduler_TaskHeader_EvvirelProjectInaccessible, nameof(EvvirelProjectName));
                        EvvirelProjectNamePlaceholder = Resources.ProjectInaccessible;
                    }
                    else
                    {
                        _errorsVm.AddError(Resources.Scheduler_TaskHeader_EvvirelProjectEmptyErrorMessage, nameof(EvvirelProjectName));
                    }
                }
                
                // The value is stored even when invalid, so the view keeps showing it alongside
                // the error.
                SetField(ref _evvirelProjectName, value);
            }
        }
        private bool _projectChangingIsAllowed = true;
       
        public bool ProjectChangingIsAllowed
        {
            get => _projectChangingIsAllowed;
            set => SetField(ref _projectChangingIsAllowed, value);
        }

        private bool _isReadOnly;

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetField(ref _isReadOnly, value);
        }

        /// <summary>
        /// Change notification for this comes from EvvirelProjectItemProvider_OnLoaded, as the
        /// getter reads the provider directly.
        /// </summary>
        public ProjectItem EvvirelProjectItem => EvvirelProjectItemProvider?.ProjectItem;

        public bool HasErrors => _errorsVm.HasErrors;

        public void ClearErrors()
        {
            _errorsVm.Clear();
        }
        
        public IEnumerable GetErrors(string propertyName)
        {
            return _errorsVm.GetErrors(propertyName);
        }

        /// <summary>
        /// Re-assigning each field runs its setter's rules again, so fields the user never touched
        /// are checked too; e.g. a name still at its initial empty string gets the empty-name
        /// error.
        /// </summary>
        public bool IsValid()
        {
            TaskName = _taskName;
            EvvirelProjectName = _evvirelProjectName;
            TaskAlias = _taskAlias;
            return !HasErrors;
        }

        /// <summary>
        /// Compares CAD id, type, name, UUID, alias and project name; ExportParams, CadPublicId,
        /// the provider and the read-only flag are not compared.
        /// </summary>
        public bool IsSameAs(TaskHeaderViewModel other)
        {
            bool res = other != null &&
                   _cadId == other._cadId &&
                   _taskType == other._taskType &&
                   _taskName == other._taskName &&
                   _taskUuid == other._taskUuid &&
                   _taskAlias == other._taskAlias &&
                   _evvirelProjectName == other._evvirelProjectName;
            return res;
        }

        public override int GetHashCode()
        {
            // Combines the fields compared by IsSameAs plus the provider reference and the
            // read-only flag.
            return HashCode.Combine(_cadId, _taskType, _taskName, _taskUuid, _taskAlias, _evvirelProjectItemProvider, _evvirelProjectName, _isReadOnly);
        }
        
        private async Task<ResultInfo> SelectEvvirelProjectAsync()
        {
            try
            {
                // When the CAD already has a running export task run, the error dialog is shown
                // and Ok is returned with the project unchanged.
                if (await IsExistRunningCadInTaskRun())
                {
                    await ShowErrorMessageForExistingRunningCad();
                    return ResultInfo.Ok;
                }

                var uiEvent = new HandlerEventArgs();
                // A subscriber that sets Handled takes over the change, and this method then
                // returns Ok without opening the gallery.
                UserWantsToChangeEvvirelProject?.Invoke(this, uiEvent);
                if (uiEvent.Handled)
                {
                    return ResultInfo.Ok;
                }

                switch (TaskType)
                {
                    case TaskType.Export:
                    case TaskType.Import:
                    {
                        // Export and Import need their scenes matched against the chosen project
                        // before it is accepted.
                        return await SelectProjectAndMatchScenesAsync();
                    }
                    default:
                    {
                        var result = await SelectProjectOnlyAsync();
                        if (!result.IsOk)
                        {
                            // Only failed results are logged, with every part of the result.
                            Log.Write($"SelectEvvirelProjectAsync : {result.res} , {result.info} , {result.UserInfo} , {result.ex}");
                        }
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and turned into an Error result, so they do not escape
                // into the command.
                Log.Write(e);
                return new ResultInfo(Result.Error, null, ex: e);
            }
        }
        
        /// <summary>
        /// True when the task type needs cloud projects, or when an existing task started on a
        /// cloud project; e.g. a new task with an empty UUID whose type does not need cloud gives
        /// false, and a never-set original gives false through GetValueOrDefault.
        /// </summary>
        public bool CloudProjectIsRequired => _taskType.RequiresCloudProjects() ||
            SchedulerTaskAlreadyExists && _originalProjectIsCloud.GetValueOrDefault();

        private async Task<ResultInfo> SelectProjectOnlyAsync()
        {
            var projectItem = await ShowProjectGalleryAsync();
            if (projectItem == null)
            {
                return ResultInfo.UserCancel;
            }

            // Continues on the UI context, since dialogs and property changes follow.
            await AsyncUtil.SynchronizationContextUI;

            // An inactive project is rejected with a dialog and Error_InvalidProjectSelection,
            // leaving the current project unchanged.
            if (!projectItem.MatchesFilter(ProjectsFilterType.Active))
            {
                var title = Resources.Scheduler_MatchingAndMergindScenes_CannotPublishToProject;
                var message = string.Format(Resources.Scheduler_TaskHeader_SelectedProjectIsInactiveError,
                    projectItem.Title);

                ModalDialog.ShowError(title, message, false, false);
                
                return new ResultInfo(Result.Error_InvalidProjectSelection);
            }

            if(!projectItem.IsEvvirelPlusEnabled)
            {
                var title = Resources.Scheduler_TaskHeader_SelectedProject_IsNotEvvirelPlusLicense_Title;
                var message = Resources.Scheduler_TaskHeader_SelectedProject_IsNotEvvirelPlusLicense_Message;

                ModalDialog.ShowError(title, message, false, false);
                
                return new ResultInfo(Result.Error_EvvirelPlus_IsNotActivated);
            }
            
            // Assigning through the property subscribes to the new provider and updates the name
            // or placeholder.
            EvvirelProjectItemProvider = new ProjectItemProvider(projectItem);
            return ResultInfo.Ok;
        }

        private async Task<ResultInfo> SelectProjectAndMatchScenesAsync()
        {
            // For export, the CAD is found or launched before any project is offered; false ends
            // with Error, and a null RpcProvider skips this step.
            if (TaskType == TaskType.Export && RpcProvider is not null)
            {
                var isAllowed = await CadLauncher.FindOrLaunchCad(RpcProvider, CadId, ExportParams, true);
                if (!isAllowed)
                {
                    return new ResultInfo(Result.Error);
                }
            }

            // This initial value is overwritten on every pass before the loop condition reads it.
            var matchResultCode = MatchScenesResultCode.Error_SelectAnotherProject;
            ProjectItem selectedProjectItem;
            // Each pass shows the gallery again; closing it gives UserCancel and an inactive
            // project ends the method, while Error_SelectAnotherProject from the resolver starts
            // another pass.
            do
            {
                selectedProjectItem = await ShowProjectGalleryAsync();
                if (selectedProjectItem == null)
                {
                    return ResultInfo.UserCancel;
                }

                if (!selectedProjectItem.MatchesFilter(ProjectsFilterType.Active))
                {
                    await AsyncUtil.SynchronizationContextUI;

                    var title = Resources.Scheduler_MatchingAndMergindScenes_CannotPublishToProject;
                    var message = string.Format(Resources.Scheduler_TaskHeader_SelectedProjectIsInactiveError,
                        selectedProjectItem.Title);

                    ModalDialog.ShowError(title, message, false, false);
            
                    return new ResultInfo(Result.Error_InvalidProjectSelection);
                }

                var result = await ScenesMergeResolver.MatchTargetScenesAfterProjectSelectedAsync(selectedProjectItem);
                matchResultCode = result.ResultCode;
                if (matchResultCode == MatchScenesResultCode.Ok)
                {
                    // On a successful match, ScenesMatched and then EvvirelProjectSelected fire
                    // before the provider is replaced below.
                    ScenesMatched?.Invoke(this, result);
                    EvvirelProjectSelected?.Invoke(this, selectedProjectItem);
                }
                
            } while (matchResultCode == MatchScenesResultCode.Error_SelectAnotherProject);

            // Cancel in matching becomes Error_UserCancel, unlike gallery cancel, which returns
            // ResultInfo.UserCancel; codes not listed also return UserCancel.
            switch (matchResultCode)
            {
                case MatchScenesResultCode.Ok:
                    // Continues on the UI context before the provider setter raises property
                    // changes.
                    await AsyncUtil.SynchronizationContextUI;
                    break;
                case MatchScenesResultCode.Incompleted:
                    return new ResultInfo(Result.Error_ProjectScenesMergeIsIncompleted);
                case MatchScenesResultCode.Cancel:
                    return new ResultInfo(Result.Error_UserCancel);
                case MatchScenesResultCode.Error:
                {
                    return new ResultInfo(Result.Error);
                }
                default:
                    return ResultInfo.UserCancel;
            }

            //At this moment Project Scene Merge Completed - publish it to config
            EvvirelProjectItemProvider = new ProjectItemProvider(selectedProjectItem);
            return ResultInfo.Ok;
        }

        /// <summary>
        /// A null worker, or one not ready, makes IsExistRunningCadInTaskRun return false, so the
        /// running-CAD check is skipped.
        /// </summary>
        public void SetCacheClientWorker(CacheClientWorker cacheClientWorker)
        {
            _cacheClientWorker = cacheClientWorker;
        }

        private async Task<ProjectItem> ShowProjectGalleryAsync()
        {
            // The cloud requirement wins even when offline; LocalOnly is used only when cloud is
            // not required and Web.IsConnected is false.
            var projectFilter = ProjectsWindow.ProjectFilterToApply.None;
            if (CloudProjectIsRequired)
            {
                projectFilter = ProjectsWindow.ProjectFilterToApply.CloudOnly;
            }
            else if (Web.IsConnected == false)
            {
                projectFilter = ProjectsWindow.ProjectFilterToApply.LocalOnly;
            }

            // The window must be built on the UI context.
            await AsyncUtil.SynchronizationContextUI;

            var projectsWindow =
                new ProjectsWindow
                {
                    Topmost = false,
                    Owner = Application.Current.MainWindow
                };

            ProjectItem projectItem = null;

            // The selection callback hides and closes the window and records the item; projectItem
            // stays null unless this callback runs.
            projectsWindow.Init(projectFilter, (item, _) =>
            {
                projectsWindow.ShowInTaskbar = false;
                projectsWindow.Hide();
                projectsWindow.CloseWindow();
                projectItem = item;
            });

            // projectItem is read as soon as this call returns, and callers treat null as
            // cancellation.
            projectsWindow.ShowDialogWithOverlay(true);

            return projectItem;
        }

        private void EvvirelProjectItemProvider_OnLoaded(object a, ProjectItem item)
        {
            // A null item gives a null name, so the setter adds an error and, for a finished
            // provider, the inaccessible placeholder.
            EvvirelProjectName = item?.Title;
            OnPropertyChanged(nameof(EvvirelProjectItem));
        }

        private async Task ShowErrorMessageForExistingRunningCad()
        {
            await AsyncUtil.SynchronizationContextUI;

            var title = Resources.Scheduler_ExportSettings_RunningCadErrorDialog_Title;
            // The message includes the CAD id that already has a running export task run.
            var message = string.Format(Resources.Scheduler_ExportSettings_RunningCadErrorDialog_Message, CadId);

            ModalDialog.ShowError(title, message);
        }

        private void ErrorsVm_OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Re-raised with this view model as sender, so bindings see the errors as coming from
            // it.
            ErrorsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raised whenever the errors held by _errorsVm change.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
    }
}
