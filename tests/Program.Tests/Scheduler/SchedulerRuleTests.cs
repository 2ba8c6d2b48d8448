using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scheduler.Proto;
using Scheduler.Service.Hosting;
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

        // An export of one model mapped to a scene whose hierarchy is not loaded yet (as the project lists its
        // scenes): the model's link is matched to the scene's link and takes its ids.
        [Fact]
        public void ExportLinkIsMatchedInASceneWhoseHierarchyIsNotLoaded()
        {
            var obj = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "merge_" + Guid.NewGuid().ToString("N") + ".obj");
            System.IO.File.WriteAllText(obj, Ifc.IfcProgramTests.Box("Left", 0, (0, 0, 0), (1, 1, 1)));
            using var prj = new Importers.ImporterProject(obj);
            Assert.True(Importers.ImportObjTests.Export(obj, prj).result.IsOk);
            System.IO.File.Delete(obj);
            prj.ProcessAndMoveToViewer();
            prj.Project.Prj4_selectViewerRevision();
            var cad = System.Linq.Enumerable.Single(prj.Project.Prj5_GetCadsExcludeHierarchy());
            var link = new vim.CadModelMergeData { name = "Left", sourceFileName = obj };
            typeof(global::Scheduler.Library.Tasks.ScenesMerge.MatchSceneAndMergeLogic).GetMethod("MergeMultiLinks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { new Dictionary<string, ralveto.Project.Cad> { { obj, cad } }, new vim.CadMergeData { models = new List<vim.CadModelMergeData> { link } } });
            Assert.True(link.uniqueId != 0 || link.evvirelId != 0, "root " + (cad.link?.root != null) + " ids " + link.uniqueId + "/" + link.evvirelId);
        }

        // The service parses its arguments and allows several instances only in development; the
        // environment it sets is passed on to the processes it starts.
        [Fact]
        public void DevelopmentGateFollowsTheEnvironmentGroup()
        {
            var saved = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            try
            {
                EnvHelper.SetEnv(new Env("development", "Tests"));
                Assert.True(EnvHelper.IsDevelopment());

                EnvHelper.SetEnv(EnvHelper.ProductionLocal);
                Assert.False(EnvHelper.IsDevelopment());
                Assert.True(EnvHelper.IsProduction());
                Assert.Equal("Production.Local", Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"));
            }
            finally
            {
                EnvHelper.SetEnv(EnvHelper.UnitTests);
                Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", saved);
            }
        }
    }
}
