/*
 * Attaches to a scheduler task run when the listener reports one, shows its progress through Value
 * and Message, and lets the user cancel the running task. Listener_OnTaskRun starts
 * AttachToTaskAsync only when no attach is active. That method stores the context, reporter and
 * task name, which CancelCurrentRun passes to RequestCancelTask, and clears them once the attach
 * request returns. Cancelling reads the running task run from the cache and asks for confirmation
 * in a modal dialog on the UI context. It then sends the request and records a statistic when an
 * update event for a run with a duration arrives.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using static amazon.lib.RevisionControl;
using PellaTia;
using DorviLin;
using static DorviLin.RPC;
using Scheduler.Gui.ProgressBar;
using Scheduler.Library.Tasks;
using Scheduler.Proto;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using vim.AppOp;

namespace Scheduler.Gui.ViewModels
{
    public class ProgressViewModel : BaseViewModel
    {
        private readonly AppCommon _appMaster;
        private readonly SchedulerServiceReporterListener _listener;
        private readonly Stopwatch _cancelTaskStopwatch = new();

        /// <summary>
        /// _taskName, _progressReporter and _context are set only while AttachToTaskAsync awaits
        /// the attach request and are cleared when it returns.
        /// </summary>
        private string _taskName;
        private int _value;
        private string _message = string.Empty;
        private bool _isAttached;
        private readonly Library.Cache.CacheClientWorker _cacheClientWorker;
        private readonly ISchedulerService _schedulerClient;
        private IProgressReporter _progressReporter;
        private Context _context;

        public ProgressViewModel(Library.Cache.CacheClientWorker cacheClientWorker, AppCommon appMaster, ISchedulerService schedulerClient, SchedulerServiceReporterListener listener)
        {
            CancelCommand = new AsyncCommand<Result>((_, _) => CancelCurrentRun());
            
            _cacheClientWorker = cacheClientWorker;
            _appMaster = appMaster;
            _schedulerClient = schedulerClient;
            _listener = listener;

            // Each TaskRun notification may start an attach, but Listener_OnTaskRun ignores it
            // while one is already active.
            _listener.TaskRun += async (from, taskName) => await Listener_OnTaskRun(from, taskName);
            _listener.TaskFinish += (from, taskName) => { };
        }

        public AsyncCommand<Result> CancelCommand { get; }

        public int Value
        {
            get => _value;
            set => SetField(ref _value, value);
        }
        public string Message
        {
            get => _message;
            set => SetField(ref _message, value);
        }
        public bool IsAttached
        {
            get => _isAttached;
            set => SetField(ref _isAttached, value);
        }
        public AppCommon SchedulerServiceApp { get; set; }
        
        private async Task<Result> CancelCurrentRun()
        {
            // A cancel needs an active attach and a connected scheduler app, otherwise it fails
            // without querying the cache.
            if (!IsAttached || SchedulerServiceApp is not { IsConnected: true })
            {
                return Result.Failed;
            }

            // Only running task runs are fetched, and an empty list means there is nothing to
            // cancel, which counts as success.
            var (_, tasks) = await _cacheClientWorker.GetTaskRunsAsync(new Context(nameof(CancelCurrentRun)), TaskRunStateEnum.RsRunning);
            if (!tasks.Any())
            {
                return Result.Ok;
            }

            // Single expects exactly one running run here and throws InvalidOperationException if
            // the list holds more.
            var taskRun = tasks.Single();
            var projectItem = await amazon.lib.RevisionControl.GetProjectItemAsync(taskRun.ProjectReference);
            
            // Resumes on the UI synchronization context so the dialog is created and shown there.
            await vim.AppOp.AsyncUtil.SynchronizationContextUI;
            var modalDialog = new ModalDialog
            {
                Title = Resources.Scheduler_CancellationTaskDialog_Title,
                InnerContent = string.Format(Resources.Scheduler_CancellationTaskDialog_Message, taskRun.TaskName, projectItem?.Title??Resources.ProjectInaccessible),
                ProceedButtonContent = Resources.Scheduler_CancellationTaskDialog_CancelTaskButton,
                CancelButtonContent = Resources.Scheduler_CancellationTaskDialog_KeepTaskButton,
                ButtonsType = ModalDialogButtons.ProceedOrCancel,
            };

            // A null dialog result is treated like false, so only an explicit proceed (true) goes
            // on to cancel, and every other outcome returns Ok.
            if (!modalDialog.ShowDialogWithOverlay() ?? true)
            {
                return Result.Ok;
            }

            // Each cancel request gets its own stopwatch, captured by the local handler below.
            var cancelTaskStopwatch = new Stopwatch();

            // The handler removes itself after the first event that writes a statistic, so later
            // updates for this request are not recorded.
            async void OnTaskRunEvent(TaskRunEventArgs args)
            {
                if (await AddCancelStatistic(args, cancelTaskStopwatch))
                {
                    _cacheClientWorker.TaskRunEvent -= OnTaskRunEvent;
                }
            }
            
            // Timing starts before subscribing and sending the request, so cancelDuration covers
            // the request and the wait for the update event.
            cancelTaskStopwatch.Restart();
            _cacheClientWorker.TaskRunEvent += OnTaskRunEvent;
            // The request's result is returned at once, and the statistic is written later from
            // the event.
            var (result, _) = await _schedulerClient.RequestCancelTask(_appMaster, SchedulerServiceApp, _context, _progressReporter, _taskName);

            return result;
        }

        /// <summary>
        /// Returns true only when an update event resolves to a readable task run that has a
        /// duration, which is when one statistic is written.
        /// </summary>
        private async Task<bool> AddCancelStatistic(TaskRunEventArgs args, Stopwatch cancelTaskStopwatch)
        {
            // Created or other operations are ignored and leave the stopwatch running for a later
            // update.
            if (args.Operation != TaskRunOperationType.OperationUpdated)
            {
                return false;
            }
            
            var (resultInfo, taskRun) = await _cacheClientWorker.GetTaskRunAsync(new Context(nameof(AddCancelStatistic)), args.TaskRunUuid);
            if (!resultInfo.IsOk || taskRun is null || taskRun.Duration is null)
            {
                return false;
            }
                
            // Stopping here fixes cancelDuration at the first qualifying update: one arriving 1.8
            // s after Restart records 1.8.
            cancelTaskStopwatch.Stop();
            var secondsToCancel = cancelTaskStopwatch.Elapsed.TotalSeconds;
            global::amazon.lib.Statistic.Add(vim.StatActionType.CancelCurrent, builder =>
            {
                builder
                    .WithProperty("cancelSource", "ProgressBar")
                    .WithProperty("taskType", taskRun.TaskType)
                    .WithProperty("taskDuration", taskRun.Duration!.Value.TotalSeconds)
                    .WithProperty("cancelDuration", secondsToCancel);
            });
            
            return true;
        }

        /// <summary>
        /// Progress and message are reset before and after the attach, so a later run starts from
        /// zero.
        /// </summary>
        private async Task AttachToTaskAsync(AppCommon scheduler, string taskName)
        {
            Value = 0;
            Message = string.Empty;

            _context = new Context("AttachToTask");
            _taskName = taskName;

            SchedulerServiceApp = scheduler;
            // IsAttached is set before the await, so further TaskRun events are ignored and
            // cancelling is allowed while attached.
            IsAttached = true;

            ProgressPresenter progressPresenter = new(this);
            // The reporter comes from a mediator disposed when the attach request returns, so it
            // is valid only during the await.
            using (var progressMediator = new ProgressMediator(progressPresenter, true))
            {
                _progressReporter = progressMediator.CreateReporter();
                await _schedulerClient.RequestAttachToTask(_appMaster, scheduler, _context, _progressReporter, _taskName);
            }

            Value = 0;
            Message = string.Empty;

            // Clearing IsAttached lets the next TaskRun notification attach again.
            IsAttached = false;

            _progressReporter = null;
            _context = default;
            _taskName = null;
        }

        private Task Listener_OnTaskRun(AppCommon from, string taskName)
        {
            return IsAttached ? Task.CompletedTask : AttachToTaskAsync(from, taskName);
        }
    }
}
