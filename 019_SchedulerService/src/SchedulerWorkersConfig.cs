/*
 * Timing settings for the workers: 10-second pass periods for enqueueing and running, a 1-second
 * ping period, a fixed 15-minute log interval and a 5-minute cache wait.
 */
using System;
using Scheduler.Library;

namespace Scheduler.Service
{
    public class SchedulerWorkersConfig
    {
        public TimeSpan EnqueueWorkPeriod { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan RunnerWorkPeriod { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan PingWorkPeriod { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan LogWorkPeriod { get; } = TimeSpan.FromMinutes(15);
        public TimeSpan CacheReadyWaitTimeout { get; set; } = TimeSpan.FromMinutes(5);
    }
}
