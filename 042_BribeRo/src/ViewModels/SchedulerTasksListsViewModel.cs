/*
 * Loads scheduler task definitions from a cache client, keeps the export tasks that relate to
 * CurrentModel, and shows them as task view models in an observable list. LoadTasksAsync fetches
 * and sorts the definitions. GetSchedulerTaskViewModels filters them and builds each item through
 * CreateSchedulerTaskViewModel, which picks the action by link type and gathers errors through
 * GetErrorFromTaskOrTaskRun. FillSchedulerTasks then replaces the list contents, and every list
 * change recomputes the four flags.
 */
using Scheduler.Library;
using Scheduler.Library.Cache;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using amazon.lib;
using Scheduler.Library.Tasks.Helpers;
using ralveto.DataModels;
using vim;
using vim.AppOp;
using static ralveto.Utils;

namespace BribeRo.ViewModels;

public class SchedulerTasksListsViewModel : SharedGui.ViewModels.BaseViewModel
{
    private bool _hasTasks;
    private bool _hasDefaultTasks;
    private bool _hasOtherVersionTasks;
    private bool _hasUnLinkTasks;

    /// <summary>
    /// Lets one load body run at a time; the finally releases it even when fetching or building
    /// throws.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);

    public ObservableCollection<SchedulerTaskViewModel> SchedulerTasks { get; } = [];

    public SchedulerTasksListsViewModel()
    {
        SchedulerTasks.CollectionChanged += SchedulerTasks_OnCollectionChanged;
    }

    public Command CreateCommand { get; init; }
    public AsyncCommand<SchedulerTaskViewModel, ResultInfo> EditCommand { get; init; }
    public AsyncCommand<SchedulerTaskViewModel, ResultInfo> DuplicateCommand { get; init; }
    public AsyncCommand<SchedulerTaskViewModel, ResultInfo> DeleteCommand { get; init; }
    public AsyncCommand<SchedulerTaskViewModel, ResultInfo> RunCommand { get; init; }
    public AsyncCommand<SchedulerTaskViewModel, ResultInfo> LinkToCurrentModelCommand { get; init; }
    public AsyncCommand<ImportResult> ImportCommand { get; init; }
    public Model CurrentModel { get; init; }

    public bool HasTasks
    {
        get => _hasTasks;
        set => SetField(ref _hasTasks, value);
    }

    public bool HasDefaultTasks
    {
        get => _hasDefaultTasks;
        set => SetField(ref _hasDefaultTasks, value);
    }

    public bool HasOtherVersionTasks
    {
        get => _hasOtherVersionTasks;
        set => SetField(ref _hasOtherVersionTasks, value);
    }

    public bool HasUnLinkTasks
    {
        get => _hasUnLinkTasks;
        set => SetField(ref _hasUnLinkTasks, value);
    }

    private readonly VerySimpleLocker.LockObject Lock = new();
    public async Task LoadTasksAsync(CacheClientWorker cacheClientWorker, CancellationToken cancellationToken = default)
    {
        // A null locker makes the call return at once, without fetching and without touching the
        // current list.
        using (var locker = VerySimpleLocker.TryLock(Lock))
        {
            if (locker == null)
            {
                return;
            }

            // The wait uses CancellationToken.None, so the caller's token cannot abort waiting for
            // the semaphore, only the fetch and the build.
            await _semaphore.WaitAsync(CancellationToken.None);
            try
            {
                if (!cacheClientWorker.IsReady)
                {
                    await cacheClientWorker.Reconnect();
                }
                var definitions = await cacheClientWorker
                    .GetTaskDefinitionsWithLastTaskRunAsync(new Context("ClientCache") { CancellationToken = cancellationToken })
                    .ConfigureAwait(false);
                // Definitions that TryParseProto cannot turn into an ExportTask become null and
                // are dropped; the rest are ordered newest CreatedAt first, and the list keeps
                // that order.
                var sortedConverted = definitions.Item2
                    .Select(t => (TaskConverter.TryParseProto(t.Definition) as ExportTask, t.TaskRun))
                    .Where(t => t.Item1 is not null)
                    .OrderByDescending(t => t.Item1.Header.CreatedAt);
                var uList = await GetSchedulerTaskViewModels(sortedConverted, cancellationToken);
                await FillSchedulerTasks(uList);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }

    private async Task<List<SchedulerTaskViewModel>> GetSchedulerTaskViewModels(IEnumerable<(ExportTask task, TaskRun taskRun)> tasks, CancellationToken cancellationToken)
    {
        var result = new List<SchedulerTaskViewModel>();
        foreach (var (task, taskRun) in tasks)
        {
            // Keeps only tasks whose model list exists and has zero or one entries; a null
            // ExportData or Models, or two or more models, skips the task.
            if (task?.ExportData?.Models is not { Count: <= 1 })
            {
                continue;
            }

            var taskLinkType = task.ExportData.GetTasksLinkType(CurrentModel);
            // Tasks unrelated to CurrentModel are left out here, so CreateSchedulerTaskViewModel
            // never receives NotRelated.
            if (taskLinkType == TasksLinkType.NotRelated)
            {
                continue;
            }

            result.Add(await CreateSchedulerTaskViewModel(task, taskRun, taskLinkType, cancellationToken).ConfigureAwait(false));
            // Cancellation is checked after each item is added, so a cancel during the third of
            // five tasks returns three items, and the caller still shows them.
            if (cancellationToken.IsCancellationRequested)
            {
                return result;
            }
        }

        return result;
    }

    private async Task FillSchedulerTasks(List<SchedulerTaskViewModel> tasks)
    {
        // The earlier awaits used ConfigureAwait(false), so this moves back to the UI context
        // before the collection is cleared and refilled.
        await AsyncUtil.SynchronizationContextUI;
        SchedulerTasks.Clear();
        foreach (var task in tasks)
        {
            SchedulerTasks.Add(task);
        }
    }

    private async Task<SchedulerTaskViewModel> CreateSchedulerTaskViewModel(ExportTask task, TaskRun taskRun, TasksLinkType tasksLinkType,
        CancellationToken cancellationToken)
    {
        // SameCadAndVersion needs no action, so it gets neither a command nor a caption; both
        // other kinds offer linking to the current model.
        ICommand actionButton = tasksLinkType switch
        {
            TasksLinkType.SameCadAndVersion => null,
            TasksLinkType.SameCadOtherVersion => LinkToCurrentModelCommand,
            TasksLinkType.Unlinked => LinkToCurrentModelCommand
        };

        // For another version the caption is formatted with CurrentModel.CadPublicId; unlinked
        // tasks use a fixed caption.
        var actionButtonName = tasksLinkType switch
        {
            TasksLinkType.SameCadAndVersion => null,
            TasksLinkType.SameCadOtherVersion => string.Format(PellaTia.Resources.Scheduler_SchedulerTasksListsView_UseCadButton, CurrentModel.CadPublicId),
            TasksLinkType.Unlinked => PellaTia.Resources.Scheduler_SchedulerTasksListsView_LinkToCurrentModelButton
        };

        var errors = await GetErrorFromTaskOrTaskRun(task, taskRun, cancellationToken);
        // The collected error codes become one message, and the item reports an error when that
        // message is not empty.
        var errorMessage = ErrorTaskRunHelpers.GetMessage(errors);

        return new SchedulerTaskViewModel(task, taskRun)
        {
            LinkType = tasksLinkType,
            EditCommand = EditCommand,
            DuplicateCommand = DuplicateCommand,
            DeleteCommand = DeleteCommand,
            ActionButton = actionButton,
            ActionButtonName = actionButtonName,
            ErrorMessage = errorMessage
        };
    }

    private static async Task<ICollection<TaskErrorCode>> GetErrorFromTaskOrTaskRun(ISchedulerTask task, TaskRun taskRun, CancellationToken cancellationToken)
    {
        using var _ = new LogStopwatch("GetErrorFromTaskOrTaskRun");
        var errors = new List<TaskErrorCode>();
        // An unsupported task reports only UnsupportedTask and skips the run, project and settings
        // checks.
        if (task.HasNotSupportedProperties())
        {
            errors.Add(TaskErrorCode.UnsupportedTask);
            return errors;
        }

        // A last run counts as failed when its state is failed or it carries any error message;
        // with no run, neither condition holds.
        if ((taskRun is { StateEnum: Scheduler.Proto.TaskRunStateEnum.TASK_RUN_STATE_FAILED }) || !string.IsNullOrEmpty(taskRun?.ErrorMessage))
            errors.Add(TaskErrorCode.LastRunFailed);

        var obrorexProject = await RevisionControl.GetProjectItemBySchemaReferenceAsync(task.ProjectReference.Schema, task.ProjectReference.Value, cancellationToken);
        // On cancellation the codes found so far are returned without the settings check.
        if (cancellationToken.IsCancellationRequested)
            return errors;

        // A missing project marks the settings invalid; the validation below can add the same code
        // again, so the list may hold it twice.
        if (obrorexProject == null)
            errors.Add(TaskErrorCode.InvalidTaskSettings);

        // Builds a details view model with all access rights granted and the CAD marked as
        // running, only to run IsValid on the task's settings.
        var exportTaskDetailsVm = new ExportTaskDetailsViewModelArgs
        {
            Task = task,
            ViewsAndWorksets = new ExportNightViewsAndWorksets(),
            AccessRights = new Scheduler.Library.Tasks.ScenesMerge.SceneAccessRights(true, true, true),
            IsCadRunning = true
        }.Create<SchedulerTaskDetailsViewModel>();
        // The project title is set before validation and is null when no project was found.
        exportTaskDetailsVm.TaskHeaderVm.EvvirelProjectName = obrorexProject?.Title;
        if (!exportTaskDetailsVm.IsValid())
            errors.Add(TaskErrorCode.InvalidTaskSettings);

        return errors;
    }

    private void SchedulerTasks_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        HasTasks = SchedulerTasks.Any();
        HasDefaultTasks = SchedulerTasks.Any(t => t.LinkType == TasksLinkType.SameCadAndVersion);
        HasOtherVersionTasks = SchedulerTasks.Any(t => t.LinkType == TasksLinkType.SameCadOtherVersion);
        HasUnLinkTasks = SchedulerTasks.Any(t => t.LinkType == TasksLinkType.Unlinked);
    }
}
