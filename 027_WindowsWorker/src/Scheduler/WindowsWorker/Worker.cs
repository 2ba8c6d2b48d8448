/*
 * Runs a loop that repeatedly calls SchedulerServiceAppStateProvider.Start. While Start returns
 * false, the wait between calls doubles from 10 seconds, capped at one hour. A true result resets
 * the wait to 10 seconds. About every 14.4 minutes it also logs a heartbeat and sets a scheduler
 * wakeup.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using Microsoft.Extensions.Hosting;
using BribeRo.Helpers;
using System.Threading;
using ralveto.AppState;

namespace Scheduler.WindowsWorker
{
    public class Worker : BackgroundService
    {
        private readonly TimeSpan _defaultInterval = TimeSpan.FromSeconds(10);
        private readonly TimeSpan _maxInterval = TimeSpan.FromHours(1);
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The default DateTime is year 1, so the first pass always logs.
            DateTime lastNotificationTime = new();
            // One hundredth of a day is 864 seconds, which is 14 minutes 24 seconds.
            TimeSpan notificationInterval = TimeSpan.FromTicks(TimeSpan.FromDays(1).Ticks / 100); // net48 TimeSpan has no / operator
            TimeSpan delay = _defaultInterval;
            var schedulerServiceStateSwitcher = new SchedulerServiceAppStateProvider();

            while (!stoppingToken.IsCancellationRequested)
            {
                if (DateTime.Now - lastNotificationTime >= notificationInterval)
                {
                    Log.Write($"Worker running at: {DateTimeOffset.Now}");
                    lastNotificationTime = DateTime.Now;
                    // The wakeup lands 10 minutes past the next heartbeat, 24 minutes 24 seconds
                    // from now.
                    WindowsScheduler.SetNextWakeup(DateTime.Now + notificationInterval + TimeSpan.FromMinutes(10));
                }

                bool processIsRun = await schedulerServiceStateSwitcher.Start(stoppingToken);

                if (processIsRun)
                {
                    delay = _defaultInterval;
                }
                else
                {
                    // Trace: 10, 20, 40 and so on up to 2560 seconds, then 5120 seconds is capped
                    // to 3600 seconds.
                    delay = TimeSpan.FromTicks((long)(delay.Ticks * 2.0)); // net48 TimeSpan has no * operator
                }
                if (delay > _maxInterval)
                {
                    delay = _maxInterval;
                }
                // Cancelling stoppingToken makes Task.Delay throw, which ends ExecuteAsync.
                await Task.Delay(delay, stoppingToken);
            }
        }
    }
}
