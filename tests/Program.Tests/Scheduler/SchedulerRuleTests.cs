using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scheduler.Proto;
using Scheduler.Service.Workers.CacheWorker;
using Scheduler.Tests.Common.CustomActions;
using Xunit;

namespace Program.Tests.Scheduler
{
    public class SchedulerRuleTests
    {
        // A custom action (a command the task runs before or after itself) finds its task run in the environment.
        [Fact]
        public void CustomActionRuntimeNeedsTaskNameAndRunId()
        {
            var full = new Dictionary<string, string>
            {
                ["EVVIREL_SCHEDULER_TaskName"] = "Nightly export",
                ["EVVIREL_SCHEDULER_TaskRunUuid"] = "run-1",
                ["EVVIREL_SCHEDULER_TaskActionType"] = "Before",
            };
            var runtime = TaskRuntime.TryGetFromDictionary(full);
            Assert.Equal("Nightly export", runtime.TaskName);
            Assert.Equal(TaskRuntime.ActionType.Before, runtime.TaskActionType);

            full.Remove("EVVIREL_SCHEDULER_TaskRunUuid");
            Assert.Null(TaskRuntime.TryGetFromDictionary(full));

            var unknownType = new Dictionary<string, string>
            {
                ["EVVIREL_SCHEDULER_TaskName"] = "t",
                ["EVVIREL_SCHEDULER_TaskRunUuid"] = "r",
                ["EVVIREL_SCHEDULER_TaskActionType"] = "before",
            };
            Assert.Equal(TaskRuntime.ActionType.After, TaskRuntime.TryGetFromDictionary(unknownType).TaskActionType);
        }

        // The stored schedule message keeps what the task database and the cloud sync compare.
        [Fact]
        public void StoredScheduleMessageRoundTrips()
        {
            var schedule = new TaskSchedule
            {
                Version = TaskScheduleVersion.InitialSchedule,
                Type = TriggerType.Weekly,
                Enabled = false,
                TriggerDataJson = "{\"version\":1}",
                ModifiedAt = new DateTime(2026, 3, 8, 7, 0, 0, DateTimeKind.Utc),
            };
            var read = TaskSchedule.Deserialize(TaskSchedule.SerializeToBytes(schedule));
            Assert.Equal(schedule, read);
            Assert.False(read.Enabled);
            Assert.Equal(1, read.Version.Value);
        }

        // The cache worker's network retry: Retry wakes every wait on the current token; Reset starts a new one.
        [Fact]
        public async Task RetryWakesWaitingDelayAndResetArmsANewToken()
        {
            using var retry = new RetryRequester();
            var wait = Task.Delay(TimeSpan.FromMinutes(5), retry.RetryToken);
            retry.Retry();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
            Assert.True(retry.IsRequested);

            retry.Reset();
            Assert.False(retry.IsRequested);
        }
    }
}
