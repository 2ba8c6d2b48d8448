/*
 * Backs the task-run history tab. Every task-run event from the cache worker triggers a reload
 * through LoadTaskRunsAsync, which refreshes the filter's project names and task types. It then
 * swaps the selected run for its freshly loaded instance. Reloads run one at a time under a lock
 * and a semaphore, and are skipped while IsActive is false, which also pauses the session timer.
 * OpenTask turns a task UUID into a parsed task and raises GoToTask, or shows an error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using amazon.lib;
using PellaTia;
using Scheduler.Library;
using Scheduler.Library.Cache;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Tasks;
using static Scheduler.Library.VerySimpleLocker;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using vim.AppOp;
using static ralveto.Utils;

namespace Scheduler.Gui.ViewModels;

public class HistoryTableViewModel : BaseViewModel
{
    private readonly CacheClientWorker _cacheClientWorker;

    private bool _isActive;

    /// <summary>
    /// Initial count of 1, so only one LoadTaskRunsAsync body runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);

    public WorkSessionTimer SessionTimer { get; } = new();

    private ViewType _viewType;

    private TaskRunViewModel? _selectedTaskRunVm;

    private readonly LockObject Lock = new();

    public HistoryTableViewModel(CacheClientWorker cacheClientWorker)
    {
        _cacheClientWorker = cacheClientWorker;
        _cacheClientWorker.TaskRunEvent += CacheClientWorker_OnTaskRunEvent;

        TaskRunsTableVm = new TaskRunsTableViewModel
        {
            ViewLogsCommand = new Command(_ =>
            {
                var logsFolder = Path.Combine(GlobalConfig.WorkingFolder, ".logs");
                // The path is wrapped in quotes so a folder with spaces reaches explorer.exe as
                // one argument.
                Process.Start("explorer.exe", "\"" + logsFolder + "\"");
            }),

            GoToTaskCommand = new AsyncCommand<string, ResultInfo>(async (uuid, _) => await OpenTask(uuid))
        };

        FilterVm = new FilterViewModel(TabType.TaskHistory, FilterSettings.HistoryTable);
        FilterVm.Changed += TaskRunsTableVm.Filter_OnChanged;

        // The handler resumes on the UI thread before touching the filter, since the event may
        // fire elsewhere.
        RevisionControl.OnProjectsListLoadEnded += async () =>
        {
            await AsyncUtil.SynchronizationContextUI;
            var projectNames = TaskRunsTableVm.GetLoadedTasksProjectItems();
            FilterVm.SetProjectNames(projectNames);
        };

        // Started in the background without awaiting; it only sets HasTaskRuns once the first-run
        // query completes.
        _ = Task.Run(CheckHistory);
    }

    public event EventHandler<ISchedulerTask>? GoToTask;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            _isActive = value;

            if (value)
            {
                SessionTimer.Resume();
                return;
            }

            SessionTimer.Pause();
        }
    }

    public TaskRunsTableViewModel TaskRunsTableVm { get; }

    public FilterViewModel FilterVm { get; }

    public ViewType ViewType
    {
        get => _viewType;
        set => SetField(ref _viewType, value);
    }

    public TaskRunViewModel? SelectedTaskRunVm
    {
        get => _selectedTaskRunVm;
        set
        {
            // A running run counts elapsed time only while selected, so the outgoing one is
            // stopped here.
            if (_selectedTaskRunVm?.State is TaskRunStateEnum.Running)
                _selectedTaskRunVm.StopElapsing();

            // Clearing first makes the assignment below a change from null, even when value is the
            // instance already selected.
            SetField<TaskRunViewModel?>(ref _selectedTaskRunVm, null);

            if (value != null)
            {
                SetField(ref _selectedTaskRunVm, value);

                if (value.State is TaskRunStateEnum.Running)
                    value.StartElapsing();
            }

            // Clearing the selection returns to the table; any selection shows the history view.
            ViewType = value == null ? ViewType.Table : ViewType.History;
        }
    }

    public async Task LoadTaskRunMessagesAsync(TaskRunViewModel taskRunVm)
    {
        await TaskRunsTableViewModel.LoadTaskRunMessagesAsync(_cacheClientWorker, taskRunVm);
    }

    public async Task LoadTaskRunsAsync()
    {
        using var _ = TryLock(Lock);
        // When TryLock yields null, the call returns at once without loading anything.
        if (_ == null) return;

        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked after the semaphore is taken, so a queued reload is dropped if the tab was
            // deactivated meanwhile.
            if (!IsActive) return;

            await TaskRunsTableVm.LoadTaskRunsAsync(_cacheClientWorker);

            await AsyncUtil.SynchronizationContextUI;

            var projectNames = TaskRunsTableVm.GetLoadedTasksProjectItems();
            FilterVm.SetProjectNames(projectNames);

            var taskTypes = TaskRunsTableVm.GetLoadedTasksTypes();
            FilterVm.SetTaskTypes(taskTypes);

            // Run details are refreshed only when a run is selected and the history view is
            // showing.
            if (SelectedTaskRunVm == null || ViewType == ViewType.Table) return;

            // The reload created new view models, so the selected run is matched by its
            // OriginalTaskRun. The match gets its messages loaded and is selected in place of the
            // old instance.
            var taskRunVm = await TaskRunsTableVm.Find(SelectedTaskRunVm.OriginalTaskRun);
            if (taskRunVm == null) return;

            await LoadTaskRunMessagesAsync(taskRunVm);
            SelectedTaskRunVm = taskRunVm;
        }
        finally
        {
            // Released in finally so a failed load does not block every later reload.
            _semaphore.Release();
        }
    }

    private async Task<ResultInfo> OpenTask(string taskUuid)
    {
        var getTaskDefinitionResult = await _cacheClientWorker.GetTaskDefinitionAsync(new Context("Scheduler.Gui"), taskUuid);
        var taskDefinition = getTaskDefinitionResult.Item2;
        // A missing definition or a failed parse both leave task null and take the not-found path.
        var task = taskDefinition == null ? null : TaskConverter.TryParseProto(taskDefinition);

        if (task == null)
        {
            var title = PellaTia.Resources.Scheduler_TaskRunsTable_OpenTask_NotFoundErrorTitle;
            var message = PellaTia.Resources.Scheduler_TaskRunsTable_OpenTask_NotFoundErrorMessage;
            ModalDialog.ShowError(title, message);

            return new ResultInfo(Result.TaskNotFound);
        }

        GoToTask?.Invoke(this, task);

        return ResultInfo.Ok;
    }

    private async Task CheckHistory()
    {
        var (result, firstTaskRun) = await _cacheClientWorker.GetFirstTaskRunAsync(new Context(nameof(HistoryTableViewModel)));

        // True only when the query succeeded and returned a run.
        TaskRunsTableVm.HasTaskRuns = result.IsOk && firstTaskRun != null;
    }

    private async void CacheClientWorker_OnTaskRunEvent(TaskRunEventArgs args)
    {
        // Runs for every event, even while inactive; LoadTaskRunsAsync itself skips the reload
        // then.
        await AsyncUtil.SynchronizationContextUI;

        await LoadTaskRunsAsync();
    }
}
