/*
 * Keeps a list of scheduler task runs for display: the running runs first, then the active runs
 * ordered by scheduled time. Each run is wrapped in a TasksQueueItemViewModel that shares this
 * class's cancel and skip commands. LoadQueueAsync rebuilds the whole list from the cache worker,
 * and the TaskRunEvent handler patches it one event at a time, but only while QueueIsShow is true.
 * Cancelling a queued run marks it failed and sends a MODIFY event through the cache worker;
 * cancelling the running run goes through the scheduler service and records a timing statistic.
 * One SemaphoreSlim serializes reloads, cancels of the running run and event handling, and each
 * cancel command reloads the list when it completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Scheduler.Library.Cache;
using System.Collections.ObjectModel;
using System.Text;
using vim.AppOp;
using static vim.AppOp.AsyncUtil;
using Loc = PellaTia.Resources;
using Scheduler.Library.Tasks;
using amazon.lib;
using DorviLin;
using static DorviLin.RPC;
using Result = DorviLin.RPC.Result;
using Scheduler.Proto;
using Colors = System.Windows.Media.Colors;
using SharedGui.CustomControls;
using System.Diagnostics;
using System.Threading;
using SharedGui.Commands.Async;
using SharedGui.Extensions;

namespace SharedGui.Scheduler.ViewModels
{
	public class TasksQueueViewModel : SharedGui.ViewModels.BaseViewModel
	{
		public TasksQueueViewModel(
            CacheClientWorker cacheClientWorker,
            AppCommon appMaster,
            ISchedulerService schedulerClient)
        {
            _appMaster = appMaster;
            _schedulerClient = schedulerClient;
            _cacheClientWorker = cacheClientWorker;

            // This attaches the member handler, which drops every event until QueueIsShow is true.
            _cacheClientWorker.TaskRunEvent += CacheClientWorker_OnTaskRunEvent;

            // Skip cancels one queued item. Cancel always targets whatever run is RUNNING, so both
            // of its lambda parameters are ignored.
            _skipCommand = new AsyncCommand<TasksQueueItemViewModel, ResultInfo>(CancelQueueItemAsync);
            CancelCommand = new AsyncCommand<Result>((_, _) => CancelCurrentRun());
            // Both cancel commands reload the queue on completion, whatever their result.
            CancelCommand.Completed += CancelCommand_OnCompleted;
            CancelAllCommand = new AsyncCommand<ICollection<TasksQueueItemViewModel>, List<ResultInfo>>(CancelAllAsync);
            CancelAllCommand.Completed += CancelAllCommand_OnCompleted;

            // HasItems is computed, so it has to be announced again on every add, remove or clear.
            Queue.CollectionChanged += (_, _) => OnPropertyChanged("HasItems");
        }

        public bool HasItems => Queue.Count > 0;

		public ObservableCollection<TasksQueueItemViewModel> Queue { get; } = new ObservableCollection<TasksQueueItemViewModel>();
		public AsyncCommand<ICollection<TasksQueueItemViewModel>, List<ResultInfo>> CancelAllCommand { get; }
		public AsyncCommand<Result> CancelCommand { get; }
        private readonly AppCommon _appMaster;
        private readonly ISchedulerService _schedulerClient;
        /// <summary>
        /// With a count of 1, only one of LoadQueueAsync, CancelCurrentRun or the event handler
        /// body runs at a time. CancelAllAsync and CancelQueueItemAsync take the lock only through
        /// the methods they call.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// True for the whole run of CancelAllAsync, including while its dialog is open. Its
        /// finally block resets it.
        /// </summary>
        private bool _cancelAllIsRequested;
        public bool CancelAllIsRequested
		{
			get => _cancelAllIsRequested;
			set => SetField(ref _cancelAllIsRequested, value);
		}

		/// <summary>
		/// With false, CacheClientWorker_OnTaskRunEvent drops incoming events, and the list stays
		/// as last loaded until LoadQueueAsync runs again.
		/// </summary>
		private bool _queueIsShown;
		public bool QueueIsShow
        {
            get => _queueIsShown;
            set => SetField(ref _queueIsShown, value);
        }

        /// <summary>
        /// If either fetch fails, an error dialog is shown and Queue is left untouched, because
        /// Clear runs only after both lists have been fetched.
        /// </summary>
        public async Task LoadQueueAsync()
        {
	        await _semaphore.WaitAsync().ConfigureAwait(false);
	        try
	        {
		        if (!_cacheClientWorker.IsReady)
		        {
			        await _cacheClientWorker.Reconnect();
		        }
		        var result = await _cacheClientWorker.GetTaskRunsAsync(new Context("SharedGui.Scheduler"), TaskRunStateEnum.TASK_RUN_STATE_RUNNING);
		        if (!result.info.IsOk)
		        {
			        await SynchronizationContextUI;
			        global::SharedGui.CustomControls.ModalDialog.ShowError(
				        Loc.Scheduler_TasksQueue_UnableToLoadTasksQueue_ModalDialogTitle, result.info.info);
			        return;
		        }
		        var runningTasks = result.list;
		        var activeTasks = await _cacheClientWorker.GetTaskRunsAsync(new Context("SharedGui.Scheduler"), TaskRunStateEnum.TASK_RUN_STATE_ACTIVE);
		        if (!activeTasks.info.IsOk)
		        {
			        await SynchronizationContextUI;
			        global::SharedGui.CustomControls.ModalDialog.ShowError(
				        Loc.Scheduler_TasksQueue_UnableToLoadTasksQueue_ModalDialogTitle, activeTasks.info.info);
			        return;
		        }
		        // Example: running run R and active runs scheduled at t=5 and t=2 give the order
		        // R, then t=2, then t=5. Running runs keep the order the cache returned them in.
		        var orderedTasks = runningTasks.Concat(activeTasks.list.OrderBy(t => t.ScheduledTime));

		        await SynchronizationContextUI;
		        Queue.Clear();
		        foreach (var taskRun in orderedTasks)
		        {
			        // If the task definition is missing, the item uses the run's own TaskName and
			        // a zero average duration.
			        var task = await _cacheClientWorker.TryGetTaskValueByIdAsync(taskRun.TaskUuid);
			        TasksQueueItemViewModel queueItemViewModel = new TasksQueueItemViewModel(taskRun)
			        {
				        TaskName = task?.DisplayName.Value ?? taskRun.TaskName,
				        AverageDuration = task?.Statistics.AverageDuration ?? TimeSpan.Zero,
				        CancelCommand = CancelCommand,
				        SkipCommand = _skipCommand
			        };
			        Queue.Add(queueItemViewModel);
		        }
	        }
	        finally
	        {
		        _semaphore.Release();
	        }
        }

        /// <summary>
        /// Cancels the first RUNNING item in Queue through the scheduler service on a connected
        /// AT_RESERVED app. It returns NoConnection without such an app and Fail when nothing is
        /// running. It also returns Ok when the user declines, so Ok does not prove that a cancel
        /// was sent.
        /// </summary>
        private async Task<Result> CancelCurrentRun(bool showConfirmation = true)
        {
	        await _semaphore.WaitAsync().ConfigureAwait(false);
	        try
	        {
		        var cancelTaskStopwatch = new Stopwatch();
		        var cancelSource = "QueuePopup";
		        // This local function shadows the member handler with the same name, so the
		        // subscribe below attaches only this closure. It reads cancelSource when the event
		        // arrives, so a later assignment of "CancelAll" is the value recorded. It detaches
		        // itself only once AddCancelStatistic returns true.
		        async void CacheClientWorker_OnTaskRunEvent(TaskRunEventArgs args)
		        {
			        if (await AddCancelStatistic(args, cancelTaskStopwatch, cancelSource))
			        {
				        _cacheClientWorker.TaskRunEvent -= CacheClientWorker_OnTaskRunEvent;
			        }
		        }
		        // Without a connected app, nothing is sent and the stopwatch never starts.
		        var client = ServiceClient.Singleton.FindApp(app => app.config.type == AppType.AT_RESERVED);
		        if (client?.IsConnected != true)
		        {
			        return Result.NoConnection;
		        }
		        await SynchronizationContextUI;
		        // The first match wins, and LoadQueueAsync puts running runs ahead of active ones.
		        var selectedItem = Queue.FirstOrDefault(item => item.State == TaskRunStateEnum.TASK_RUN_STATE_RUNNING);
		        if (selectedItem == null)
		        {
			        return Result.Fail;
		        }

		        if (showConfirmation)
		        {
			        cancelSource = "QueuePopup";
			        await SynchronizationContextUI;
			        var dlg = new global::SharedGui.CustomControls.ModalDialog
			        {
				        Title = Loc.Scheduler_CancellationTaskDialog_Title,
				        InnerContent =
					        string.Format(Loc.Scheduler_CancellationTaskDialog_Message, selectedItem.TaskName,
						        selectedItem.ProjectName),
				        ProceedButtonContent = Loc.Scheduler_CancellationTaskDialog_CancelTaskButton,
				        CancelButtonContent = Loc.Scheduler_CancellationTaskDialog_KeepTaskButton,
				        ButtonsType = ModalDialogButtons.ProceedCancel
			        };
			        if (dlg.ShowDialogWithOverlay() is not true)
			        {
				        return Result.Ok;
			        }
		        }
		        else
		        {
			        cancelSource = "CancelAll";
		        }
		        // Timing starts after the confirmation, so time spent in the dialog is left out of
		        // cancelDuration.
		        cancelTaskStopwatch.Start();
		        _cacheClientWorker.TaskRunEvent += CacheClientWorker_OnTaskRunEvent;
		        var context = new Context(nameof(CancelCurrentRun));
		        // Only the task name is passed to identify the run, and the second tuple value is
		        // discarded.
		        var (result, _) = await _schedulerClient
			        .RequestCancelTask(_appMaster, client, context, null, selectedItem.TaskName)
			        .ConfigureAwait(false);
		        return result;
	        }
	        finally
	        {
		        _semaphore.Release();
	        }
        }

		/// <summary>
		/// Asks for confirmation, then marks each ACTIVE item as failed in the cache one at a time,
		/// then cancels the running run without a second prompt. The result holds one entry per
		/// active item plus one for the running run: three active and one running give four
		/// entries. A null list gives a single Ok, and a declined dialog gives a single UserCancel.
		/// </summary>
		private async Task<List<ResultInfo>> CancelAllAsync(ICollection<TasksQueueItemViewModel> items, CancellationToken ct)
		{
			try
			{
				CancelAllIsRequested = true;

				if (items == null)
				{
					return new List<ResultInfo>{ ResultInfo.Ok };
				}

				var itemStringBuilder = new StringBuilder();

				itemStringBuilder.AppendLine(Loc.Scheduler_TaskQueue_CancelFollowingTasks);
				foreach (var item in items)
				{
					// The dialog lists every item passed in, running ones included, though the
					// loop below only touches ACTIVE items.
					itemStringBuilder.AppendFormat(Loc.Scheduler_TaskQueue_TaskAndProject, item.TaskName, item.ProjectName).AppendLine();
				}

				itemStringBuilder.AppendLine();
				itemStringBuilder.AppendLine(Loc.Scheduler_TaskQueue_TasksRollbackChangesInProject);

				await SynchronizationContextUI;

				var dlg = new ModalDialog
				{
					Title = string.Format(Loc.Scheduler_TaskQueue_CancelNTasksTitle, items.Count),
					InnerContent = itemStringBuilder.ToString(),
					ProceedButtonContent = Loc.Scheduler_TaskQueue_CancelNTasksButton,
					CancelButtonContent = Loc.Scheduler_TaskQueue_KeepTasksButton,
					ButtonsType = ModalDialogButtons.ProceedCancel
				};

				var result = dlg.ShowDialogWithOverlay();
				if (result is not true)
				{
					return new List<ResultInfo>{ ResultInfo.UserCancel };
				}

				var resultList = new List<ResultInfo>();

				var operatedItems = items.Where(item => item.State == TaskRunStateEnum.TASK_RUN_STATE_ACTIVE).ToList();

				foreach (var item in operatedItems)
				{
					// Cancels run in sequence, and a failed entry is recorded without stopping the
					// loop.
					var cancelResult = await CancelQueuedTaskRunAsync(item.TaskRun, ct);
					resultList.Add(cancelResult);
				}

				// Only Reject becomes E_CANCELED. NoConnection, Fail and Ok all map to
				// ResultInfo.Ok, so with nothing running the last entry is still Ok.
				var activeTaskResult = await CancelCurrentRun(false);
				var currentTaskResult =
					activeTaskResult == Result.Reject
						? new ResultInfo(amazon.lib.Result.E_CANCELED)
						: ResultInfo.Ok;
				resultList.Add(currentTaskResult);
				return resultList;
			}
			finally
			{
				CancelAllIsRequested = false;
			}
		}

        /// <summary>
        /// Reloads the queue whether or not the cancel worked. On failure, only the result code is
        /// copied into a new ResultInfo.
        /// </summary>
        private async Task<ResultInfo> CancelQueueItemAsync(TasksQueueItemViewModel queueItemVm, CancellationToken ct)
        {
            if (queueItemVm == null)
            {
	            return new ResultInfo(amazon.lib.Result.E_INVALID_ARGUMENT);
            }

            ResultInfo taskRunResultInfo = await CancelQueuedTaskRunAsync(queueItemVm.TaskRun, ct);
            await LoadQueueAsync();

            if (!taskRunResultInfo.IsOk)
            {
                return new ResultInfo(taskRunResultInfo.res);
            }

            return ResultInfo.Ok;
        }

		/// <summary>
		/// Rewrites the passed TaskRun in place as FAILED, with the local current time as its end
		/// time. It then sends it as a MODIFY event to the cache worker and returns that call's
		/// ResultInfo unchanged.
		/// </summary>
		private async Task<ResultInfo> CancelQueuedTaskRunAsync(global::Scheduler.Library.Tasks.TaskRun taskRun, CancellationToken ct)
		{
			// The context token follows ct. The using declaration disposes the source when the
			// method returns, after the awaited call has finished.
			using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
			var context = new Context("SharedGui.Scheduler")
			{
				CancellationToken = linkedTokenSource.Token
			};

			taskRun.StateEnum = TaskRunStateEnum.TASK_RUN_STATE_FAILED;
			taskRun.EndTime = DateTime.Now;
			var eventArgs = new TaskRunEventArgs
			{
				Operation = TaskRunOperationType.MODIFY,
				TaskRun = taskRun.ToProto()
			};

			var resultInfo = await _cacheClientWorker.OnTaskRunEventAsync(context, eventArgs);

			return resultInfo;
		}

		/// <summary>
		/// Returns true only after the statistic is recorded, which tells the caller it may detach.
		/// Non-MODIFY events, failed lookups and runs with no Duration yet return false and leave
		/// the stopwatch running, so a later MODIFY event can try again.
		/// </summary>
		private async Task<bool> AddCancelStatistic(TaskRunEventArgs args, Stopwatch cancelTaskStopwatch, string cancelSource)
		{
			if (args.Operation is not TaskRunOperationType.MODIFY)
			{
				return false;
			}
			var (resultInfo, taskRun) = await _cacheClientWorker.GetTaskRunAsync(new Context(nameof(AddCancelStatistic)), args.TaskRunUuid);
			if (!resultInfo.IsOk || taskRun == null || taskRun.Duration == null)
			{
				return false;
			}

			cancelTaskStopwatch.Stop();
			var elapsed = cancelTaskStopwatch.Elapsed.TotalSeconds;
			// Both values are in seconds: taskDuration is how long the run lasted, and
			// cancelDuration is the time from sending the cancel request to this event.
			amazon.lib.Statistic.Add(
				vim.StatActionType.EVVIREL_TASK_CLOSE_QUEUE_CANCEL,
				builder => builder.WithProperty("cancelSource", cancelSource)
					.WithProperty("taskType", taskRun.TaskType)
					.WithProperty("taskDuration", taskRun.Duration.Value.TotalSeconds)
					.WithProperty("cancelDuration", elapsed));
			return true;
		}

		private async void CancelCommand_OnCompleted(object sender, NotifyTaskCompletion<Result> e)
		{
			await LoadQueueAsync();
		}

		private async void CancelAllCommand_OnCompleted(object sender, NotifyTaskCompletion<List<ResultInfo>> e)
        {
            await LoadQueueAsync();
        }

		/// <summary>
		/// Applies one cache event to Queue without a full reload. The run is read again from the
		/// cache by its uuid instead of being taken from args, and the event is ignored if the run
		/// is no longer there.
		/// </summary>
		private async void CacheClientWorker_OnTaskRunEvent(TaskRunEventArgs args)
		{
			if (!QueueIsShow || args.Operation is not (TaskRunOperationType.CREATE or TaskRunOperationType.MODIFY))
			{
				return;
			}

			await _semaphore.WaitAsync().ConfigureAwait(false);
			try
			{
                await SynchronizationContextUI;
                var (_, taskRun) = await _cacheClientWorker.GetTaskRunAsync(new vim.AppOp.Context("CacheClientWorker_OnTaskRunEvent"), args.TaskRun.Uuid);
                if (taskRun == null)
                {
	                return;
                }

                var task = await _cacheClientWorker.TryGetTaskValueByIdAsync(taskRun.TaskUuid);
                switch (args.Operation)
                {
	                case TaskRunOperationType.CREATE:
		                // Only ACTIVE or RUNNING runs are added, and a uuid already in Queue is
		                // skipped, so a run that was both loaded and announced appears once.
		                if (taskRun.StateEnum is TaskRunStateEnum.TASK_RUN_STATE_ACTIVE or TaskRunStateEnum.TASK_RUN_STATE_RUNNING)
		                {
			                var addingItem = Queue.FirstOrDefault(i => i.TaskRunUuid == taskRun.Uuid);
			                if (addingItem == null)
			                {
				                TasksQueueItemViewModel item = new TasksQueueItemViewModel(taskRun)
				                {
					                TaskName = task?.DisplayName.Value ?? taskRun.TaskName,
					                AverageDuration = task?.Statistics.AverageDuration ?? TimeSpan.Zero,
					                CancelCommand = CancelCommand,
					                SkipCommand = _skipCommand
				                };
				                Queue.Add(item);
			                }
		                }
		                break;
	                case TaskRunOperationType.MODIFY:
		                // A change to RUNNING updates the matching item's state and its delay,
		                // which is zero when ActualDelay is null. It never adds an item that is
		                // missing.
		                if (taskRun.StateEnum == TaskRunStateEnum.TASK_RUN_STATE_RUNNING)
		                {
			                var modifyingItem = Queue.FirstOrDefault(i => i.TaskRunUuid == taskRun.Uuid);
			                if (modifyingItem != null)
			                {
				                modifyingItem.State = TaskRunStateEnum.TASK_RUN_STATE_RUNNING;
				                modifyingItem.Delay = taskRun.ActualDelay ?? TimeSpan.Zero;
			                }
			                break;
		                }

		                // After MODIFY, any state other than RUNNING removes the item, ACTIVE
		                // included.
		                var deletingItem = Queue.FirstOrDefault(i => i.TaskRunUuid == taskRun.Uuid);
		                if (deletingItem != null)
		                {
			                Queue.Remove(deletingItem);
		                }
		                break;
                }
			}
			finally
			{
				_semaphore.Release();
			}
		}

		/// <summary>
		/// Created once in the constructor and shared as SkipCommand by every item.
		/// </summary>
		private readonly AsyncCommand<TasksQueueItemViewModel, ResultInfo> _skipCommand;
		private readonly CacheClientWorker _cacheClientWorker;
	}
}
