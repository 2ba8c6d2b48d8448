/*
 * Moves scheduled task runs that are due into the run queue held by the shared CacheMasterWorker,
 * and fails queued runs that have waited past the configured limit. ExecuteAsync first waits for
 * the cache and carries on even if that wait times out. It then repeats a pass every
 * EnqueueWorkPeriod, but only while a user is logged in and the state controller selects the new
 * scheduler. Each pass first fails timed-out runs, then pulls upcoming tasks from the cache master
 * and enqueues those due within TasksReadingPeriod. IsExecuting reports whether the loop is
 * active.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using amazon.lib;
using Scheduler.Service.Cache;
using Scheduler.Library;
using Scheduler.Library.Controller;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using vim;
using vim.AppOp;
using Constants = Scheduler.Library.Constants;

namespace Scheduler.Service
{
    public class EnqueueWorker : BackgroundService
    {
        private readonly SchedulerWorkersConfig _config;
        private readonly ILogger<EnqueueWorker>                    _logger;
        private readonly CacheMasterWorker                         _master;
        private readonly IHostApplicationLifetime                  _lifeTime;
        private readonly ISchedulerStateController                 _stateController;
        /// <summary>
        /// Starts at DateTime.MinValue so the first pass always writes the periodic "currently
        /// running" line; after that it is written at most once per LogWorkPeriod.
        /// </summary>
        private          DateTime                                  _lastLogTime = DateTime.MinValue;

        public static TimeSpan TasksReadingPeriod { get; } = TimeSpan.FromMinutes(1);
        public static TimeSpan LowEdge { get; }            = Constants.LowEdge;

        public EnqueueWorker(SchedulerWorkersConfig config, ILogger<EnqueueWorker> logger, CacheMasterWorker master, IHostApplicationLifetime lifeTime
                           , ISchedulerStateController stateController)
        {
            _config     = config;
            _logger     = logger;
            _master     = master;
            _lifeTime   = lifeTime;
            _stateController = stateController;
        }

        public bool IsExecuting { get; private set; }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (!await _master.TryWaitCacheReady(_config.CacheReadyWaitTimeout, stoppingToken))
            {
                Log.Write("Cache is not ready, but starting EnqueueWorker");
            }

            IsExecuting = true;
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // The state is refreshed on every pass, so logging out or switching
                        // UseNewScheduler off stops enqueueing within one EnqueueWorkPeriod
                        // without ending the loop.
                        if (vim.UserInfo.IsLogin && _stateController.RefreshState().UseNewScheduler)
                        {
                            await Work().ConfigureAwait(false);
                        }

                        await Task.Delay(_config.EnqueueWorkPeriod, stoppingToken).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        // Stopping the service cancels the Delay; after this log line the while
                        // condition ends the loop.
                        Log.Write("EnqueueWorker is being stopped");
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("EnqueueWorker", e);
                    }
                }
            }
            finally
            {
                IsExecuting = false;
            }
        }

        private async Task Work()
        {
            _logger.LogInformation("{WorkerName} running at: {Time}", nameof(EnqueueWorker), DateTimeOffset.Now);

            if (DateTime.Now - _lastLogTime > _config.LogWorkPeriod)
            {
                _lastLogTime = DateTime.Now;
                amazon.lib.Log.Write("EnqueueWorker currently running");
            }

            // Time zone data is refreshed only while the cache master reports no task running.
            if (!_master.TaskRunning)
            {
                TimeZoneHelper.Instance.Actualize();
            }

            await CheckTimedOutTaskRuns();

            // Handles at most 101 upcoming tasks per pass, with i running from 0 to 100; the loop
            // ends sooner once the cache master returns null.
            for (int i = 0;  i <= 100; i++)
            {
                UpcomingTask nextScheduledTask = await _master.GetNextScheduledTask();
                if (nextScheduledTask is null) break; // I have checked nextScheduledTask in EnqueueWorker.Work

                // Example: a task scheduled at 12:00:40 with the time now 12:00:00 gives 40 s,
                // which is under one minute, so it is enqueued. An overdue task gives a negative
                // span and is enqueued too, while one due at 12:05:00 is not.
                TimeSpan ts = nextScheduledTask!.ScheduledTime - DateTime.Now;
                if (ts < TasksReadingPeriod)
                {
                    try
                    {
                        await _master.Enqueue(nextScheduledTask);
                        _master.NotifyTaskRunEnqueued();
                    }
                    catch (Exception e)
                    {
                        // A failed enqueue is only logged, so one bad task does not stop the
                        // remaining iterations.
                        Log.WriteException("EnqueueWorker.Work", e);
                    }
                }
            }
        }

        private async Task CheckTimedOutTaskRuns()
        {
            try
            {
                bool      limitRunTimeEnabled = ralveto.Utils.SchedulerLimitEnqueuedTimeEnabled;
                TimeSpan limitRunTime = ralveto.Utils.GlobalConfig.GetSchedulerLimitEnqueuedTime();

                // Does nothing when the limit is turned off or set to exactly zero.
                if (!limitRunTimeEnabled || limitRunTime.CompareTo(TimeSpan.Zero) == 0)
                {
                    return;
                }

                Context  context = new Context("Failed timeout task");
                var      taskRunsTimedOut = _master.GetTaskRunsByTimeout(context, limitRunTime);

                foreach (TaskRun taskRun in taskRunsTimedOut)
                {
                    // Each run reported as timed out is failed, one after another, with a message
                    // built from the limit.
                    await _master.FailTaskWithMessage(context, taskRun, limitRunTime);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so that Work still goes on to the enqueue loop.
                Log.WriteException("EnqueueWorker.CheckTimedOutTaskRuns", e);
            }
        }
    }
}
