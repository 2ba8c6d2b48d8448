/*
 * Holds the task runs shown in a table and reloads them from a cache worker for a date window,
 * keeping the selection and the project and task-type lists in step. LoadTaskRunsAsync takes a
 * one-slot semaphore, reconnects if needed, sets the date bounds through UpdateDatesFilterAsync,
 * fetches runs and task definitions, and then FillLoadedTaskRunsAsync rebuilds the collection on
 * the UI context. Find waits on the same semaphore, so a lookup cannot overlap a reload. Every
 * change to the collection refreshes HasTaskRunsForCurrentPeriod through the CollectionChanged
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using vim;
using vim.AppOp;
using amazon.lib;
using static amazon.lib.RevisionControl;
using PellaTia;
using Scheduler.Gui.Extensions;
using Scheduler.Library.Cache;
using Scheduler.Proto;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using TaskRunMessage = Scheduler.Proto.TaskRunMessage;
using Scheduler.Library;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks;
using SharedGui;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;

namespace Scheduler.Gui.ViewModels;

public class TaskRunsTableViewModel : BaseViewModel
{
    /// <summary>
    /// A count of 1 lets only one of LoadTaskRunsAsync and Find run at a time, so Find never
    /// searches a half-rebuilt TaskRuns.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);
    /// <summary>
    /// Keyed by project reference, so TryAdd keeps the first provider seen for each reference; the
    /// map is cleared on every reload.
    /// </summary>
    private readonly Dictionary<ProjectReferenceV2, ProjectItemProvider> _projectReferences = new();
    private readonly HashSet<string> _taskTypes = new();
    private FilterData _filter = new();
    private TaskRunViewModel? _selectedTaskRun;
    private DateTime _maxDateFilter;
    private DateTime _minDateFilter;
    /// <summary>
    /// Default window width, used both for the lowest pickable date and for the initial Since.
    /// </summary>
    private TimeSpan _dateFilterInterval = TimeSpan.FromDays(14);
    private DateTime _since;
    private DateTime _until;
    private bool _hasTasksRuns;
    private bool _hasTasksRunsForCurrentPeriod;

    public TaskRunsTableViewModel()
    {
        // Subscribing here means each Clear and Add done during a reload also updates
        // HasTaskRunsForCurrentPeriod.
        TaskRuns.CollectionChanged += TaskRuns_OnCollectionChanged;
    }

    public ObservableCollection<TaskRunViewModel> TaskRuns { get; } = new();

    public Command? ViewLogsCommand { get; init; }

    public AsyncCommand<string, ResultInfo>? GoToTaskCommand { get; init; }

    public TaskRunViewModel? SelectedTaskRun
    {
        get => _selectedTaskRun;
        set => SetField(ref _selectedTaskRun, value);
    }

    public FilterData Filter
    {
        get => _filter;
        set => SetField(ref _filter, value);
    }

    public TimeSpan DateFilterInterval
    {
        get => _dateFilterInterval;
        set => SetField(ref _dateFilterInterval, value);
    }

    public DateTime MaxDateFilter
    {
        get => _maxDateFilter;
        set => SetField(ref _maxDateFilter, value);
    }

    public DateTime MinDateFilter
    {
        get => _minDateFilter;
        set => SetField(ref _minDateFilter, value);
    }

    public DateTime Since
    {
        get => _since;
        set => SetField(ref _since, value);
    }

    public DateTime Until
    {
        get => _until;
        set => SetField(ref _until, value);
    }

    public bool HasTaskRuns
    {
        get => _hasTasksRuns;
        set => SetField(ref _hasTasksRuns, value);
    }

    public bool HasTaskRunsForCurrentPeriod
    {
        get => _hasTasksRunsForCurrentPeriod;
        set => SetField(ref _hasTasksRunsForCurrentPeriod, value);
    }

    public void Filter_OnChanged(object? sender, FilterChangedEventArgs e)
    {
        Filter = e.Data;
    }

    /// <summary>
    /// Returns null for a null argument or when no loaded run has the same Uuid; it waits for any
    /// reload in progress.
    /// </summary>
    public async Task<TaskRunViewModel?> Find(TaskRun? originalTaskRun)
    {
        await _semaphore.WaitAsync();
        try
        {
            return originalTaskRun != null
                ? TaskRuns.FirstOrDefault(t => t.OriginalTaskRun.Uuid.Equals(originalTaskRun.Uuid))
                : null;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Static and does not take the semaphore, so it can run while LoadTaskRunsAsync is rebuilding
    /// the table.
    /// </summary>
    public static async Task LoadTaskRunMessagesAsync(CacheClientWorker cacheClientWorker,
        TaskRunViewModel taskRunVm)
    {
        // Important to make sure realtime not conflict when reconnect on queue processing the message from other thread
        if (!cacheClientWorker.IsReady)
            await cacheClientWorker.Reconnect();

        (ResultInfo resultGetMessages, List<TaskRunMessage> messages) =
            await cacheClientWorker.GetTaskRunMessagesAsync(new Context("ClientCache"), taskRunVm.Uuid);

        if (!resultGetMessages.IsOk)
        {
            // The error dialog must be shown on the UI thread, so execution first switches to the
            // UI context.
            await AsyncUtil.SynchronizationContextUI;
            ModalDialog.ShowError(
                Resources.Scheduler_TaskRunsTable_UnableLoadTaskRunMessagesDialog_Title,
                resultGetMessages.info);
        }

        // Messages are left as they were for runs that are Scheduled, in PreRun, or in PostRun
        // with no start time (Started still default); any other state replaces them with the
        // fetched list.
        if (taskRunVm.State != TaskRunStateEnum.Scheduled && taskRunVm.State != TaskRunStateEnum.PreRun &&
            (taskRunVm.State != TaskRunStateEnum.PostRun || taskRunVm.Started != default))
        {
            // Update messages
            taskRunVm.Messages = messages.Select(message => new TaskRunMessageViewModel(message)).ToList();
        }
    }

    public async Task LoadTaskRunsAsync(CacheClientWorker cacheClientWorker)
    {
        // Important to make sure realtime not conflict when reconnect on queue processing the message from other thread
        await _semaphore.WaitAsync();
        try
        {
            if (!cacheClientWorker.IsReady)
                await cacheClientWorker.Reconnect();

            // The bounds are set before Since and Until are read, because on the first load both
            // are still default and this call fills them.
            await UpdateDatesFilterAsync(cacheClientWorker);

            // If Until is today the current time is the upper bound; otherwise it is the last tick
            // of that day, e.g. Until on the 3rd gives the 3rd at 23:59:59.9999999.
            var until = Until.Date == DateTime.Today
                ? DateTime.Now
                : Until.Date.AddDays(1).AddTicks(-1);

            (ResultInfo resultTaskRuns, List<TaskRun> taskRuns) =
                await cacheClientWorker.GetTaskRunsAsync(new Context("ClientCache"), Since, until);

            (ResultInfo resultTasksDefinitions, List<TaskDefinition> definitions) =
                await cacheClientWorker.GetTaskDefinitionsAsync(new Context("ClientCache"));

            // Maps task definition Uuid to its statistics; ToDictionary throws if two definitions
            // share a Uuid.
            Dictionary<string, TaskStatistics> statisticsMap = definitions.ToDictionary(td => td.Uuid,
                td => td.Statistics);

            // The error shown is for the runs if that call failed, otherwise for the definitions;
            // the table is still filled from the lists returned.
            if (!resultTaskRuns.IsOk || !resultTasksDefinitions.IsOk)
            {
                string message = Resources.Scheduler_TaskRunsTable_UnableLoadTaskRunsDialog_Title;
                Application.Current.ShowErrorAndCloseOnCritical(message,
                    !resultTaskRuns.IsOk ? resultTaskRuns : resultTasksDefinitions);
            }

            await FillLoadedTaskRunsAsync(taskRuns, statisticsMap);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Titles are gathered in a HashSet, so two references with the same title give one entry.
    /// </summary>
    public IReadOnlyList<string> GetLoadedTasksProjectItems()
    {
        HashSet<string> projectReferenceTitles = new();
        foreach ((ProjectReferenceV2 _, ProjectItemProvider projectItem) in _projectReferences)
        {
            string projectItemTitle = projectItem.TryGetProjectTitle();
            projectReferenceTitles.Add(projectItemTitle);
        }

        return projectReferenceTitles.ToList();
    }

    public IReadOnlyList<string> GetLoadedTasksTypes()
    {
        return _taskTypes.ToList();
    }

    private async Task FillLoadedTaskRunsAsync(List<TaskRun> taskRuns,
        IReadOnlyDictionary<string, TaskStatistics> statisticsMap)
    {
        // Reverses the caller's list in place, so rows appear in the opposite order to the cache
        // result.
        taskRuns.Reverse();

        // Everything after this runs on the UI context because TaskRuns and SelectedTaskRun are
        // bound to the view.
        await AsyncUtil.SynchronizationContextUI;

        // The selection is captured before Clear so it can be restored by Uuid when a run with the
        // same Uuid is loaded again.
        TaskRunViewModel? selectedTaskRun = SelectedTaskRun;

        TaskRuns.Clear();
        _projectReferences.Clear();
        _taskTypes.Clear();
        foreach (TaskRun t in taskRuns)
        {
            // When no definition matches the run's TaskUuid, ts stays at its default value.
            statisticsMap.TryGetValue(t.TaskUuid, out TaskStatistics ts);
            TaskRunViewModel trVm = new(t, ts)
                {
                    ViewLogsCommand = ViewLogsCommand,
                    GoToTaskCommand = GoToTaskCommand
                };

            _projectReferences.TryAdd(trVm.OriginalTaskRun.ProjectReference, trVm.ProjectItemProvider);
            _taskTypes.Add(trVm.TaskTypeString);

            TaskRuns.Add(trVm);

            if (selectedTaskRun?.Uuid == trVm.Uuid)
                SelectedTaskRun = trVm;
        }
    }

    private async Task UpdateDatesFilterAsync(CacheClientWorker cacheClientWorker)
    {
        (ResultInfo result, TaskRun? firstTaskRunSinceNow) = 
            await cacheClientWorker.GetFirstTaskRunAsync(new Context(nameof(UpdateDatesFilterAsync)));

        // On failure, or when there is no run at all, the bounds and Since/Until are left
        // unchanged.
        if (!result.IsOk || firstTaskRunSinceNow == null)
        {
            return;
        }

        MaxDateFilter = DateTime.Today;

        // If the first run is less than one interval before today, the minimum becomes today minus
        // the interval plus a day; otherwise it is the first run's date. With a 14-day interval
        // and today the 20th: a first run on the 15th (5 days) gives the 7th, and a first run 30
        // days ago gives that day.
        MinDateFilter = MaxDateFilter - firstTaskRunSinceNow.StartOrScheduledTime.Date < DateFilterInterval
            ? MaxDateFilter - DateFilterInterval +
              TimeSpan.FromDays(1) // DatePicker from this date + don't include the time
            // so we add 1 day to make sure the first task run
            : firstTaskRunSinceNow.StartOrScheduledTime.Date;

        // Since and Until are only set while one of them is still default, so a range the user
        // picked survives later reloads.
        if (Since == default || Until == default)
        {
            // With 14 days this is 13 days before today, giving a window of 14 calendar days
            // including today.
            Since = MaxDateFilter - DateFilterInterval +
                    TimeSpan.FromDays(1); // DatePicker from this date + don't include the time
            Until = MaxDateFilter;
        }
    }

    private void TaskRuns_OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only this flag follows the collection; HasTaskRuns is not changed here.
        HasTaskRunsForCurrentPeriod = TaskRuns.Any();
    }
}
