/*
 * Executes queued task runs one at a time. ExecuteInternalAsync loops until the service stops; on
 * each pass, if a user is logged in and the new scheduler is enabled, ProcessTaskQueue drains the
 * CacheMasterWorker queue. PrepareAndRunTask builds a run context with progress reporting for each
 * run and hands it to TaskRunner. Between passes the worker waits RunnerWorkPeriod, but the
 * RunTaskNowRequested event cuts that wait short by cancelling _delayTcs. Each run gets its own
 * cancellation source linked to the stop token, which Cancel and the optional run-time limit
 * watcher can trigger, and the log file is rotated once the date changes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using amazon.lib;
using DorviLin;
using Scheduler.Service.Cache;
using Scheduler.Library;
using Scheduler.Library.Controller;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using ralveto.DataModels;
using vim;
using vim.AppOp;

namespace Scheduler.Service
{
    public class RunWorker : BackgroundService
    {
        private readonly ILogger<RunWorker>                 _logger;
        private readonly SchedulerWorkersConfig             _config;
        private readonly SchedulerServiceMaster             _appMaster;
        private readonly CacheMasterWorker                  _cacheMaster;
        private readonly ProgressHub                        _progressHub;
        private readonly IHostApplicationLifetime           _lifeTime;
        /// <summary>
        /// Per-run source, replaced at the start of every run and linked to the worker's stop
        /// token; Cancel and the timeout watcher cancel the run through it.
        /// </summary>
        private CancellationTokenSource                     _cancellationTokenSource;
        /// <summary>
        /// Cancels the current wait between passes; it is swapped for a fresh linked source at the
        /// start of each pass.
        /// </summary>
        private CancellationTokenSource                     _delayTcs = new CancellationTokenSource();
        private DateTime                                    _lastLogTime = DateTime.MinValue;
        /// <summary>
        /// Records when the current log was started; rotation happens on the first completed wait
        /// after the date changes.
        /// </summary>
        private DateTime                                    _lastLogStarted = DateTime.Now;
        private readonly ISchedulerStateController          _stateController;
        /// <summary>
        /// Guards _currentTaskRunContext, which the run loop sets and clears while
        /// MarkCurrentTaskAsPartiallyFailed may read it from another thread.
        /// </summary>
        private readonly Object                             _contextLocker = new Object();
        private          TaskRunContext?                    _currentTaskRunContext;
        private readonly TaskRunner                         _taskRunner;

        public RunWorker(ILogger<RunWorker> logger, SchedulerWorkersConfig config, SchedulerServiceMaster appMaster, CacheMasterWorker cacheMaster
                       , ProgressHub progressHub, IHostApplicationLifetime lifeTime
                       , ISchedulerStateController stateController, TaskRunner taskRunner)
        {
            _logger         = logger;
            _config         = config;
            _appMaster      = appMaster;
            _cacheMaster    = cacheMaster;
            _progressHub    = progressHub;
            _lifeTime       = lifeTime;
            _stateController = stateController;
            _taskRunner     = taskRunner;

            // Wakes the worker early when a run is requested immediately. The check avoids
            // cancelling the same source twice. ObjectDisposedException is ignored because the
            // loop disposes the previous source right after swapping in a new one, and the handler
            // may still be holding the old one.
            _cacheMaster.RunTaskNowRequested += (() =>
                                                {
                                                    try
                                                    {
                                                        if (!_delayTcs.IsCancellationRequested)
                                                        {
                                                            _delayTcs.Cancel();
                                                        }
                                                    }
                                                    catch (ObjectDisposedException)
                                                    {
                                                    }
                                                });
        }

        public bool IsExecuting { get; private set; }

        public void Cancel()
        {
            // Does nothing before the first run, when no per-run source exists yet.
            _cancellationTokenSource?.Cancel();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (!await _cacheMaster.TryWaitCacheReady(_config.CacheReadyWaitTimeout, stoppingToken))
            {
                Log.Write("Cache is not ready, but starting RunWorker");
            }

            IsExecuting = true;
            try
            {
                await ExecuteInternalAsync(stoppingToken);
            }
            finally
            {
                IsExecuting = false;
            }
        }

        private async Task ExecuteInternalAsync(CancellationToken stoppingToken)
        {
            Context context = new Context(nameof(RunWorker)) { CancellationToken = stoppingToken };

            while (!context.CancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (DateTime.Now - _lastLogTime > _config.LogWorkPeriod)
                    {
                        _lastLogTime = DateTime.Now;
                        amazon.lib.Log.Write("RunWorker currently running");
                    }

                    // A fresh source on every pass means a wake-up requested during an earlier
                    // pass does not end this pass's wait at once. Linking it to stoppingToken lets
                    // a stop end the wait as well.
                    var previousDelayTcs = _delayTcs;
                    _delayTcs = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    previousDelayTcs.Dispose();
                    
                    if (vim.UserInfo.IsLogin && _stateController.RefreshState().UseNewScheduler)
                    {
                        await ProcessTaskQueue(context).ConfigureAwait(false);
                    }

                    // When the wait is cut short, TaskCanceledException is caught below and the
                    // next pass starts immediately, skipping the log-date check for this pass.
                    await Task.Delay(_config.RunnerWorkPeriod, _delayTcs.Token).ConfigureAwait(false);

                    // Example: if the log was started at 23:50 yesterday and the check runs at
                    // 00:00:10 today, yesterday's date is earlier than Today, so the log is
                    // rotated.
                    if (_lastLogStarted.Date < DateTime.Today)
                    {
                        RestartServiceLog();
                    }                        
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception e)
                {
                    Log.WriteException("RunWorker", e);
                }
            }
        }

        private void RestartServiceLog()
        {
            Log.Write("Closing this log and open new one");
            // The old log is closed and cleared before a new one is opened under the same
            // Program.LogName. _lastLogStarted is set last, so the next check compares against
            // today.
            ralveto.Utils.LogHelper.CloseLog();
            amazon.lib.Log.Clear();
            ralveto.Utils.LogHelper.InitializeLog(Program.LogName);
            Log.Write($"New log initialized; first {100} lines are copied from the first one");
            _lastLogStarted = DateTime.Now;
        }

        private async Task ProcessTaskQueue(vim.AppOp.Context context)
        {
            _logger.LogInformation("{WorkerName} running at: {Time}", nameof(RunWorker), DateTimeOffset.Now);

            // Drains the queue, dequeuing until TryDequeue reports nothing left or the stop token
            // is cancelled.
            while (!context.CancellationToken.IsCancellationRequested)
            {
                if (_cacheMaster.TryDequeue(out var taskRun))
                {
                    // OnTaskStart and OnTaskEnd bracket every dequeued run, and the finally makes
                    // sure OnTaskEnd is called even when the run throws. The exception is dropped
                    // so the next queued run still starts.
                    _cacheMaster.OnTaskStart();
                    TimeZoneHelper.Instance.Actualize();
                    try
                    {
                        await PrepareAndRunTask(taskRun, context);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        _cacheMaster.OnTaskEnd();
                    }
                }
                else
                {
                    break;
                }
            }
        }

        private async Task PrepareAndRunTask(TaskRun taskRun, Context context)
        {
            // Linked to the worker token, so stopping the service, calling Cancel or the timeout
            // watcher all cancel the run through lctx.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            var                 lctx        = new Context("RunningTask") { CancellationToken = _cancellationTokenSource.Token };
            var                 connector   = new EvvirelConnector(_appMaster.rpc, _appMaster.appShare);

            RevisionControl.ProjectItem prj = await amazon.lib.RevisionControl.GetProjectItemAsync(taskRun.ProjectReference);
            string              cadPid  = string.Empty;
            // For export tasks the public id comes from the first model, falling back to one
            // computed from its full id and id. With no models it stays null, and for other task
            // types it stays an empty string.
            if( taskRun.Settings is ExportTaskData exp_data )
            {
                Model? model    = exp_data.Models.FirstOrDefault();
                cadPid          = model?.CadPublicId;
                if( cadPid is null && model is not null )
                {
                    cadPid      = HostApp.GetPublicId(model.CadFullId, model.CadId);
                }
            }
            var                 info    = new TaskRunInfo()
            {
                TaskType            = taskRun.TaskType.ToString(),
                TaskName            = taskRun.TaskName,
                CadPublicId         = cadPid,
                ProjectName         = prj?.Title,
            };

            // Both objects are disposed when the run ends, the run context before the reporter.
            using( ProgressReporterAdapter reporter = _progressHub.StartTask("some", connector, info) )
            using( TaskRunContext       runContext = new TaskRunContext(taskRun, connector, reporter) { CacheMaster = _cacheMaster, Context = lctx} )
            {
                // Publishing the context under the lock lets MarkCurrentTaskAsPartiallyFailed
                // reach this run while it executes.
                lock (_contextLocker)
                {
                    _currentTaskRunContext = runContext;
                }
                // The timeout watcher is started without awaiting, so it runs alongside the task.
                _ = Task.Run(() => CancelTaskRunByTimeout(runContext, _cancellationTokenSource));
                await _taskRunner.Run(taskRun, runContext);
                lock (_contextLocker)
                {
                    _currentTaskRunContext = null;
                }
            }
        }

        private static async Task CancelTaskRunByTimeout(TaskRunContext context, CancellationTokenSource source)
        {
            bool      limitRunTimeEnabled = ralveto.Utils.SchedulerLimitRunTimeEnabled;
            TimeSpan limitRunTime = ralveto.Utils.GlobalConfig.GetSchedulerLimitRunTime();

            // There is no limit when the feature is off or the limit is exactly zero.
            if (!limitRunTimeEnabled || limitRunTime.CompareTo(TimeSpan.Zero) == 0)
            {
                return;
            }

            // Waits out the full limit; if the run's source is cancelled first, the Delay throws
            // and the watcher ends without touching the run.
            await Task.Delay(limitRunTime, source.Token);
            try
            {
                // Example: with a 30-minute limit and a run still going at 30 minutes, the context
                // records the limit and the timeout flag, and the source is cancelled. A run that
                // has already ended or been cancelled is left untouched.
                if (!source.IsCancellationRequested)
                {
                    if (context?.IsEnded == false)
                    {
                        context.LimitRunTime     = limitRunTime;
                        context.FailedOnTimeout = true;
                        source!.Cancel();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Reached when the run finished and its context was disposed during the wait.
                Log.Write("CancelTaskRunByTimeout: TaskRunContext is already disposed");
            }
            catch (Exception e)
            {
                Log.WriteException("RunWorker.CancelTaskRunByTimeout", e);
            }
        }

        public void MarkCurrentTaskAsPartiallyFailed(string message)
        {
            // With no run in progress the message is still logged, but nothing is marked.
            lock (_contextLocker)
            {
                _currentTaskRunContext?.MarkCurrentTaskAsPartiallyFailed(message);
                Log.Write($"Currently running task marked as partially failed: {message}");
            }
        }
    }
}
