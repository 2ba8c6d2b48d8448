/*
 * Drives the master task table and the task-details pane. The table's and pane's async commands
 * send task-definition events to the cache client worker, enqueue runs, or export, import and
 * duplicate tasks, and each command's Completed handler turns the outcome into toasts or error
 * dialogs. In the other direction, the cache worker's task-definition and task-run events patch
 * table rows and the filter's project-name and task-type lists. TaskDetailsVm decides which view
 * is shown, and null means the table. Loads are serialized by a try-lock plus a one-slot
 * semaphore, and code that touches view state first hops to the UI synchronization context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Void = amazon.lib.Void;
using amazon.lib.StatisticEvent;
using PellaTia;
using DorviLin;
using Scheduler.Gui.Controls;
using Scheduler.Gui.Extensions;
using Scheduler.Library.Cache;
using Scheduler.Library.Controller;
using Scheduler.Library.RpcServices;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using vim;
using vim.AppOp;
using ralveto;
using static Scheduler.Library.VerySimpleLocker;
using LibSchedulerTask = Scheduler.Library.Tasks.ISchedulerTask;
using SchedulerTask = SharedGui.Scheduler.ViewModels.TaskViewModel;
using TasksExporter = SharedGui.Scheduler.Helpers.TasksExporter;
using TasksImporter = SharedGui.Scheduler.Helpers.TasksImporter;

namespace Scheduler.Gui.ViewModels;

/// <summary>
/// Holds the pane state, the table and filter view models, and the cache event subscriptions, which
/// last for the object's lifetime.
/// </summary>
public class MasterTableViewModel : BaseViewModel
{
    /// <summary>
    /// Shows the toasts for deletions, duplications, imports and AlreadyRunning results.
    /// </summary>
    private readonly GuiToastNotificationService _toastNotificationService;
    /// <summary>
    /// One-slot gate around the body of LoadTasksAsync. It is released in a finally block, so a
    /// failed load does not block later loads.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);
    
    private readonly SchedulerGuiMaster _appMaster;
    private readonly CacheClientWorker _cacheClientWorker;
    private readonly ISchedulerStateController _stateController;
    
    /// <summary>
    /// Gates LoadTasksAsync and the task-definition handler, so an inactive tab ignores cache
    /// changes and skips loads.
    /// </summary>
    private bool _isActive;
    
    /// <summary>
    /// Measures how long the user spends creating a task. OnCreatingTask starts it, saving pauses
    /// it, and AddStatisticEventOnTaskCreated reads and resets it.
    /// </summary>
    private readonly WorkSessionTimer _createNewTaskTimer = new();
    /// <summary>
    /// Used only through TryLock in LoadTasksAsync. A second load that arrives while one holds it
    /// returns at once instead of waiting.
    /// </summary>
    private readonly LockObject _lock = new();

    /// <summary>
    /// Backing field for TaskDetailsVm. Write through the property so ViewType and UseNewScheduler
    /// stay in step.
    /// </summary>
    private TaskDetailsViewModel _taskDetailsVm;
    private ViewType _viewType;
    
    /// <summary>
    /// Runs only while IsActive is true, because the IsActive setter resumes and pauses it.
    /// </summary>
    public WorkSessionTimer SessionTimer { get; } = new();

    /// <summary>
    /// The five arguments are stored or handed on. errorsHandler goes only to the
    /// TasksTableViewModel constructor.
    /// </summary>
    public MasterTableViewModel(
        GuiToastNotificationService toastNotificationService, 
        SchedulerGuiMaster appMaster, 
        CacheClientWorker cache, 
        SyncErrorsHandler errorsHandler,
        ISchedulerStateController stateController)
    {
        _toastNotificationService = toastNotificationService;
        _appMaster = appMaster;
        _cacheClientWorker = cache;

        // The definition handler is detached for the duration of a delete from the details pane
        // and reattached by RemoveFromDetailsCommand_OnCompleted.
        _cacheClientWorker.TaskDefinitionEvent += CacheClientWorker_OnTaskDefinitionEvent;
        _cacheClientWorker.TaskRunEvent += CacheClientWorker_OnTaskRunEvent;

        _stateController = stateController;
        
        // Its Completed handler decides whether the pane leaves edit mode, closes, or shows an
        // error.
        SaveFromDetailsCommand = new AsyncCommand<TaskDetailsViewModel, ResultInfo>(AddOrModifyTaskAsync, null);
        SaveFromDetailsCommand.Completed += SaveCommand_OnCompleted;
        // Does nothing when no pane is open.
        EditTaskDetailsCommand = new(param => TaskDetailsVm?.StartEditing(cache));
        CancelEditingTaskDetailsCommand = new((_, _) => CancelEditingTaskDetailsAsync());
        CloseTaskDetailsCommand = new((_, _) => CloseTaskDetailsAsync());
        // The pane's OriginalTask is passed, so a new, never-saved task arrives as null.
        RunFromDetailsCommand = new((vm, _) => RunTaskAsync(vm?.OriginalTask));
        RunFromDetailsCommand.Completed += RunFromDetailsCommand_OnCompleted;
        RemoveFromDetailsCommand = new(RemoveTaskAsync);
        RemoveFromDetailsCommand.Completed += RemoveFromDetailsCommand_OnCompleted;
        ExportFromDetailsCommand = new(ExportTaskFromDetailsAsync);
        ExportFromDetailsCommand.Completed += ExportFromDetailsCommand_OnCompleted;
        // Passes openToEdit true, so once the table reports an update the copy is selected and
        // opened in the pane.
        DuplicateFromDetailsCommand = new((vm, t) => DuplicateTaskFromDetailsAsync(vm?.OriginalTask, t, true));
        DuplicateFromDetailsCommand.Completed += DuplicateFromDetailsCommand_OnCompleted;

        // The table commands receive the selected rows as a non-generic IList, and each handler
        // filters it to TaskViewModel items.
        var runCommand = new AsyncCommand<IList, List<ResultInfo>>((list, _) => RunTasksAsync(list));
        runCommand.Completed += RunCommand_OnCompleted;
        var removeCommand = new AsyncCommand<IList, IList<ResultInfo>>((list, _) => RemoveTasksAsync(list));
        removeCommand.Completed += RemoveFromTableCommand_OnCompleted;
        var exportCommand = new AsyncCommand<IList, IList<ExportResult>>(ExportTasksAsync);
        exportCommand.Completed += ExportFromTableCommand_OnCompleted;
        var importCommand = new AsyncCommand<IList<ImportResult>>((_, _) => ImportTasksAsync());
        importCommand.Completed += ImportCommand_OnCompleted;
        var duplicateCommand = new AsyncCommand<IList, IReadOnlyList<ResultInfo>>((list, token) => DuplicateTasksAsync(list, token));
        duplicateCommand.Completed += DuplicateCommand_OnCompleted;
        
        // The table owns these commands. This class supplies their bodies and Completed handlers.
        TasksTableVm = new(errorsHandler, _stateController)
        {
            RunCommand = runCommand,
            RemoveCommand = removeCommand,
            ExportCommand = exportCommand,
            ImportCommand = importCommand,
            DuplicateCommand = duplicateCommand
        };

        // Checks for an open pane before and after the hop to the UI thread, because the pane can
        // be closed while the await is pending. A pane opened later gets the flag from the
        // TaskDetailsVm setter instead.
        stateController.StateChanged += async _ =>
        {
            if (TaskDetailsVm is null) return;

            await AsyncUtil.SynchronizationContextUI;

            if (TaskDetailsVm is not null)
                TaskDetailsVm.UseNewScheduler = stateController.UseNewScheduler;
        };
        
        // Filter edits reach the table through Filter_OnChanged.
        FilterVm = new FilterViewModel(TabType.MasterTable, FilterSettings.MasterTable);
        FilterVm.Changed += TasksTableVm.Filter_OnChanged;
        
        // After the project list loads, the filter's project names are rebuilt from the rows now
        // in the table, on the UI thread.
        RevisionControl.OnProjectsListLoadEnded += async () =>
        {
            await AsyncUtil.SynchronizationContextUI;

            IReadOnlyList<string> names = TasksTableVm.GetLoadedTasksProjectItems();
                
            FilterVm.SetProjectNames(names);
        };
    }
    
    public event EventHandler<LibSchedulerTask> OnSelectingAndOpeningTask;
    public AsyncCommand<TaskDetailsViewModel, ResultInfo> SaveFromDetailsCommand { get; }
    
    /// <summary>
    /// The setter has no equality check, so every assignment resumes or pauses SessionTimer again.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;

            if (value)
            {
                SessionTimer.Resume();
            }
            else
            {
                SessionTimer.Pause();
            }
        }
    }

    public TasksTableViewModel TasksTableVm { get; }
    
    public FilterViewModel FilterVm { get; }

    /// <summary>
    /// Always pushes the value to the table as well, even when SetField finds it unchanged.
    /// </summary>
    public ViewType ViewType
    {
        get => _viewType;
        set
        {
            SetField(ref _viewType, value);
            TasksTableVm.ViewType = value;
        }
    }

    #region TaskDetails
    
    /// <summary>
    /// Setting null shows the master table, and any other value shows the details view.
    /// </summary>
    public TaskDetailsViewModel TaskDetailsVm
    {
        get => _taskDetailsVm;

        set
        {
            // The view is switched before the pane is swapped, so the table's ViewType is already
            // correct when the new pane is stored.
            ViewType = value is null ? ViewType.MasterTable : ViewType.TaskDetails;
            TasksTableVm.ViewType = ViewType;

            // The field is cleared first and only then set to the new pane. A pane that replaces
            // another one therefore always passes through null.
            SetField(ref _taskDetailsVm, null);
            
            if (value is not null)
            {
                // UseNewScheduler is copied from the state controller before the pane is stored,
                // so the pane never shows with a stale flag.
                value.UseNewScheduler = _stateController.UseNewScheduler;
             
                SetField(ref _taskDetailsVm, value);
            }
        }
    }

    public Command EditTaskDetailsCommand { get; }
    public AsyncCommand<Void> CancelEditingTaskDetailsCommand { get; }
    public AsyncCommand<Void> CloseTaskDetailsCommand { get; }
    public AsyncCommand<TaskDetailsViewModel, ResultInfo> RunFromDetailsCommand { get; }
    public AsyncCommand<TaskDetailsViewModel, ResultInfo> RemoveFromDetailsCommand { get; }
    public AsyncCommand<TaskDetailsViewModel, ExportResult> ExportFromDetailsCommand { get; }
    public AsyncCommand<TaskDetailsViewModel, ResultInfo> DuplicateFromDetailsCommand { get; }

    #endregion
    
    #region Methods
    
    /// <summary>
    /// Reloads all rows and the filter lists. If a pane is open, it is refreshed from the reloaded
    /// data or closed when its task has vanished.
    /// </summary>
    public async Task LoadTasksAsync()
    {
        // TryLock yields null while another load holds the lock. Overlapping calls are dropped,
        // not queued.
        using var locker = TryLock(_lock);
        if (locker is null) return;

        // ConfigureAwait(false) means the code after it may run off the UI thread until the
        // explicit hop below.
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked after the wait, so a tab deactivated while queued does not load.
            if (!IsActive) return;

            await TasksTableVm.LoadTasksAsync(_cacheClientWorker);

            // FilterVm is bound to the UI, so its lists are only set after returning to the UI
            // context.
            await AsyncUtil.SynchronizationContextUI;

            IReadOnlyList<string> projectNames = TasksTableVm.GetLoadedTasksProjectItems();
            FilterVm.SetProjectNames(projectNames);

            IReadOnlyList<string> tasksTypes = TasksTableVm.GetLoadedTasksTypes();
            FilterVm.SetTaskTypes(tasksTypes);

            // The rest only applies while a details pane is shown for a saved task.
            if (ViewType == ViewType.MasterTable) return;
            if (TaskDetailsVm?.OriginalTask is null) return;

            LibSchedulerTask task = TaskDetailsVm.OriginalTask;

            var foundTask = await TasksTableVm.FindAsync(task);

            // The open task is no longer in the table, so the pane is closed.
            if (foundTask is null)
            {
                TaskDetailsVm = null;

                return;
            }

            // A pane in edit mode keeps the user's unsaved changes and is not rebuilt.
            if (TaskDetailsVm.ViewMode == DetailsMode.Edit) return;
            // Don't reload the task if we are resolving missed files.
            if (TaskDetailsVm.ImportModelsVm?.ResolvingMissedFiles == true) return;
            
            // Builds a fresh pane from the reloaded row's args.
            var newTaskDetailsVm = (await foundTask.GetArgsAsync()).Create<TaskDetailsViewModel>();
            // The pane may have switched to another task during the awaits. It is only replaced
            // when it still shows the same Uuid.
            if (TaskDetailsVm?.OriginalTask?.Uuid == task.Uuid)
            {
                TaskDetailsVm = newTaskDetailsVm;
            }
        }
        finally { _semaphore.Release(); }
    }
    
    /// <summary>
    /// Clearing the pane first makes OnOpeningTaskAsync skip its discard-changes prompt.
    /// </summary>
    public async Task SelectAndOpenTaskAsync(LibSchedulerTask task)
    {
        TaskDetailsVm = null;

        await TasksTableVm.UnselectAllAsync();
        await TasksTableVm.SelectTaskAsync(task);
        // Opens whatever the table selected. If the task was not found, SelectedTask decides what
        // happens.
        await OnOpeningTaskAsync(TasksTableVm.SelectedTask);
    }

    /// <summary>
    /// Opens an empty pane in edit mode for a new Import or ClashDetection task. Export and any
    /// other type throw.
    /// </summary>
    public void OnCreatingTask(TaskType taskType)
    {
        TaskDetailsViewModelArgs args = taskType switch
        {
            TaskType.Export => throw new InvalidOperationException("We do not allow creating export task from Scheduler.Gui"),
            TaskType.Import => new ImportTaskDetailsViewModelArgs()
            {
                TaskType = TaskType.Import
            },
            TaskType.ClashDetection => new ClashDetectionTaskDetailsViewModelArgs()
            {
                TaskType = TaskType.ClashDetection
            },
            _ => throw new ArgumentOutOfRangeException(nameof(taskType), taskType, null)
        };

        // The new pane has no OriginalTask. Save, cancel and close treat it as a new task because
        // of that.
        TaskDetailsVm = args.Create<TaskDetailsViewModel>();
        TaskDetailsVm.ViewMode = DetailsMode.Edit;
        
        // Reset before Start, so an earlier abandoned creation does not add to this one's
        // duration.
        _createNewTaskTimer.Reset();
        _createNewTaskTimer.Start();
    }

    /// <summary>
    /// Replaces the pane with a view-mode pane for the given row. Unsaved edits are kept if the
    /// user declines to discard them.
    /// </summary>
    public async Task OnOpeningTaskAsync(TaskViewModel taskVm)
    {
        // The user kept the edits, so the table selection goes back to the pane's task, or is
        // cleared for a new task, and nothing opens.
        if (TaskDetailsVm is not null && !await TaskDetailsVm.RequestToDiscardChangesAsync())
        {
            if (TaskDetailsVm?.OriginalTask != null)
            {
                await TasksTableVm.SelectTaskAsync(TaskDetailsVm.OriginalTask);
            }
            else
            {
                await TasksTableVm.UnselectAllAsync();
            }

            return;
        }

        // An existing task still in edit mode is restored before the new pane replaces it.
        if (TaskDetailsVm?.OriginalTask is not null && TaskDetailsVm.ViewMode == DetailsMode.Edit)
        {
            TaskDetailsVm = TaskDetailsVm?.Restore();
        }
        
        // Both the args and the statistic read from taskVm, so taskVm must not be null here.
        TaskDetailsViewModelArgs args = await taskVm.GetArgsAsync();
        
        TaskDetailsVm = args.Create<TaskDetailsViewModel>();
        TaskDetailsVm.ViewMode = DetailsMode.View;
        
        // hasErrors is always recorded as false on this path.
        Statistic.Add(StatActionType.SchedulerTaskSelect, builder => builder
                .WithProperty("sourceTab", TabType.MasterTable)
                .WithProperty("taskType", taskVm.Task.Header.Type)
                .WithProperty("hasErrors", false)
        );
    }
    
    /// <summary>
    /// Returns Void only to fit AsyncCommand. If there is no pane, or the user keeps the edits,
    /// nothing changes.
    /// </summary>
    private async Task<Void> CancelEditingTaskDetailsAsync(bool completelyClose = false)
    {
        if (TaskDetailsVm is null) return default;
        if (!await TaskDetailsVm.RequestToDiscardChangesAsync()) return default;

        // Selection is cleared before the pane is restored.
        await TasksTableVm.UnselectAllAsync();
        
        TaskDetailsVm = TaskDetailsVm.Restore();

        // An existing task returns to view mode unless completelyClose is set. A new task, or a
        // close request, leaves no pane.
        if (TaskDetailsVm?.OriginalTask is not null && !completelyClose)
        {
            TaskDetailsVm.ViewMode = DetailsMode.View;
        }
        else
        {
            TaskDetailsVm = null;
        }
        
        // An abandoned creation must not count toward the next task's SchedulerTaskAdd duration.
        _createNewTaskTimer.Reset();
        
        return default;
    }

    /// <summary>
    /// Same prompt and restore as cancel, but the pane always ends closed once the user accepts
    /// discarding.
    /// </summary>
    private async Task<Void> CloseTaskDetailsAsync() => await CancelEditingTaskDetailsAsync(true);

    /// <summary>
    /// Saves the pane through cache task-definition events. New tasks are added, existing ones
    /// modified, and a cloud project that cannot be updated gets a copy with a new Uuid.
    /// </summary>
    private async Task<ResultInfo> AddOrModifyTaskAsync(TaskDetailsViewModel taskDetailsVm, CancellationToken token = default)
    {
        // The linked source ties the command's token to the Context carried by every cache call
        // below.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(token);

        var appContext = new Context("SchedulerGui")
        {
            CancellationToken = source.Token
        };

        if (taskDetailsVm is null)
            throw new ArgumentNullException(nameof(taskDetailsVm), PellaTia.Resources.Scheduler_SaveTasksErrorDialog_Message);

        // FillTaskForm tells SaveCommand_OnCompleted to show the fill-in-the-form error when the
        // pane reports errors.
        if (!taskDetailsVm.IsValid())
        {
            return new ResultInfo(Result.FillTaskForm, null);
        }

        // The diff against OriginalTask decides both whether anything is sent and which statistic
        // fields are recorded.
        var taskDiff = taskDetailsVm.GetTaskDiff();

        // We don't save anything
        if (taskDiff.ModifiedFields == TaskDefinitionFields.NothingTaskDefinitionFields)
        {
            // Nothing changed, so no event is sent and no edit statistic is recorded.
            return ResultInfo.Ok;
        }
        
        // Stops the creation timer at save time, so waiting for the cache is not counted.
        _createNewTaskTimer.Pause();
        // We save a new task
        if (taskDetailsVm.OriginalTask is null)
        {
            _createNewTaskTimer.Pause();
            
            // The parsed task is only used for the creation statistic. The cache receives the
            // proto definition.
            LibSchedulerTask task = TaskConverter.TryParseProto(taskDiff.TaskDefinition);
            AddStatisticEventOnTaskCreated(task, source: "Manual");
            
            _createNewTaskTimer.Reset();

            var modelAddResult = await _cacheClientWorker.OnTaskDefinitionEventAsync(appContext, new()
            {
                Task = taskDiff.TaskDefinition,
                Operation = TaskDefinitionOperationType.Added
            });

            // New tasks return here, so they never produce the SchedulerTaskEdit statistic below.
            return modelAddResult;
        }
        
        ProjectReferenceV2 projectReference = taskDetailsVm.OriginalTask.ProjectReference;
        bool cantBeUpdated = false;
        // The updatable check only runs for cloud projects whose Meta fields changed.
        if (projectReference.IsCloud && taskDiff.ModifiedFields.HasFlag(TaskDefinitionFields.Meta))
        {
            try
            {
                cantBeUpdated = !await IsUpdatableCloudProject(projectReference, appContext);
            }
            catch (Exception ex)
            {
                // If the check throws, it is logged and the task is saved in place.
                Log.Write($"Can't check project {projectReference.Value} updatable status: {ex.Message}");
                cantBeUpdated = false;
            }
        }

        ResultInfo res;

        // We save an existing task and have to create a new one,
        // because project is not updatable
        if (cantBeUpdated)
        {
            var newTaskDefinition = taskDiff.TaskDefinition;
            newTaskDefinition.Uuid = Guid.NewGuid().ToString();
            var newEvent = new TaskDefinitionEventArgs
            {
                Task = newTaskDefinition,
                Operation = TaskDefinitionOperationType.Added
            };
            
            res = await _cacheClientWorker.OnTaskDefinitionEventAsync(appContext, newEvent);
            if (res.IsOk)
            {
                // The pane is closed because its OriginalTask refers to the task being deleted.
                TaskDetailsVm = null;
            
                // If added new need to remove old
                await _cacheClientWorker.OnTaskDefinitionEventAsync(appContext, taskDiff.GetDeleteEvent());
            }
        }
        else
        {
            // We save an existing task
            var modifyEvent = taskDiff.GetModifyEvent();
            res = await _cacheClientWorker.OnTaskDefinitionEventAsync(appContext, modifyEvent);
            if (res.IsOk)
            {
                // The saved definition becomes the new OriginalTask, so the next diff compares
                // against what was just stored.
                taskDetailsVm.OriginalTask = TaskConverter.TryParseProto(taskDiff.TaskDefinition);
            }
        }

        // True only for an export task whose Source changed and whose pane now has no source
        // model.
        bool clearedModel = taskDiff.ModifiedFields.HasFlag(TaskDefinitionFields.Source)
                            && taskDiff.TaskDefinition.Header.Type == TaskType.Export
                            && taskDetailsVm.ExportModelVm.SourceModel is null;
        
        // Recorded for both existing-task branches whether or not the save succeeded.
        Statistic.Add(StatActionType.SchedulerTaskEdit, builder => builder
            .WithProperty("taskType", taskDiff.TaskDefinition.Header.Type)
            .WithEditedFields(taskDiff.ModifiedFields)
            .WithProperty("clearedModel", clearedModel)
        );
        
        return res;
    }

    /// <summary>
    /// Deletes the pane's task after confirmation, then closes the pane and removes its row
    /// locally.
    /// </summary>
    private async Task<ResultInfo> RemoveTaskAsync(TaskDetailsViewModel taskDetailsVm, CancellationToken token)
    {
        var task = taskDetailsVm?.OriginalTask;
        
        var taskVm = new TaskViewModel(task);
        
        // Cancelling the dialog returns UserCancel before any event handler is touched.
        if (!await ConfirmDeletionAsync(new List<TaskViewModel> { taskVm }).ConfigureAwait(false)) 
            return ResultInfo.UserCancel;

        // Detached so the Deleted event for this task does not hit the open-pane branch of
        // CacheClientWorker_OnTaskDefinitionEvent and its removed-task warning.
        // RemoveFromDetailsCommand_OnCompleted reattaches it.
        _cacheClientWorker.TaskDefinitionEvent -= CacheClientWorker_OnTaskDefinitionEvent;
        
        var result = await RemoveTaskAsync(task);

        // Recorded even when the delete failed.
        Statistic.Add(StatActionType.SchedulerTasksDelete, builder => builder
            .WithProperty("numberOfTasks", 1)
            .WithProperty("sourceView", "details")
            .WithProperty("taskType", task.Header.Type)
        );
        
        if (!result.IsOk) 
            return result;
        
        await _toastNotificationService.RequestNotifyAsync(_appMaster, _appMaster, new Context("RemoveTasksAsync") { CancellationToken = token }, new ToastNotificationArgs() { Level = ToastNotificationLevel.Information,
            Message = string.Format(PellaTia.Resources.Scheduler_ToastNotification_TaskDeleted, task.DisplayName.Value)});
        
        // On success the pane closes and the row is removed here, because the definition handler
        // is detached.
        TaskDetailsVm = null;
        await TasksTableVm.UnselectAllAsync();

        await TasksTableVm.RemoveAsync(task);
        
        return result;
    }
    
    /// <summary>
    /// Deletes the selected rows concurrently after one confirmation. It does not remove rows
    /// itself.
    /// </summary>
    private async Task<IList<ResultInfo>> RemoveTasksAsync(IList list)
    {
        var taskVms = list?.OfType<TaskViewModel>().ToList();
        
        if (!await ConfirmDeletionAsync(taskVms).ConfigureAwait(false)) 
            return new List<ResultInfo>() { ResultInfo.UserCancel };

        await TasksTableVm.UnselectAllAsync();

        var removed = new List<(ResultInfo ResultInfo, LibSchedulerTask Task)>();

        // Each deletion runs on the thread pool. Successful ones go into the shared list under a
        // lock because List is not thread-safe.
        var tasks
            = taskVms.Select(taskVm => Task.Run(async () =>
                {
                    var result = await RemoveTaskAsync(taskVm.Task);
                   
                    if (!result.IsOk) 
                        return result;
                    
                    lock (removed)
                    {
                        removed.Add((result, taskVm.Task));
                    }

                    return result;
                }))
                .ToList();

        await Task.WhenAll(tasks);

        // Results follow the order of the selection, not the order in which deletions finished.
        var results = tasks.Select(t => t.Result).ToList();

        // numberOfTasks counts the tasks requested, not the ones actually deleted.
        Statistic.Add(StatActionType.SchedulerTasksDelete, builder => builder
            .WithProperty("numberOfTasks", taskVms.Count)
            .WithProperty("sourceView", "overview")
            .WithProperty("taskTypes", taskVms.Select(t => t.Task.Header.Type).ToHashSet().Select(t => t.ToString()).ToList())
        );
        
        if (!removed.Any()) return results;

        // With 3 selected and 2 deleted, the message uses the count 2. With exactly one deleted,
        // it names that task.
        await _toastNotificationService.RequestNotifyAsync(_appMaster, _appMaster, new Context("RemoveTasksAsync"), new ToastNotificationArgs()
            { Level = ToastNotificationLevel.Information,
                Message = removed.Count > 1
                    ? string.Format(PellaTia.Resources.Scheduler_ToastNotification_NTasksDeleted, removed.Count)
                    : string.Format(PellaTia.Resources.Scheduler_ToastNotification_TaskDeleted, removed.Single().Task.DisplayName.Value)});
        
        return results;
    }
    
    /// <summary>
    /// Builds a Deleted event from the task's proto. The fresh Context carries no cancellation
    /// token.
    /// </summary>
    private async Task<ResultInfo> RemoveTaskAsync(LibSchedulerTask task)
    {
        var taskDefinitionEventArgs = new TaskDefinitionEventArgs()
        {
            Task = task.ToProto(),
            Operation = TaskDefinitionOperationType.Deleted
        };
            
        var res = await _cacheClientWorker.OnTaskDefinitionEventAsync(
            new Context("SchedulerGui"), taskDefinitionEventArgs);
        
        return res;
    }
    
    /// <summary>
    /// Shows the delete confirmation listing the tasks on the UI thread. A dialog closed without a
    /// result counts as false.
    /// </summary>
    private static async Task<bool> ConfirmDeletionAsync(IList<TaskViewModel> taskVms)
    {
        await AsyncUtil.SynchronizationContextUI;

        var control = new TasksDeleteConfirmationControl(taskVms);
            
        var dialog = new ModalDialog()
        {
            Title = PellaTia.Resources.Scheduler_TasksRemove_ConfirmationTitle,
            InnerContent = control,
            ButtonsType = ModalDialogButtons.OkCancel,
            ProceedButtonContent = PellaTia.Resources.Delete,
            MaxHeight = 350
        };
            
        return dialog.ShowDialogWithOverlay(showInTaskbar: false).GetValueOrDefault();
    }

    /// <summary>
    /// Duplicates each selected task through the cache on the thread pool. A single unsupported
    /// task cancels the whole batch.
    /// </summary>
    private async Task<IReadOnlyList<ResultInfo>> DuplicateTasksAsync(IList taskVms, CancellationToken token)
    {
        var tasks = taskVms.OfType<TaskViewModel>().Select(vm => vm.Task).ToList();

        // Only the first unsupported task is named. Nothing is duplicated and UserCancel is
        // returned.
        if (tasks.Any(t => t.HasNotSupportedConfiguration()))
        {
            StringWithTimestamp displayName = tasks.First(t => t.HasNotSupportedConfiguration()).DisplayName;

            ModalDialog.ShowError(
                title: PellaTia.Resources.Scheduler_DuplicateError_UnsupportedTaskFormatTitle,
                content: string.Format(PellaTia.Resources.Scheduler_DuplicateError_UnsupportedTaskFormatMessage,
                    displayName));

            return new List<ResultInfo>() {ResultInfo.UserCancel};
        }

        var taskTypes = tasks.Select(t => t.Header.Type).ToHashSet().Select(t => t.ToString()).ToList();
        // Recorded before any duplicate is attempted.
        Statistic.Add(StatActionType.SchedulerTasksDuplicate, builder => builder
            .WithProperty("numberOfTasks", tasks.Count)
            .WithProperty("sourceView", "overview")
            .WithProperty("taskTypes", taskTypes)
        );
        
        // Copies are made with openToEdit false, so none of them opens in the pane. Results keep
        // the input order.
        var result = await Task.WhenAll(tasks.Select(t => Task.Run(() =>
            DuplicateTaskAsync(t, token), token)));
        
        if (result.Any(t => t.IsOk))
        {
            // For one task the toast names it. For several, it counts the successes, so 2 of 3
            // succeeding gives a count of 2.
            _toastNotificationService.NotifyLocal(new ToastNotificationArgs()
            {
                Level = ToastNotificationLevel.Information,
                Message = tasks.Count == 1 
                    ? string.Format(PellaTia.Resources.Scheduler_ToastNotification_TaskDuplicated, tasks[0].DisplayName.Value) 
                    : string.Format(PellaTia.Resources.Scheduler_ToastNotification_NTasksDuplicated, result.Count(t => t.IsOk))
            });
        }
        
        return result;
    }

    /// <param name="task">Task that will be duplicated</param>
    /// <param name="token">cancellation token</param>
    /// <param name="openToEdit">If true also previous task will be closed and selected newly duplicated task to edit it </param>
    private async Task<ResultInfo> DuplicateTaskFromDetailsAsync(LibSchedulerTask task, CancellationToken token, bool openToEdit = false)
    {
        // A pane for a new, unsaved task has no OriginalTask, so it yields UserCancel and nothing
        // is recorded.
        if (task is null) return ResultInfo.UserCancel;
        
        var result = await DuplicateTaskAsync(task, token, openToEdit);
        if (!result.IsOk) return result;

        // Only successes are recorded, and numberOfTasks is passed as the string "1".
        Statistic.Add(StatActionType.SchedulerTasksDuplicate, builder => builder
            .WithProperty("numberOfTasks", "1")
            .WithProperty("sourceView", "details")
            .WithProperty("taskType", task.Header.Type)
        );
        
        _toastNotificationService.NotifyLocal(new ToastNotificationArgs
        {
            Level = ToastNotificationLevel.Information,
            Message = string.Format(PellaTia.Resources.Scheduler_ToastNotification_TaskDuplicated, task?.DisplayName.Value)
        });

        return result;
    }
    
    /// <summary>
    /// Adds a copy built by the table to the cache. With openToEdit it opens the copy once the
    /// table next reports an update.
    /// </summary>
    private async Task<ResultInfo> DuplicateTaskAsync(LibSchedulerTask task, CancellationToken token, bool openToEdit = false)
    {
        if (task is null) return ResultInfo.UserCancel;

        using var source = CancellationTokenSource.CreateLinkedTokenSource(token);

        var appContext = new Context("ExportScheduler")
        {
            CancellationToken = source.Token
        };
        
        var duplicated = await TasksTableVm.GetDuplicate(task);
        // Diffing against null produces an add event for the whole copy.
        var taskDiff = TaskDiff.Get(duplicated, null);

        var add = taskDiff.GetAddEvent();

        // One-shot handler. It detaches on its first call, then selects the copy and opens a pane
        // built from the selected row.
        async void OnDuplicatedTaskEvent(object sender, EventArgs e)
        {
            TasksTableVm.TasksUpdated -= OnDuplicatedTaskEvent;

            await TasksTableVm.SelectTaskAsync(duplicated);

            if (TasksTableVm.SelectedTask is not null)
            {
                var args = await TasksTableVm.SelectedTask.GetArgsAsync();

                TaskDetailsVm = args.Create<TaskDetailsViewModel>();
            }
        }

        if (openToEdit)
        {
            // Attached before the add is sent, so an update raised while the add is pending still
            // reaches it.
            TasksTableVm.TasksUpdated += OnDuplicatedTaskEvent;
        }

        var addResult = await _cacheClientWorker.OnTaskDefinitionEventAsync(appContext, add);
        if (!addResult.IsOk)
        {
            // If the add failed, the handler is removed so a later, unrelated update does not open
            // a pane.
            TasksTableVm.TasksUpdated -= OnDuplicatedTaskEvent;
        }

        return addResult;
    }

    /// <summary>
    /// Exports the pane's task and records the statistic only on success. The taskTypes property
    /// holds a single type here.
    /// </summary>
    private static async Task<ExportResult> ExportTaskFromDetailsAsync(TaskDetailsViewModel vm, CancellationToken ct)
    {
        var task = vm?.OriginalTask;
            
        var result = await TasksExporter.ExportTaskAsync(vm?.OriginalTask);
            
        if (!result.ResultInfo.IsOk) return result;
            
        Statistic.Add(StatActionType.SchedulerTasksExport, builder => builder
            .WithProperty("numberOfTasks", 1)
            .WithProperty("sourceView", "details")
            .WithProperty("taskTypes", task.Header.Type)
        );
        
        return result;
    }

    /// <summary>
    /// A null selection exports an empty list.
    /// </summary>
    private static async Task<IList<ExportResult>> ExportTasksAsync(IList list, CancellationToken ct)
    {
        var tasks = list?
            .OfType<TaskViewModel>()
            .Select(t => t.Task)
            .ToList() ?? new List<LibSchedulerTask>();

        var results = await TasksExporter.ExportTasksAsync(tasks);

        // Any failed export skips the statistic and returns all results for the Completed handler.
        if (results.Any(result => !result.ResultInfo.IsOk)) return results;

        var taskTypes = tasks.Select(t => t.Header.Type).ToHashSet().Select(t => t.ToString()).ToList();
        Statistic.Add(StatActionType.SchedulerTasksExport, builder => builder
            .WithProperty("numberOfTasks", results.Count)
            .WithProperty("sourceView", "overview")
            .WithProperty("taskTypes", taskTypes)
        );
        
        return results;
    }

    /// <summary>
    /// The import statistics and toasts are produced later by ImportCommand_OnCompleted.
    /// </summary>
    private async Task<IList<ImportResult>> ImportTasksAsync()
    {
        return await TasksImporter.ImportTasksAsync(_cacheClientWorker);
    }
    
    /// <summary>
    /// Records a details-view run and then calls the List overload directly, so the overview
    /// statistic is not added as well.
    /// </summary>
    private async Task<ResultInfo> RunTaskAsync(LibSchedulerTask task)
    {
        Statistic.Add(StatActionType.SchedulerTasksRun, builder => builder
            .WithProperty("numberOfTasks", 1)
            .WithProperty("sourceView", "details")
        );

        var results = await RunTasksAsync(new List<LibSchedulerTask> { task });

        // The list can be empty when an export task without source models was skipped, and that
        // case becomes UserCancel.
        return results.Any() ? results.First() : ResultInfo.UserCancel;
    }

    /// <summary>
    /// numberOfTasks counts every item in the list, including ones that are not TaskViewModel.
    /// </summary>
    private async Task<List<ResultInfo>> RunTasksAsync(IList taskVms)
    {
        if (taskVms is null) return new List<ResultInfo>();

        Statistic.Add(StatActionType.SchedulerTasksRun, builder => builder
            .WithProperty("numberOfTasks", taskVms.Count)
            .WithProperty("sourceView", "overview")
        );
        
        return await RunTasksAsync(taskVms.OfType<TaskViewModel>().Select(vm => vm.Task).ToList());
    }
    
    /// <summary>
    /// Checks that a SchedulerGui app is registered and all tasks are runnable, then enqueues them
    /// one by one as manual runs.
    /// </summary>
    private async Task<List<ResultInfo>> RunTasksAsync(List<LibSchedulerTask> tasks)
    {
        var schedulerMaster = ServiceClient.Singleton.FindApp(app
            => app.config.type == AppType.SchedulerGui);

        // Without that app nothing is enqueued, and a single error result explains that the
        // service is not running.
        if (schedulerMaster is null)
        {
            return new List<ResultInfo> { new(Result.SchedulerServiceNotStartedError, info: PellaTia.Resources.Scheduler_ServiceIsNotRunningError) };
        }

        // Like the next check, this stops the whole batch before anything is enqueued.
        if (tasks.Any(t => t.HasNotSupportedConfiguration()))
        {
            var displayName = tasks.First(t => t.HasNotSupportedConfiguration()).DisplayName;
            
            ModalDialog.ShowError(
                title: PellaTia.Resources.Scheduler_RunError_UnsupportedTaskFormatTitle, 
                content: string.Format(PellaTia.Resources.Scheduler_RunError_UnsupportedTaskFormatMessage, displayName));

            return new List<ResultInfo> { ResultInfo.UserCancel};
        }

        if (tasks.Any(t => t.ProjectReference.GetProjectItemProvider().IsUnavailable))
        {
            ModalDialog.ShowError(
                title: PellaTia.Resources.Scheduler_RunError_ProjectDataIsUnavailable, 
                content: PellaTia.Resources.Scheduler_RunError_ProjectDataIsUnavailable_Description);

            return new List<ResultInfo> { ResultInfo.UserCancel};
        }
        
        var sched = RPC.GetClient<ICacheMaster>();
        var results = new List<ResultInfo>();

        foreach (var task in tasks)
        {
            // Only an export task whose ExportData has an empty model list is skipped. If
            // ExportData is null, the test is null is false, which is false, so the task is still
            // enqueued.
            if (task is Library.Tasks.Export.ExportTask exportTask && (exportTask.ExportData?.Models.Any() is false))
            {
                ModalDialog.ShowError(
                    PellaTia.Resources.Scheduler_TasksTable_NoSourceModelTitle,
                    string.Format(PellaTia.Resources.Scheduler_TasksTable_NoSourceModelMessage, task.DisplayName.Value));

                // Skipped tasks add no result, so results can be shorter than tasks.
                continue;
            }
            
            // Uses the current local time as the run time, marked as a manual run.
            UpcomingTask upcomingTask = new(DateTime.Now, task);
            ResultInfo res = await _cacheClientWorker.Enqueue(upcomingTask, isManualRun: true);
            
            results.Add(res);

            // Called after each Enqueue whatever its result.
            await sched.ActionNotifyTaskRunEnqueued(_appMaster, task.DisplayName.Value);
        }

        return results;
    }
    
    #endregion
    
    #region Process handlers
    
    /// <summary>
    /// 
    /// Cache handlers
    /// 
    /// </summary>

    private async void CacheClientWorker_OnTaskDefinitionEvent(TaskDefinitionEventArgs e)
    {
        // Inactive tabs ignore changes and refresh through LoadTasksAsync instead.
        if (!IsActive) return;

        await AsyncUtil.SynchronizationContextUI;

        // A deletion of the task shown in the pane cancels any pending discard prompt, warns the
        // user, and closes the pane.
        if (e.Operation == TaskDefinitionOperationType.Deleted && ViewType == ViewType.TaskDetails &&
            TaskDetailsVm?.OriginalTask?.Uuid == e.Task.Uuid)
        {
            await AsyncUtil.SynchronizationContextUI;

            if (TaskDetailsVm.DiscardChangesRequested) TaskDetailsVm.AbortDiscardChangesRequest();
                
            var discardCaption = PellaTia.Resources.Scheduler_TaskViewOrEdit_TaskRemovedDialogTitle;
            // The message depends on whether the pane was in edit or view mode.
            var discardMessage = TaskDetailsVm.ViewMode == DetailsMode.Edit
                ? string.Format(PellaTia.Resources.Scheduler_TaskViewOrEdit_TaskRemovedUnableEditDialogTitle, TaskDetailsVm.TaskHeaderVm.TaskName)
                : string.Format(PellaTia.Resources.Scheduler_TaskViewOrEdit_TaskRemovedUnableViewDialogTitle, TaskDetailsVm.TaskHeaderVm.TaskName);
            ModalDialog.ShowWarning(discardCaption, discardMessage);
                
            TaskDetailsVm = null;
        }

        switch (e.Operation)
        {
            case TaskDefinitionOperationType.Deleted:
            {
                // The row is found before removal so its project and type can still be checked
                // afterwards.
                var removed = await TasksTableVm.FindAsync(e.Task.Uuid);

                await TasksTableVm.RemoveAsync(e.Task.Uuid);

                if (removed is null) break;

                await AsyncUtil.SynchronizationContextUI;

                // A project name or task type is dropped from the filter only when no remaining
                // row uses it.
                if (!await TasksTableVm.AnyAsync(t => t.ProjectName == removed.ProjectName))
                {
                    FilterVm.ProjectNames.Remove(removed.ProjectName);
                }

                if (!await TasksTableVm.AnyAsync(t => t.TaskTypeShortString == removed.TaskTypeShortString))
                {
                    FilterVm.TaskTypes.Remove(removed.TaskTypeShortString);
                }

                break;
            }
            case TaskDefinitionOperationType.Added:
                // An Added event for a row that already exists is handled as an update.
                if (await TasksTableVm.FindAsync(e.Task.Uuid) is null)
                {
                    await AddNewTaskAsync();
                    break;
                }

                await UpdateExistingTaskAsync();
                break;
            case TaskDefinitionOperationType.Modified:
                await UpdateExistingTaskAsync();
                break;
        }

        return;

        // Reads the full definition from the cache. An unparsable or missing one adds nothing.
        async Task AddNewTaskAsync()
        {
            var taskDefinition = (await _cacheClientWorker.GetTaskDefinitionAsync(new Context(nameof(CacheClientWorker_OnTaskDefinitionEvent)), e.Task.Uuid)).Item2;
            var task = taskDefinition != null ? TaskConverter.TryParseProto(taskDefinition) : null;

            if (task is null) return;

            // Checked again after the awaits, so the same Uuid is never added twice.
            if (await TasksTableVm.AnyAsync(t => t.Task.Uuid == task.Uuid)) return;

            var newTaskVm = new TaskViewModel(task);

            await TasksTableVm.AddAsync(newTaskVm);

            await AsyncUtil.SynchronizationContextUI;

            // The type is appended straight away. The project name waits for the row's project
            // item.
            FilterVm.SetTaskTypes(FilterVm.TaskTypes.Append(newTaskVm.TaskTypeShortString));

            // Registered through AddOnLoadedOrInvoke on the new row's ProjectItemProvider.
            newTaskVm.ProjectItemProvider.AddOnLoadedOrInvoke(OnProjectLoaded);

            return;

            async void OnProjectLoaded(object sender, RevisionControl.ProjectItem projectItem)
            {
                await AsyncUtil.SynchronizationContextUI;

                // A null item or title falls back to the project-inaccessible text.
                FilterVm.SetProjectNames(FilterVm.ProjectNames.Append(projectItem?.Title ?? PellaTia.Resources.ProjectInaccessible));
            }
        }

        // Rebuilds the row from the cache's latest definition and last run, keeping its selection.
        async Task UpdateExistingTaskAsync()
        {
            if (e.Operation == TaskDefinitionOperationType.Added)
            {
                // Only for Added events on an existing row. The project list reload runs in the
                // background and is not awaited.
                _ = Task.Run(() => RevisionControl.LoadProjectsListAsync());
            }

            var taskRun = (await _cacheClientWorker.GetLastTaskRunAsync(new Context(nameof(CacheClientWorker_OnTaskDefinitionEvent)), e.Task.Uuid)).Item2;

            var taskDefinition = (await _cacheClientWorker.GetTaskDefinitionAsync(new Context(nameof(CacheClientWorker_OnTaskDefinitionEvent)), e.Task.Uuid)).Item2;
            var task = taskDefinition != null ? TaskConverter.TryParseProto(taskDefinition) : null;

            if (task is null) return;

            var existingTask = await TasksTableVm.FindAsync(e.Task.Uuid);

            var updatedTask = new TaskViewModel(task, taskRun)
            {
                IsSelected = existingTask?.IsSelected ?? false
            };

            await TasksTableVm.UpdateAsync(updatedTask);

            // If no row existed before, the filter lists are left unchanged.
            if (existingTask is null) return;

            await AsyncUtil.SynchronizationContextUI;

            // The old row's project and type are removed if no row uses them any more. The new
            // row's values are added again below.
            if (!await TasksTableVm.AnyAsync(t => t.ProjectName == existingTask.ProjectName))
            {
                FilterVm.ProjectNames.Remove(existingTask.ProjectName);
            }
            
            if (!await TasksTableVm.AnyAsync(t => t.TaskTypeShortString == existingTask.TaskTypeShortString))
            {
                FilterVm.TaskTypes.Remove(existingTask.TaskTypeShortString);
            }

            updatedTask.ProjectItemProvider.AddOnLoadedOrInvoke(OnProjectLoaded);

            FilterVm.SetTaskTypes(FilterVm.TaskTypes.Append(updatedTask.TaskTypeShortString));

            return;

            async void OnProjectLoaded(object sender, RevisionControl.ProjectItem item)
            {
                await AsyncUtil.SynchronizationContextUI;

                FilterVm.SetProjectNames(FilterVm.ProjectNames.Append(item?.Title ?? PellaTia.Resources.ProjectInaccessible));
            }
        }
    }

    /// <summary>
    /// Updates the queued and running flags of an existing row when a run is enqueued or dequeued.
    /// Other run operations are ignored.
    /// </summary>
    private async void CacheClientWorker_OnTaskRunEvent(TaskRunEventArgs e)
    {
        switch (e.Operation)
        {
            case TaskRunOperationType.Enqueued:
            case TaskRunOperationType.Dequeued:
                break;
            default:
                return;
        }

        var context = new Context(nameof(CacheClientWorker_OnTaskRunEvent));
        // The run is looked up in the cache, and the event only supplies its Uuid.
        var taskRun = (await _cacheClientWorker.GetTaskRunAsync(context, e.TaskRun.Uuid)).Item2;
        if (taskRun is null) return;

        var taskDefinition = (await _cacheClientWorker.GetTaskDefinitionAsync(context, taskRun.TaskUuid)).Item2;
        var task = taskDefinition != null ? TaskConverter.ParseProto(taskDefinition.Value) : null;
        
        if (task is null) return;
        // Runs for tasks without a row are ignored. This handler never adds rows.
        if (await TasksTableVm.FindAsync(taskRun.TaskUuid) is not { } existingTask) return;
        (bool isQueued, bool isRunning) = taskRun.StateEnum switch
        {
            TaskRunStateEnum.Queued => (true, false),
            TaskRunStateEnum.ExecutionStarted => (false, true),
            _ => (false, false)
        };

        // Queued maps to queued only, ExecutionStarted to running only, and any other state to
        // neither. A Dequeued event whose run reports ExecutionStarted therefore shows the row as
        // running.
        var updatedTask = new TaskViewModel(task, taskRun)
        {
            IsSelected = existingTask.IsSelected,
            IsRunning = isRunning,
            IsQueued = isQueued
        };

        await TasksTableVm.UpdateAsync(updatedTask);
    }
    
    /// <summary>
    /// 
    /// Commands handlers
    /// 
    /// </summary>

    private async void RunFromDetailsCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
    {
        // A successful run needs no feedback.
        if (e is { IsSuccessfullyCompleted: true } && e.Result.IsOk) return;
        
        // An AlreadyRunning result with info becomes an information toast instead of an error
        // dialog.
        if (e.Result.res == Result.AlreadyRunning && !string.IsNullOrEmpty(e.Result.info))
        {
            await _toastNotificationService.RequestNotifyAsync(_appMaster, _appMaster, new Context("RunningTask"), new ToastNotificationArgs() { Level = ToastNotificationLevel.Information,
                Message = e.Result.info
            });
            
            return;
        }

        await AsyncCommandResultsParser.ParseAsync(PellaTia.Resources.Scheduler_RunTask_CannotRunTaskErrorDialog_Title, e.Exception, e.Result);
    }

    private async void RunCommand_OnCompleted(object sender, NotifyTaskCompletion<List<ResultInfo>> e)
    {
        // Nothing is shown when every result is OK or there are no results.
        if (e is { IsSuccessfullyCompleted: true } && (e.Result?.All(r => r.IsOk) ?? true)) return;

        // If any result is AlreadyRunning, a toast is shown for each of those results that has
        // info, and the method then returns without showing the error dialog.
        if (e.Result?.Any(r => r.res == Result.AlreadyRunning) == true)
        {
            foreach (var result in e.Result.Where(r => r.res == Result.AlreadyRunning))
            {
                if (string.IsNullOrEmpty(result.info)) continue;

                await _toastNotificationService.RequestNotifyAsync(_appMaster, _appMaster, new Context("RunningTask"),
                    new ToastNotificationArgs()
                    {
                        Level = ToastNotificationLevel.Information,
                        Message = result.info
                    });
            }
            
            return;
        }
        
        await AsyncCommandResultsParser.ParseAsync(PellaTia.Resources.Scheduler_RunTask_CannotRunTaskErrorDialog_Title, e.Exception, e.Result);
    }
    
    /// <summary>
    /// Ends editing after a successful save. It closes the pane if the task was new, because its
    /// OriginalTask is still null.
    /// </summary>
    private async void SaveCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
    {
        if (e.IsCanceled) return;

        if (e is { IsSuccessfullyCompleted: true, Result.IsOk: true })
        {
            TaskDetailsVm?.StopEditing();

            if (TaskDetailsVm?.OriginalTask is null)
            {
                TaskDetailsVm = null;
            }

            return;
        }

        var caption = PellaTia.Resources.Scheduler_SaveTasksErrorDialog_Title;

        // FillTaskForm only shows the generic fill-in-the-form dialog when the pane reports
        // errors. Other outcomes go to the results parser.
        if (e is { IsSuccessfullyCompleted: true, Result: { res: Result.FillTaskForm } } && (TaskDetailsVm?.HasErrors ?? false))
        {
            await AsyncUtil.SynchronizationContextUI;

            var message = PellaTia.Resources.Scheduler_SaveTasksErrorDialog_Message;
            ModalDialog.ShowError(caption, message);
        }
        else
        {
            await AsyncCommandResultsParser.ParseAsync(caption, e.Exception, e.Result);
        }
    }
    
    private async void RemoveFromTableCommand_OnCompleted(object sender, NotifyTaskCompletion<IList<ResultInfo>> e)
    {
        if (e.IsCanceled) return;

        if (e is { IsSuccessfullyCompleted: true, Result: not null } && e.Result.All(r => r.IsOk)) return;
        
        await AsyncCommandResultsParser.ParseAsync(PellaTia.Resources.Scheduler_DeleteTask_CannotDeleteTasksDialog_Title, e.Exception, e.Result);
    }

    /// <summary>
    /// Removes and then adds the handler again, so it ends with exactly one subscription even when
    /// it was never detached.
    /// </summary>
    private async void RemoveFromDetailsCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
    {
        _cacheClientWorker.TaskDefinitionEvent -= CacheClientWorker_OnTaskDefinitionEvent;
        _cacheClientWorker.TaskDefinitionEvent += CacheClientWorker_OnTaskDefinitionEvent;
        
        if (e.IsCanceled) return;

        await AsyncCommandResultsParser.ParseAsync(PellaTia.Resources.Scheduler_DeleteTask_CannotDeleteTasksDialog_Title, e.Exception, e.Result);
    }
    
    /// <summary>
    /// Records import statistics, toasts the successes, and lists failed files. A single user
    /// cancel anywhere suppresses everything.
    /// </summary>
    private async void ImportCommand_OnCompleted(object sender, NotifyTaskCompletion<IList<ImportResult>> e)
    {
        var importResults = e.Result;

        if (importResults?.Any(r => r.ResultInfo.IsUserCancel) == true) return;

        if (importResults is not null)
        {
            // Tasks are counted as created even for results whose ResultInfo is not OK, as long as
            // a Task is present.
            LibSchedulerTask[] validTasks = importResults.Where(r => r.Task is not null).Select(r => r.Task).ToArray();
            List<string> taskTypes = validTasks.Select(t => t.Header.Type).ToHashSet().Select(t => t.ToString()).ToList();
            
            Statistic.Add(StatActionType.SchedulerTasksImport, builder =>
            {
                builder
                    .WithProperty("numberOfTasks", importResults.Count)
                    .WithProperty("taskTypes", taskTypes)
                    .WithProperty("successFullImports", importResults.Count(r => r.ResultInfo.IsOk));

                if (importResults.Any(r => r.ResultInfo.IsOk is false))
                {
                    // Counts the results whose ResultInfo is not OK.
                    builder.WithProperty("failedImports", importResults.Where(r => !r.ResultInfo.IsOk).Select(r => r.ResultInfo.info).Count());
                }
            });

            foreach (LibSchedulerTask task in validTasks)
            {
                AddStatisticEventOnTaskCreated(task, source: "Import");   
            }
        }

        // With no results, or no file path on any of them, only a generic failure dialog is shown.
        // Its title is the single-task one when there is exactly one result.
        if (importResults is null || importResults.All(ir => string.IsNullOrEmpty(ir.FilePath)))
        {
            await AsyncCommandResultsParser.ParseAsync(
                importResults?.Count == 1 ? PellaTia.Resources.Scheduler_ImportFailedTitle_SingleTask : PellaTia.Resources.Scheduler_ImportFailedTitle_MultipleTasks,
                e.Exception,
                new ResultInfo(Result.Fail, PellaTia.Resources.PleaseContactService));

            return;
        }

        var successfullyImported = importResults.Where(r => r.ResultInfo.IsOk).ToList();
        if (successfullyImported.Any())
        {
            string message = successfullyImported.Count == 1 
                ? string.Format(PellaTia.Resources.Scheduler_ToastNotification_TaskImported, successfullyImported.First().Task.DisplayName.Value) 
                : string.Format(PellaTia.Resources.Scheduler_ToastNotification_NTasksImported, successfullyImported.Count );
            
            await _toastNotificationService.RequestNotifyAsync(_appMaster, _appMaster, new Context("Import tasks") , new ToastNotificationArgs()
                { Level = ToastNotificationLevel.Information, Message = message});
        }
        
        // User cancels are excluded from failures.
        var failedIr = importResults.Where(r =>
        {
            var info = r.ResultInfo;
            return info.IsOk is false && info.IsUserCancel is false;
        }).ToList();

        // Nothing more is shown after a clean completion with no failures, or after cancellation.
        if (e.IsSuccessfullyCompleted && failedIr.Any() is false || e.IsCanceled) return;

        if (failedIr.Any())
        {
            var caption = importResults?.Count == 1
                ? PellaTia.Resources.Scheduler_ImportFailedTitle_SingleTask
                : PellaTia.Resources.Scheduler_ImportFailedTitle_MultipleTasks;

            // The error control lists the file path of each failed import.
            var control = new ImportErrorControl()
            {
                ImportFilePath = failedIr.Select(ir => ir.FilePath).ToList(),
            };

            await AsyncCommandResultsParser.ParseAsync(caption, e.Exception, control, showWindowInTaskbar: true);
        }
    }

    private static async void DuplicateCommand_OnCompleted(object sender, NotifyTaskCompletion<IReadOnlyList<ResultInfo>> e)
    {
        // The dialog appears only for faults or when some result is not OK.
        if (e.IsSuccessfullyCompleted && e.Result?.All(r => r.IsOk) == true || e.IsCanceled) return;
        await AsyncCommandResultsParser.ParseAsync(PellaTia.Resources.Scheduler_PublishToEvvirel_CannotDuplicateTasks, e.Exception, e.Result);
    }
    
    private static async void ExportFromDetailsCommand_OnCompleted(object sender, NotifyTaskCompletion<ExportResult> e)
    {
        // Nothing is shown when the command completed or was cancelled and the result is OK or a
        // user cancel.
        if ((e.IsSuccessfullyCompleted || e.IsCanceled)
            && (e.Result?.ResultInfo.IsOk == true || e.Result?.ResultInfo.IsUserCancel == true)) return;

        var caption = PellaTia.Resources.Scheduler_MasterTableViewModel_ExportErrorSingleTitle;

        // Without a Task there is nothing for ExportErrorControl to show, so a generic message is
        // used.
        if (e.Result?.Task is null)
        {
            await AsyncCommandResultsParser.ParseAsync(caption, e.Exception, new ResultInfo(Result.Fail, PellaTia.Resources.PleaseContactService));
        }
        else
        {
            var control = new ExportErrorControl() {ExportTasks = new List<ExportResult>() {e.Result}};
            await AsyncCommandResultsParser.ParseAsync(caption, e.Exception, control, showWindowInTaskbar: true);
        }
    }
    
    private static async void ExportFromTableCommand_OnCompleted(object sender, NotifyTaskCompletion<IList<ExportResult>> e)
    {
        var exportResults = e.Result;

        var failedExportResults = exportResults?.Where(r =>
        {
            var info = r.ResultInfo;
            return info.IsOk is false && info.IsUserCancel is false;
        }).ToList();
        
        // Nothing is shown after a clean completion without failures, or after cancellation.
        if (e.IsSuccessfullyCompleted && failedExportResults?.Any() is not true || e.IsCanceled) return;

        var caption = failedExportResults?.Count == 1
            ? PellaTia.Resources.Scheduler_MasterTableViewModel_ExportErrorSingleTitle
            : PellaTia.Resources.Scheduler_MasterTableViewModel_ExportErrorTitle;

        if (failedExportResults is not null)
        {
            // One failed result without a Task switches the whole report to the generic message.
            if (failedExportResults.Any(er => er.Task is null))
            {
                await AsyncCommandResultsParser.ParseAsync(caption, e.Exception, new ResultInfo(Result.Fail, PellaTia.Resources.PleaseContactService));
                return;
            }
        }

        var control = new ExportErrorControl() { ExportTasks = failedExportResults };
        await AsyncCommandResultsParser.ParseAsync(caption, e.Exception, control, showWindowInTaskbar: true);
    }

    private static async void DuplicateFromDetailsCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
    {
        // The dialog appears only when the command faulted or returned a non-OK result.
        if (e is { IsSuccessfullyCompleted: true, Result.IsOk: true } || e.IsCanceled) return;

        await AsyncCommandResultsParser.ParseAsync(PellaTia.Resources.Scheduler_PublishToEvvirel_CannotDuplicateTask, e.Exception, e.Result);
    }
    
    #endregion
    
    /// <summary>
    /// Returns false for a missing or inaccessible project and throws on any other non-OK result.
    /// AddOrModifyTaskAsync catches that exception.
    /// </summary>
    private async Task<bool> IsUpdatableCloudProject(ProjectReferenceV2 projectReference, Context context)
    {
        (ResultInfo result, ClouderProjectInfo info) cloudProjectInfo = await RevisionControl.CloudProjectClient.GetProjectInfoAsync(context, projectReference);

        if (cloudProjectInfo.result.res is Result.ProjectNotFound or Result.NotFound)
        {
            Log.Write($"Project {projectReference.Value} not found in cloud");
            return false;
        }
        
        if (cloudProjectInfo.result.res is Result.NoAccess)
        {
            Log.Write($"Access denied to project {projectReference.Value}");
            return false;
        }
        
        if (cloudProjectInfo.result.res != Result.Ok)
        {
            throw new Exception($"Error getting project info: {projectReference.Value}, error: {cloudProjectInfo.result.res}");
        }

        // Updatable when neither archived nor suspended, or whenever the user is the owner. An
        // archived project owned by the user gives true, while an archived project with any other
        // access level gives false.
        return cloudProjectInfo.info is { archived: false, suspended: false } ||
               cloudProjectInfo.info.accessLevel == ProjectAccess.Owner;
    }

    /// <summary>
    /// Adds StatisticEvent for SchedulerTaskAdd statistic event with timer duration. Resets Timer after statistic event is added. 
    /// </summary>
    /// <param name="task">Added scheduler task</param>
    /// <param name="source">Source of adding. Possible values are "Manual" and "Import"</param>
    private void AddStatisticEventOnTaskCreated(LibSchedulerTask task, string source)
    {
        try
        {
            // Even a null task reaches the finally block, so the timer is still reset.
            if (task is null) return;

            switch (task.Header.Type)
            {
                case TaskType.Import:
                    // The cast through long drops the fraction, so 12.9 elapsed seconds are
                    // recorded as 12.
                    Statistic.Add(StatActionType.SchedulerTaskAdd, builder =>  
                        builder
                            .WithDuration((float)(long)_createNewTaskTimer.Elapsed.TotalSeconds)
                            .WithProperty("source", source)
                            .WithImportTaskProperties((ExportTask)task)
                            .WithTaskSchedule(task.Schedule.Value)
                            .WithAdditionActionAndUserNotifications(task));
                    return;
                case TaskType.ClashDetection:
                    Statistic.Add(StatActionType.SchedulerClashDetectionTaskAdd, builder =>  
                        builder
                            .WithDuration((float)(long)_createNewTaskTimer.Elapsed.TotalSeconds)
                            .WithProperty("source", source)
                            .WithClashDetectionTaskProperties((ClashDetectionTask)task)
                            .WithTaskSchedule(task.Schedule.Value)
                            .WithAdditionActionAndUserNotifications(task));
                    return;
            }
        }
        finally
        {
            // The reset runs on every path, including types that record nothing and builder
            // failures.
            _createNewTaskTimer.Reset();
        }
    }
}
