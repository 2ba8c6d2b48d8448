/*
 * Keeps the observable list of task view models shown in the scheduler's task table, along with
 * the selection, filter, view type and count properties the view binds to. The async methods that
 * read or change the list first take a one-slot semaphore, and most then switch to the UI
 * synchronization context, so loads, lookups, edits and error notifications run one at a time.
 * LoadTasksAsync fetches task definitions with their last run from a cache worker and rebuilds the
 * list through FillLoadedTasks. That rebuild also refills the project and task-type sets and
 * reattaches any sync error messages stored per task uuid, which survive reloads.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using amazon.lib;
using static amazon.lib.RevisionControl;
using Scheduler.Gui.Extensions;
using Scheduler.Library.Controller;
using Scheduler.Library.Extensions;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Tasks;
using Scheduler.Proto;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using SharedGui.Commands.Async;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using vim;
using vim.AppOp;
using ISchedulerTask = Scheduler.Library.Tasks.ISchedulerTask;

namespace Scheduler.Gui.ViewModels
{
    using Library = Scheduler.Library;

    public class TasksTableViewModel : BaseViewModel
    {
        /// <summary>
        /// One-slot semaphore that serializes access to SchedulerTasks and the lookup collections.
        /// SemaphoreSlim is not reentrant, so a method that holds it must not await another locking
        /// method of this class; FindAsync(task) and RemoveAsync(task) only delegate, so they do
        /// not lock themselves.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Sync error messages keyed by task uuid. FillLoadedTasks never clears this dictionary, so
        /// messages outlive a reload and are copied onto the rebuilt view models, and the HashSet
        /// drops repeats of the same message.
        /// </summary>
        private readonly Dictionary<string, HashSet<TaskMessage>> _taskSyncMessages = new();

        /// <summary>
        /// Maps each distinct project reference among the loaded tasks to a provider, and is
        /// rebuilt on every fill; TryAdd keeps the provider of the first task seen for a reference.
        /// </summary>
        private readonly Dictionary<ProjectReferenceV2, ProjectItemProvider> _projectReferences = new();

        /// <summary>
        /// Short task-type strings of the currently loaded tasks, rebuilt on every fill and exposed
        /// through GetLoadedTasksTypes.
        /// </summary>
        private readonly HashSet<string> _taskTypes = new();

        public TasksTableViewModel(
            SyncErrorsHandler errorsHandler,
            ISchedulerStateController stateController)
        {
            // Keeps TotalTasksCount and HasTasks in step with the list from construction onwards.
            SchedulerTasks.CollectionChanged += SchedulerTasks_OnCollectionChanged;
            errorsHandler.Notified += ErrorsHandler_OnNotified;

            UseNewScheduler = stateController.UseNewScheduler;
            // Copies the controller's flag once here, then again on every state change.
            stateController.StateChanged += _ => UseNewScheduler = stateController.UseNewScheduler;
        }

        public event EventHandler? TasksUpdated;

        public event EventHandler? TaskSelected;

        public ObservableCollection<TaskViewModel> SchedulerTasks { get; } = new();

        public AsyncCommand<IList, List<ResultInfo>> RunCommand { get; init; } = null!;

        public AsyncCommand<IList, IList<ResultInfo>> RemoveCommand { get; init; } = null!;

        public AsyncCommand<IList, IList<Library.Tasks.Helpers.ExportResult>> ExportCommand { get; init; } = null!;

        public AsyncCommand<IList<Library.Tasks.Helpers.ImportResult>> ImportCommand { get; init; } = null!;

        public AsyncCommand<IList, IReadOnlyList<ResultInfo>> DuplicateCommand { get; init; } = null!;

        private FilterData _filter = new();
        public FilterData Filter
        {
            get => _filter;
            set => SetField(ref _filter, value);
        }

        private bool _hasTasks;
        public bool HasTasks
        {
            get => _hasTasks;
            set => SetField(ref _hasTasks, value);
        }

        private ViewType _viewType;
        public ViewType ViewType
        {
            get => _viewType;
            set => SetField(ref _viewType, value);
        }

        private TaskViewModel? _selectedTask;
        public TaskViewModel? SelectedTask
        {
            get => _selectedTask;
            set => SetField(ref _selectedTask, value);
        }

        private int _selectedTasksCount;
        public int SelectedTasksCount
        {
            get => _selectedTasksCount;
            set => SetField(ref _selectedTasksCount, value);
        }

        private bool _useNewScheduler;
        public bool UseNewScheduler
        {
            get => _useNewScheduler;
            set => SetField(ref _useNewScheduler, value);
        }

        private int _totalTasksCount;
        public int TotalTasksCount
        {
            get => _totalTasksCount;
            set => SetField(ref _totalTasksCount, value);
        }

        public async Task SelectTaskAsync(ISchedulerTask task)
        {
            await _semaphore.WaitAsync();
            await AsyncUtil.SynchronizationContextUI;
            try
            {
                // Matches with Equals, while the other lookups compare Uuid; when nothing matches,
                // SelectedTask becomes null and TaskSelected is not raised.
                SelectedTask = SchedulerTasks.FirstOrDefault(t => t.Task.Equals(task));
                if (SelectedTask != null)
                {
                    SelectedTask.IsSelected = true;

                    TaskSelected?.Invoke(this, EventArgs.Empty);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task UnselectAllAsync()
        {
            await _semaphore.WaitAsync();
            await AsyncUtil.SynchronizationContextUI;
            try
            {
                // We don't want to modify SelectedTask directly.
                // There are some features, where the tasks IsSelected is used.
                var selected = SchedulerTasks.Where(t => t.IsSelected);
                foreach (var task in selected)
                {
                    task.IsSelected = false;
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Runs the predicate on the caller's context without switching to the UI thread, though
        /// still under the semaphore.
        /// </summary>
        public async Task<bool> AnyAsync(Func<TaskViewModel, bool> predicate)
        {
            await _semaphore.WaitAsync();
            try
            {
                return SchedulerTasks.Any(predicate);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task<TaskViewModel?> FindAsync(ISchedulerTask? task)
        {
            // A null task returns null without taking the semaphore.
            return task != null ? await FindAsync(task.Uuid) : null;
        }

        public async Task<TaskViewModel?> FindAsync(string taskUuid)
        {
            await _semaphore.WaitAsync();
            await AsyncUtil.SynchronizationContextUI;
            try
            {
                return SchedulerTasks.FirstOrDefault(t => t.Task.Uuid == taskUuid);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task AddAsync(TaskViewModel taskVm)
        {
            await _semaphore.WaitAsync();
            await AsyncUtil.SynchronizationContextUI;
            try
            {
                SchedulerTasks.Add(taskVm);
            }
            finally
            {
                // Raised in finally, so it fires even if Add throws, and before the semaphore is
                // released; handlers therefore run while the lock is held and must not wait on
                // this class's locking methods.
                TasksUpdated?.Invoke(this, EventArgs.Empty);
                _semaphore.Release();
            }
        }

        public async Task UpdateAsync(TaskViewModel taskVm)
        {
            await _semaphore.WaitAsync();
            await AsyncUtil.SynchronizationContextUI;
            try
            {
                // Replacing at the same index keeps the row's position; the Replace change is
                // ignored by SchedulerTasks_OnCollectionChanged, so the counts stay as they are.
                // An unknown uuid changes nothing, but TasksUpdated still fires.
                var existing = SchedulerTasks.FirstOrDefault(t => t.Task.Uuid == taskVm.Task.Uuid);
                var index = existing != null
                    ? SchedulerTasks.IndexOf(existing)
                    : -1;

                if (index != -1)
                {
                    SchedulerTasks[index] = taskVm;
                }
            }
            finally
            {
                TasksUpdated?.Invoke(this, EventArgs.Empty);
                _semaphore.Release();
            }
        }

        public async Task<bool> RemoveAsync(ISchedulerTask task)
        {
            return await RemoveAsync(task.Uuid);
        }

        public async Task<bool> RemoveAsync(string uuid)
        {
            await _semaphore.WaitAsync();
            await AsyncUtil.SynchronizationContextUI;
            try
            {
                var taskToRemove = SchedulerTasks.FirstOrDefault(t => t.Task.Uuid == uuid);

                // Returns false when no task has the uuid; TasksUpdated is raised either way.
                return taskToRemove != null
                    ? SchedulerTasks.Remove(taskToRemove)
                    : false;
            }
            finally
            {
                TasksUpdated?.Invoke(this, EventArgs.Empty);
                _semaphore.Release();
            }
        }

        public async Task<ISchedulerTask> GetDuplicate(ISchedulerTask task)
        {
            await _semaphore.WaitAsync();
            try
            {
                // The copy index is computed from the current list contents while the semaphore is
                // held.
                var copyIndex = SchedulerTasks.GetCopyIndex(task);

                return task.Duplicate(copyIndex);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task LoadTasksAsync(Library.Cache.CacheClientWorker cacheClientWorker)
        {
            // ConfigureAwait(false) lets the reconnect and query run off the UI thread; the switch
            // to the UI context happens only after the response arrives.
            await _semaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                if (!cacheClientWorker.IsReady) await cacheClientWorker.Reconnect();

                var (response, query) = await cacheClientWorker.GetTaskDefinitionsWithLastTaskRunAsync(new Context("ClientCache"));
                await AsyncUtil.SynchronizationContextUI;

                // A failed response shows an error, but execution still goes on to rebuild the
                // list from whatever the query returned.
                if (!response.IsOk)
                {
                    var title = PellaTia.Resources.Scheduler_TasksTable_UnableLoadTasksDialog_Title;
                    Application.Current.ShowErrorAndCloseOnCritical(title, response);
                }

                // Definitions that fail to parse are dropped, and Reverse flips the query order:
                // if the query yields A, B and C with B unparseable, the table is filled with C,
                // then A.
                var collection = query.Select(t => (TaskConverter.TryParseProto(t.Definition), t.TaskRun))
                    .Where(p => p.Item1 != null)
                    .OfType<(ISchedulerTask, TaskRun)>()
                    .Reverse();

                await FillLoadedTasks(collection);
            }
            finally
            {
                TasksUpdated?.Invoke(this, EventArgs.Empty);
                _semaphore.Release();
            }
        }

        public IReadOnlyList<string> GetLoadedTasksProjectItems()
        {
            var result = new HashSet<string>();

            foreach (var projectReference in _projectReferences)
            {
                // Several references with the same title collapse into one entry through the
                // HashSet.
                var projectItem = projectReference.Value.TryGetProjectTitle();

                result.Add(projectItem!);
            }

            return result.ToList();
        }

        public IReadOnlyList<string> GetLoadedTasksTypes()
        {
            return _taskTypes.ToList();
        }

        public void Filter_OnChanged(object sender, FilterChangedEventArgs e)
        {
            // Replaces the whole filter, which raises change notification through SetField.
            Filter = e.Data;
        }

        private Task FillLoadedTasks(
            IEnumerable<(ISchedulerTask, TaskRun)> loadedCollection)
        {
            // Snapshot so the whole rebuild uses one view type, even if the property changes in
            // between.
            var viewType = ViewType;

            // The previous selection is carried across the rebuild by uuid. In Preview with a
            // selected task only that uuid is kept; otherwise every task whose IsSelected is true
            // is kept, for example two checked rows stay checked after reload.
            var selectedTasksUuids = viewType == ViewType.Preview && SelectedTask != null
                ? (new HashSet<string> { SelectedTask.Task.Uuid })
                : SchedulerTasks
                    .Where(t => t.IsSelected)
                    .Select(t => t.Task.Uuid)
                    .ToHashSet();

            // The lookup sets and the list are cleared before the rebuild; clearing SchedulerTasks
            // raises Reset, which sets the counts to zero until the adds below bring them back up.
            _projectReferences.Clear();
            _taskTypes.Clear();

            SchedulerTasks.Clear();
            foreach (var (task, last) in loadedCollection)
            {
                // Tasks with an empty display name are skipped entirely, so they also stay out of
                // the project and type sets.
                if (string.IsNullOrEmpty(task.DisplayName.Value)) continue;

                var taskVm = new TaskViewModel(task, last)
                {
                    IsSelected = selectedTasksUuids.Contains(task.Uuid),
                    IsRunning = last?.StateEnum == TaskRunStateEnum.Running,
                    IsQueued = last?.StateEnum == TaskRunStateEnum.Scheduled,
                };

                // TryAdd so a second task with the same reference neither throws nor replaces the
                // first provider.
                _projectReferences.TryAdd(
                    taskVm.Task.ProjectReference,
                    taskVm.ProjectItemProvider);

                _taskTypes.Add(taskVm.TaskTypeShortString);

                // last one will be selected...
                if (viewType == ViewType.Preview && taskVm.IsSelected)
                {
                    SelectedTask = taskVm;
                }

                // Reattaches sync errors recorded before this load, including ones recorded while
                // the task was not in the list.
                if (_taskSyncMessages.TryGetValue(taskVm.Task.Uuid, out var messages))
                {
                    foreach (var msg in messages)
                    {
                        taskVm.Messages.Add(msg);
                    }
                }

                SchedulerTasks.Add(taskVm);
            }

            // The fill is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }

        private void SchedulerTasks_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Replace and Move leave the count unchanged, so they are skipped; Add, Remove and
            // Reset recompute both values.
            if (e.Action == NotifyCollectionChangedAction.Replace ||
                e.Action == NotifyCollectionChangedAction.Move)
            {
                return;
            }

            TotalTasksCount = SchedulerTasks.Count;
            HasTasks = SchedulerTasks.Any();
        }

        private void ErrorsHandler_OnNotified(object? sender, ErrorsHandlerArgs e)
        {
            // Moves the work to the thread pool so the notifier returns immediately; the semaphore
            // and UI switch happen in OnNotifiedAsync.
            Task.Run(() => OnNotifiedAsync(e));
        }

        private async Task OnNotifiedAsync(ErrorsHandlerArgs e)
        {
            await _semaphore.WaitAsync();
            await AsyncUtil.SynchronizationContextUI;
            try
            {
                // The uuid comes from the definition for definition errors and from the run
                // header's definition for run errors.
                var taskUuid = e.Type == ErrorsHandlerArgs.TypeEnum.Definition
                    ? e.TaskDefinitonArgs.Task.Uuid
                    : e.TaskRunArgs.TaskRun.Header.Definition.Uuid;

                // Notifications without a uuid are ignored.
                if (taskUuid == null) return;
                if (!_taskSyncMessages.ContainsKey(taskUuid))
                {
                    _taskSyncMessages[taskUuid] = new();
                }

                // this will avoid annoying (spammy) messages
                var msg = e.Type == ErrorsHandlerArgs.TypeEnum.Definition
                    ? TaskMessageHelper.TaskDefinitionCannotSyncMessage
                    : TaskMessageHelper.TaskHistoryCannotSync;

                // Add returns false when the set already holds this message, so each message kind
                // is shown at most once per task.
                var wasAdded = _taskSyncMessages[taskUuid].Add(msg);
                if (!wasAdded) return;

                var task = SchedulerTasks.FirstOrDefault(t => t.Task.Uuid == taskUuid);
                // Added on the UI context. A task not yet loaded gets the
                // message later from FillLoadedTasks.
                task?.Messages.Add(msg);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
