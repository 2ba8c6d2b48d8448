/*
 * Drives the upcoming-tasks table tab. It loads scheduled runs from the CacheClientWorker into
 * UpcomingTasksTableVm, keeps the filter's project and task-type lists matched to what was loaded,
 * and opens a details pane for one row. Skipping a run, or undoing a skip, for one row or for all
 * selected rows, edits the task's SkipConditions list in place. It then sends a Modify event for
 * that field through the cache worker and rolls the list back when the result is not OK. The
 * worker's TaskDefinitionEvent triggers a reload. Batch operations detach that handler while they
 * run and reload once at the end. Reloads are serialized by a try-lock and a one-slot semaphore,
 * and they only load while IsActive is true.
 */
using System.Windows.Input;
using amazon.lib;
using amazon.lib.StatisticEvent;
using PellaTia;
using Scheduler.Gui.Common;
using Scheduler.Library.Cache;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Tasks.ScenesMerge;
using static Scheduler.Library.VerySimpleLocker;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using vim;
using vim.AppOp;
// ReSharper disable once RedundantUsingDirective
using ralveto.DataModels;

namespace Scheduler.Gui.ViewModels;

public class UpcomingTableViewModel : BaseViewModel
{
    /// <summary>
    /// Used both to load the table and to send skip-condition changes; its TaskDefinitionEvent is
    /// subscribed in the constructor and detached only for the duration of a batch skip or undo.
    /// </summary>
    private readonly CacheClientWorker _cacheClientWorker;
    /// <summary>
    /// One slot, so at most one LoadTasksAsync body runs at a time; it is released in a finally
    /// block even when loading throws.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);
    /// <summary>
    /// Taken with TryLock at the start of LoadTasksAsync; a null locker ends that call at once,
    /// without waiting on the semaphore or loading.
    /// </summary>
    private readonly LockObject _lock = new();

    private bool _isActive;
    private ViewType _viewType;
    private UpcomingTaskDetailsViewModel? _upcomingTaskDetailsVm;

    public WorkSessionTimer SessionTimer { get; } = new();
    public event EventHandler<ISchedulerTask>? GoToTask;

    /// <summary>
    /// Both warnings start visible; in this class only the two hide commands turn them off, and
    /// nothing here turns them back on.
    /// </summary>
    private bool _unsupportedTasksWarningIsVisible = true;

    private bool _unsupportedSkippedTasksWarningIsVisible = true;

    public UpcomingTableViewModel(CacheClientWorker cache)
    {
        _cacheClientWorker = cache;
        _cacheClientWorker.TaskDefinitionEvent += CacheClientWorker_OnTaskDefinitionEvent;
        HideUnsupportedTasksWarningCommand = new Command(_ => UnsupportedTasksWarningIsVisible = false);
        HideUnsupportedSkippedTasksWarningCommand = new Command(_ => UnsupportedSkippedTasksWarningIsVisible = false);

        // The batch commands ignore their command parameter; the batch methods read the selection
        // from UpcomingTasks themselves.
        UpcomingTasksTableVm = new UpcomingTasksTableViewModel
        {
            SkipTasksCommand = new AsyncCommand<List<ResultInfo>>((_, ct) => SkipTasksAsync(ct)),
            UndoSkipTasksCommand = new AsyncCommand<List<ResultInfo>>((_, ct) => UndoSkipTasksAsync(ct))
        };
        FilterVm = new FilterViewModel(TabType.UpcomingTable, FilterSettings.UpcomingTable);
        FilterVm.Changed += UpcomingTasksTableVm.Filter_OnChanged;
        // Only project names are refreshed here, on the UI context, from the tasks already loaded;
        // task types are left as they were.
        RevisionControl.OnProjectsListLoadEnded += async () =>
        {
            await AsyncUtil.SynchronizationContextUI;
            var projectNames = UpcomingTasksTableVm.GetLoadedTasksProjectNames();
            FilterVm.SetProjectNames(projectNames);
        };
    }

    public ICommand HideUnsupportedTasksWarningCommand { get; }
    public ICommand HideUnsupportedSkippedTasksWarningCommand { get; }

    /// <summary>
    /// The session timer runs only while the tab is active, and LoadTasksAsync does nothing while
    /// this is false, so an inactive tab is not refreshed by cache events.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;
            if (value) SessionTimer.Resume();
            else SessionTimer.Pause();
        }
    }

    public UpcomingTasksTableViewModel UpcomingTasksTableVm { get; }
    public FilterViewModel FilterVm { get; }

    public bool UnsupportedTasksWarningIsVisible
    {
        get => _unsupportedTasksWarningIsVisible;
        set => SetField(ref _unsupportedTasksWarningIsVisible, value);
    }

    public bool UnsupportedSkippedTasksWarningIsVisible
    {
        get => _unsupportedSkippedTasksWarningIsVisible;
        set => SetField(ref _unsupportedSkippedTasksWarningIsVisible, value);
    }

    /// <summary>
    /// Forwarded to the table view model so both keep the same layout value.
    /// </summary>
    public ViewType ViewType
    {
        get => _viewType;
        set
        {
            SetField(ref _viewType, value);
            UpcomingTasksTableVm.ViewType = value;
        }
    }

    /// <summary>
    /// ViewType is derived from the new value: null gives TableMainView and any details view model
    /// gives TableViewAndSubTask.
    /// </summary>
    public UpcomingTaskDetailsViewModel? UpcomingTaskDetailsVm
    {
        get => _upcomingTaskDetailsVm;
        set
        {
            SetField(ref _upcomingTaskDetailsVm, null);
            if (value != null) SetField(ref _upcomingTaskDetailsVm, value);
            ViewType = value == null ? ViewType.TableMainView : ViewType.TableViewAndSubTask;
        }
    }

    /// <summary>
    /// Reloads the table, rebuilds the filter lists and, when a details pane is open, refreshes or
    /// closes it. A call made while another holds the lock returns at once instead of queueing.
    /// </summary>
    public async Task LoadTasksAsync()
    {
        using (var locker = _lock.TryLock())
        {
            if (locker == null) return;
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsActive)
                {
                    // ConfigureAwait(false) lets the continuation leave the UI thread, so the code
                    // switches back to the UI context before it reads loaded tasks or touches the
                    // filter.
                    await UpcomingTasksTableVm.LoadTasksAsync(_cacheClientWorker).ConfigureAwait(false);
                    // Re-build filters projects lists
                    await AsyncUtil.SynchronizationContextUI;
                    var projectNames = UpcomingTasksTableVm.GetLoadedTasksProjectNames();
                    var taskTypes = UpcomingTasksTableVm.GetLoadedTasksTypes();
                    FilterVm.SetProjectNames(projectNames);
                    FilterVm.SetTaskTypes(taskTypes);

                    // The open details are matched against the reloaded rows. If the row is gone
                    // the pane is closed; otherwise it is rebuilt from the fresh row, still inside
                    // the semaphore.
                    if (UpcomingTaskDetailsVm == null) return;
                    var upcomingTaskVm = await UpcomingTasksTableVm.FindAsync(UpcomingTaskDetailsVm.OriginalUpcomingTaskVm);
                    if (upcomingTaskVm == null)
                    {
                        UpcomingTaskDetailsVm = null;
                        return;
                    }

                    await OnViewingTaskAsync(upcomingTaskVm);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }

    /// <summary>
    /// Builds the details pane for one row: fetches access rights with a loader, picks argument
    /// types by task type, creates the details view model, copies its parts into a new
    /// UpcomingTaskDetailsViewModel and records a statistic.
    /// </summary>
    public async Task OnViewingTaskAsync(UpcomingTaskViewModel taskVm)
    {
        var task = taskVm.Task;
        // The access rights are fetched for every task type, but only the export arguments use
        // them.
        SceneAccessRights? accessRights = await task.GetLinkedAccessRightsAsync().RunWithLoader(Resources.Scheduler_GettingProjectAccessRights);
        // Export uses the first exported model, or null when ExportData is null. Any type other
        // than Export, Import or ClashDetection throws before a pane is created.
        var options = task.Header.Type switch
        {
            TaskType.Export => new ExportTaskDetailsViewModelArgs
            {
                TaskType = TaskType.Export,
                Task = task,
                Model = ((ExportTask)task).ExportData?.Models.FirstOrDefault(),
                AccessRights = accessRights
            },

            TaskType.Import => new ImportTaskDetailsViewModelArgs
            {
                TaskType = TaskType.Import,
                Task = task,
            },

            TaskType.ClashDetection => new ClashDetectionTaskDetailsViewModelArgs
            {
                TaskType = TaskType.ClashDetection,
                Task = task,
            },

            _ => throw new ArgumentOutOfRangeException("Type", task.Header.Type, "Unknown task type")
        };

        // Every sub-view-model is copied from the created view model. The skip, undo, go-to and
        // close commands are bound to this class so that actions from the pane come back here.
        var vm = options.Create<TaskDetailsViewModel>();
        UpcomingTaskDetailsVm = new UpcomingTaskDetailsViewModel
        {
            OriginalTask = vm.OriginalTask,
            TaskHeaderVm = vm.TaskHeaderVm,
            ExportSettingsVm = vm.ExportSettingsVm,
            ImportSettingsVm = vm.ImportSettingsVm,
            ExportModelVm = vm.ExportModelVm,
            ImportModelsVm = vm.ImportModelsVm,
            ClashDetectionVm = vm.ClashDetectionVm,
            ScheduleVm = vm.ScheduleVm,
            AdditionalActionsVm = vm.AdditionalActionsVm,
            OriginalUpcomingTaskVm = taskVm,
            SkipCommand = GetSkipCommand(),
            UndoSkipCommand = GetUndoSkipCommand(),
            GoToTaskCommand = new Command<ISchedulerTask>(OpenTask),
            CloseCommand = new Command(_ => CloseDetails())
        };
        // Init runs only after every property above has been assigned, and the pane is then put
        // into read-only viewing mode.
        UpcomingTaskDetailsVm.Init();
        UpcomingTaskDetailsVm.ViewMode = DetailsMode.Viewing;

        // hasErrors is always reported as false for this action.
        var statEventProperties = new Action<StatisticEventBuilder>(builder =>
        builder
            .WithProperty("scheduleType", TabType.UpcomingTable)
            .WithProperty("taskType", taskVm.Task.Header.Type)
            .WithProperty("hasErrors", false)
        );
        Statistic.Add(StatActionType.Scheduler_UpcomingTasks_ViewTask, statEventProperties);
    }

    private void CloseDetails() => UpcomingTaskDetailsVm = null;

    /// <summary>
    /// A new command is built each time a pane opens. Its Completed handler passes the exception
    /// and result to AsyncCommandResultsParser with the skip-failure dialog title.
    /// </summary>
    private AsyncCommand<UpcomingTaskViewModel, ResultInfo> GetSkipCommand()
    {
        AsyncCommand<UpcomingTaskViewModel, ResultInfo> command = new(SkipTaskAsync);
        command.Completed += async (_, completion) =>
        {
            await AsyncCommandResultsParser.ParseAsync(
                Resources.Scheduler_SkipTask_CannotSkipTask_DialogTtitle,
                completion.Exception, completion.Result);
        };
        return command;
    }

    private AsyncCommand<UpcomingTaskViewModel, ResultInfo> GetUndoSkipCommand()
    {
        AsyncCommand<UpcomingTaskViewModel, ResultInfo> command = new(UndoSkipTaskAsync);
        command.Completed += async (_, completion) =>
        {
            await AsyncCommandResultsParser.ParseAsync(
                Resources.Scheduler_UndoSkipTask_CannotUndoSkipTask_DialogTtitle,
                completion.Exception, completion.Result);
        };
        return command;
    }

    /// <summary>
    /// Skips every selected, not-yet-skipped run and returns the failed results, or a single
    /// ResultInfo.Ok when none failed.
    /// </summary>
    private async Task<List<ResultInfo>> SkipTasksAsync(CancellationToken token)
    {
        // Detached so the refresh handler does not reload while conditions are being edited; the
        // finally block reattaches it.
        _cacheClientWorker.TaskDefinitionEvent -= CacheClientWorker_OnTaskDefinitionEvent;

        var selectedTasks = UpcomingTasksTableVm.UpcomingTasks.Where(t => t.IsSelected);
        var skipTasks = new List<ResultInfo>();

        ResultInfo result;
        Dictionary<ISchedulerTask, List<DateTime>> tasksByConditions;
        try
        {
            // Rows are grouped per task. For example, selected rows A at 10:00, A at 12:00 and an
            // already-skipped B at 09:00 give {A: [10:00, 12:00]}, and B is left out.
            tasksByConditions = selectedTasks
                .Where(t => !t.IsSkipped)
                .GroupBy(t => t.Task)
                .ToDictionary(g => g.Key, g => g.Select(t => t.ScheduledDateTime).ToList());

            foreach (var (task, conditions) in tasksByConditions)
            {
                // A task with unsupported skip conditions is logged and passed over; it is not
                // added to the failures, so the method can return Ok for it.
                if (SchedulerTaskHelpers.IsUnsupported(task.SkipConditions))
                {
                    Log.Write("Skip condition version are not supported");
                    continue;
                }

                // Modify task skip conditions
                var skipConditions = conditions.Select(c => new SkipCondition(c, UserInfo.CurrentUser.FullName));
                // One condition per selected time is appended, tagged with the current user's full
                // name, and the timestamp is set to local now.
                task.SkipConditions.Cast<SkipConditionsView>().Conditions.AddRange(skipConditions);
                task.SkipConditions.Timestamp = DateTime.Now;

                // Upload changes
                var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each upload uses a token linked to the command's token, so cancelling the batch
                // cancels the upload in progress.
                var context = new Context("Scheduler.Gui") { CancellationToken = cts.Token };
                var eventArgs = new TaskDefinitionEventArgs
                {
                    Task = task.ToProto(),
                    Operation = TaskDefinitionOperationType.Modify,
                    ModifiedFields = TaskDefinitionFields.TaskSkipConditions
                };
                result = await _cacheClientWorker.OnTaskDefinitionEventAsync(context, eventArgs);
                // On failure, every condition whose time is in this task's list is removed again,
                // and the failed result is kept for the caller.
                if (!result.IsOk)
                {
                    task.SkipConditions.Cast<SkipConditionsView>().Conditions.RemoveAll(c => conditions.Contains(c.SkipDateTime));
                    skipTasks.Add(result);
                }
            }
        }
        finally
        {
            // Runs even when an upload throws: one reload for the whole batch, and only then is
            // the refresh handler reattached.
            await LoadTasksAsync();
            _cacheClientWorker.TaskDefinitionEvent += CacheClientWorker_OnTaskDefinitionEvent;
        }

        return skipTasks.Any() ? skipTasks : [ResultInfo.Ok];
    }

    /// <summary>
    /// Skips one row from the details pane. An already-skipped row returns Failed, an unsupported
    /// task returns Ok, and otherwise one condition is added and uploaded.
    /// </summary>
    private async Task<ResultInfo> SkipTaskAsync(UpcomingTaskViewModel taskVm, CancellationToken token)
    {
        var task = taskVm.Task;
        var time = taskVm.ScheduledDateTime;

        // Stop executions if task already skipped
        if (taskVm.IsSkipped)
        {
            // The row is already marked skipped, so no condition is added.
            Log.Write($"DateTime {time} already present in SkipConditions, but was marked as skip again.");
            return new ResultInfo(Result.Failed, Resources.Scheduler_UpcomingSchedule_TaskAlreadySkippedError);
        }

        // Check if task supported by the scheduler
        if (SchedulerTaskHelpers.IsUnsupported(task.SkipConditions))
        {
            Log.Write("Skip condition version are not supported");
            // Reported as success, so nothing is changed and no failure result reaches the
            // Completed handler.
            return ResultInfo.Ok;
        }

        // Modify task skip conditions
        var skipCondition = new SkipCondition(time, UserInfo.CurrentUser.FullName);
        // The single condition is added in place before upload, so the task's list already holds
        // it when ToProto builds the payload.
        task.SkipConditions.Cast<SkipConditionsView>().Conditions.Add(skipCondition);
        task.SkipConditions.Timestamp = DateTime.Now;

        // Upload changes
        var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var context = new Context("Scheduler.Gui") { CancellationToken = cts.Token };
        var eventArgs = new TaskDefinitionEventArgs
        {
            Task = task.ToProto(),
            Operation = TaskDefinitionOperationType.Modify,
            ModifiedFields = TaskDefinitionFields.TaskSkipConditions
        };
        var result = await _cacheClientWorker.OnTaskDefinitionEventAsync(context, eventArgs);
        // On failure, every condition with this time is removed. The row is only marked skipped
        // after the upload succeeds.
        if (!result.IsOk)
            task.SkipConditions.Cast<SkipConditionsView>().Conditions.RemoveAll(c => c.SkipDateTime == skipCondition.SkipDateTime);
        else
        {
            // set visuals
            taskVm.IsSkipped = true;
        }
        return result;
    }

    /// <summary>
    /// Removes skips for every selected, skipped run and returns the failed results, or a single
    /// ResultInfo.Ok when none failed.
    /// </summary>
    private async Task<List<ResultInfo>> UndoSkipTasksAsync(CancellationToken token)
    {
        _cacheClientWorker.TaskDefinitionEvent -= CacheClientWorker_OnTaskDefinitionEvent;

        // The selection is copied into a list here, before any edit or reload.
        var selectedTasks = UpcomingTasksTableVm.UpcomingTasks.Where(t => t.IsSelected).ToList();
        var undoSkipTasks = new List<ResultInfo>();

        ResultInfo result;
        Dictionary<ISchedulerTask, List<DateTime>> tasksByConditions;
        try
        {
            // Only skipped rows are grouped. For example, skipped A at 10:00 and 12:00 give {A:
            // [10:00, 12:00]}.
            tasksByConditions = selectedTasks
                .Where(t => t.IsSkipped)
                .GroupBy(t => t.Task)
                .ToDictionary(g => g.Key, g => g.Select(t => t.ScheduledDateTime).ToList());

            foreach (var (task, conditions) in tasksByConditions)
            {
                if (SchedulerTaskHelpers.IsUnsupported(task.SkipConditions))
                {
                    Log.Write("Skip condition version are not supported");
                    continue;
                }

                // Modify task skip conditions
                var originalConditions = task.SkipConditions.Cast<SkipConditionsView>().Conditions.ToList();
                // The full list was copied just before this removal, so a failed upload restores
                // it exactly, including conditions for times that were not selected.
                task.SkipConditions.Cast<SkipConditionsView>().Conditions.RemoveAll(c => conditions.Contains(c.SkipDateTime));
                task.SkipConditions.Timestamp = DateTime.Now;

                // Upload changes
                var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                var context = new Context("Scheduler.Gui") { CancellationToken = cts.Token };
                var eventArgs = new TaskDefinitionEventArgs
                {
                    Task = task.ToProto(),
                    Operation = TaskDefinitionOperationType.Modify,
                    ModifiedFields = TaskDefinitionFields.TaskSkipConditions
                };
                result = await _cacheClientWorker.OnTaskDefinitionEventAsync(context, eventArgs);
                if (!result.IsOk)
                {
                    // Restores the saved list by clearing and refilling it, and keeps the failed
                    // result.
                    task.SkipConditions.Cast<SkipConditionsView>().Conditions.Clear();
                    task.SkipConditions.Cast<SkipConditionsView>().Conditions.AddRange(originalConditions);
                    undoSkipTasks.Add(result);
                }
            }
        }
        finally
        {
            // A single reload covers the whole batch, and then the refresh handler is subscribed
            // again.
            await LoadTasksAsync();
            _cacheClientWorker.TaskDefinitionEvent += CacheClientWorker_OnTaskDefinitionEvent;
        }

        return undoSkipTasks.Any() ? undoSkipTasks : [ResultInfo.Ok];
    }

    /// <summary>
    /// Removes the skip for one row from the details pane. A row not marked skipped returns Failed,
    /// and an unsupported task returns Ok.
    /// </summary>
    private async Task<ResultInfo> UndoSkipTaskAsync(UpcomingTaskViewModel taskVm, CancellationToken token)
    {
        var task = taskVm.Task;
        // The target time is ScheduledDate plus ScheduledTime, and conditions are matched against
        // that exact sum.
        var targetDateTime = taskVm.ScheduledDate + taskVm.ScheduledTime;

        // Stop executions if task already unskipped
        if (!taskVm.IsSkipped)
        {
            Log.Write($"DateTime {targetDateTime} is not present in SkipConditions, but was marked as skip.");
            return new ResultInfo(Result.Failed, Resources.Scheduler_UpcomingSchedule_TaskWasNotSkippedButMarkedSkippedError);
        }

        // Check if task supported by the scheduler
        if (SchedulerTaskHelpers.IsUnsupported(task.SkipConditions))
        {
            Log.Write("Skip condition version are not supported");
            return ResultInfo.Ok;
        }

        // Modify task skip conditions
        var skipConditions = task.SkipConditions.Cast<SkipConditionsView>().Conditions.FindAll(c => c.SkipDateTime == targetDateTime);
        // The matching conditions are kept first, since several may share the target time, so the
        // same set can be re-added if the upload fails.
        task.SkipConditions.Cast<SkipConditionsView>().Conditions.RemoveAll(c => c.SkipDateTime == targetDateTime);
        task.SkipConditions.Timestamp = DateTime.Now;

        // Upload changes
        var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var context = new Context("Scheduler.Gui") { CancellationToken = cts.Token };
        var eventArgs = new TaskDefinitionEventArgs
        {
            Task = task.ToProto(),
            Operation = TaskDefinitionOperationType.Modify,
            ModifiedFields = TaskDefinitionFields.TaskSkipConditions
        };
        var result = await _cacheClientWorker.OnTaskDefinitionEventAsync(context, eventArgs);
        // On failure, the removed conditions are appended back at the end of the list rather than
        // at their former positions.
        if (!result.IsOk && skipConditions.Any())
            task.SkipConditions.Cast<SkipConditionsView>().Conditions.AddRange(skipConditions);
        else
        {
            taskVm.IsSkipped = false;
        }
        return result;
    }

    /// <summary>
    /// Passes the chosen task to whoever subscribes to GoToTask; with no subscriber nothing
    /// happens.
    /// </summary>
    private void OpenTask(ISchedulerTask task)
    {
        GoToTask?.Invoke(this, task);
    }

    // Refresh task
    private async void CacheClientWorker_OnTaskDefinitionEvent(TaskDefinitionEventArgs e)
    {
        // Runs for each cache event. It is async void, so the event source cannot await it or
        // observe its exceptions. The table is reloaded first.
        await LoadTasksAsync().ConfigureAwait(false);

        // Warns only when a deleted task is still open in the details pane. If the reload already
        // closed the pane, ViewType is TableMainView and no warning is shown.
        if (e.Operation == TaskDefinitionOperationType.Delete && ViewType == ViewType.TableViewAndSubTask &&
            UpcomingTaskDetailsVm?.OriginalTask?.Uuid == e.Task.Uuid)
        {
            // Returns to the UI context before showing the dialog and closing the pane.
            await AsyncUtil.SynchronizationContextUI;
            var title = Resources.Scheduler_TaskViewOrEdit_TaskRemovedDialogTitle;
            var message = string.Format(Resources.Scheduler_TaskViewOrEdit_TaskRemovedUnableEditDialogTitle,
                UpcomingTaskDetailsVm.TaskHeaderVm.TaskName);
            ModalDialog.ShowWarning(title, message);
            UpcomingTaskDetailsVm = null;
        }
    }
}
