// The task the editor builds is saved through the scheduler GUI's cache worker and the scheduler
// service (019 exe) over the hub of the hub tests, and read back from the service's task list equal.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DorviLin;
using Program.Tests.Hub;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Tasks;
using Scheduler.Proto;
using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>The scheduler GUI's task editor save, in an AppDomain of its own (its own ServiceClient).</summary>
    public class RemoteTaskEditor : MarshalByRefObject
    {
        private global::Scheduler.Library.Cache.CacheClientWorker cache;
        private readonly vim.AppOp.Context ctx = new vim.AppOp.Context("SchedulerGui");

        public bool Start()
        {
            amazon.lib.Web.CheckConnectStart(true);
            // the projects list of this computer is read from the working folder (as the apps set it up)
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            new Thread(() => { while (true) { vim.WorkersQueue.update(); Thread.Sleep(20); } }) { IsBackground = true }.Start();
            ServiceClient.Singleton.Init(new SessionMaster(new AppConfig("SchedulerGui") { type = AppType.SchedulerGui }), ServiceClient.NewAppMirror);
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            if (!done.Wait(15000) || !ok) return false;
            for (int i = 0; i < 1500 && !vim.UserInfo.IsLogin; i++) Thread.Sleep(20);
            if (!vim.UserInfo.IsLogin) return false;
            cache = new global::Scheduler.Library.Cache.CacheClientWorker(new CacheClientRpcImplementation());
            cache.StartAsync(CancellationToken.None).Wait(30000);
            for (int i = 0; i < 3000 && !cache.IsReady; i++) Thread.Sleep(20);
            // the app's start loads the projects list of this computer (App.OnStartup)
            amazon.lib.RevisionControl.LoadProjectsListAsync().Wait(30000);
            return cache.IsReady;
        }

        /// <summary>The editor's save of a new task (MasterTableViewModel: OnTaskDefinitionEventAsync with Added).</summary>
        public string Save(byte[] taskDefinition)
        {
            var t = cache.OnTaskDefinitionEventAsync(ctx, new TaskDefinitionEventArgs
            {
                Task = TaskDefinition.Deserialize(taskDefinition),
                Operation = TaskDefinitionOperationType.Added,
            });
            return !t.Wait(30000) ? "timeout" : t.Result.IsOk ? "Ok" : t.Result.ToString();
        }

        public byte[] Read(string uuid)
        {
            var t = cache.GetTaskDefinitionAsync(ctx, uuid);
            return t.Wait(30000) && t.Result.resultInfo.IsOk && t.Result.taskDefinition.HasValue ? TaskDefinition.SerializeToBytes(t.Result.taskDefinition.Value) : null;
        }

        /// <summary>The scheduler app's upcoming runs (UpcomingTasksTableViewModel) as loaded from the service's tasks.</summary>
        public string[] Upcoming(DateTime since, DateTime until)
        {
            var upcoming = new global::Scheduler.Gui.ViewModels.UpcomingTasksTableViewModel { Since = since, Until = until };
            if (!upcoming.LoadTasksAsync(cache).Wait(30000)) return new[] { "timeout" };
            // the project column fills in once each row's project lookup has finished
            for (int i = 0; i < 500 && upcoming.UpcomingTasks.Any(u => !u.ProjectItemProvider.IsFinished); i++) Thread.Sleep(20);
            return new[] { "dates filter " + upcoming.DatesFilterEnabled }
                .Concat(upcoming.UpcomingTasks.Select(u => u.TaskName + " " + u.ScheduledDateTime.ToString("yyyy-MM-dd HH:mm") + " " + u.ProjectName).OrderBy(x => x)).ToArray();
        }

        /// <summary>A failed run of the task recorded by the service (a runner's TaskRunEvent Add), then the
        /// scheduler app's history tab (HistoryTableViewModel) loaded and its state filter picked.</summary>
        public string[] History(byte[] taskDefinition)
        {
            var now = DateTime.Now;
            var run = new global::Scheduler.Proto.TaskRun
            {
                Uuid = Guid.NewGuid().ToString(),
                Header = new TaskRunHeader { Definition = TaskDefinition.Deserialize(taskDefinition), TriggerKind = TaskRunTriggerKind.Trigger, ScheduledTime = now.AddMinutes(-10), CreatedAt = now.AddMinutes(-10) },
                State = new TaskRunState { State = TaskRunStateEnum.Failure, StartTime = now.AddMinutes(-10), EndTime = now.AddMinutes(-5), ModifiedAt = now, ErrorMessage = "model not found" },
            };
            var t = cache.OnTaskRunEventAsync(ctx, new TaskRunEventArgs { TaskRun = run, Operation = TaskRunOperationType.Add });
            if (!t.Wait(30000) || !t.Result.IsOk) return new[] { "run not recorded " + (t.IsCompleted ? t.Result.ToString() : "timeout") };
            var history = new global::Scheduler.Gui.ViewModels.HistoryTableViewModel(cache);
            history.IsActive = true;
            if (!history.LoadTaskRunsAsync().Wait(30000)) return new[] { "timeout" };
            // turning the tab active starts a load of its own (the call above is skipped while that one runs)
            for (int i = 0; i < 500 && history.TaskRunsTableVm.TaskRuns.Count == 0; i++) Thread.Sleep(20);
            history.FilterVm.SelectedStates = new System.Collections.Generic.List<TaskRunStateEnum> { TaskRunStateEnum.Failure };
            return history.TaskRunsTableVm.TaskRuns.Select(r => r.TaskName + " failed " + (r.State == TaskRunStateEnum.Failure) + " " + (r.Uuid == run.Uuid))
                .Concat(new[] { "filter failed " + history.TaskRunsTableVm.Filter.States.SequenceEqual(new[] { TaskRunStateEnum.Failure }) }).ToArray();
        }

        public void Stop() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class TaskEditorSaveTests : HubTestBase, IDisposable
    {
        private readonly HubFixture hub;
        private Process service;
        private AppDomain editorDomain;
        private RemoteTaskEditor editor;
        private RemoteApp viewer;
        public TaskEditorSaveTests(HubFixture hub) { this.hub = hub; }

        public void Dispose()
        {
            if (service != null && !service.HasExited) { service.Kill(); service.WaitForExit(10000); }
            editor?.Stop();
            if (editorDomain != null) AppDomain.Unload(editorDomain);
            if (viewer != null && vim.UserInfo.IsLogin) viewer.LogOut();
            WaitFor(() => vim.UserInfo.CurrentUser == null ? "out" : null);
            StopApps();
        }

        [Fact]
        public void NewExportTaskIsSavedThroughTheServiceAndReadBackEqual()
        {
            viewer = StartApp("Viewer", AppType.Editor, online: true);
            if (!vim.UserInfo.IsLogin)
                Assert.Equal("Ok", viewer.LogIn(HubFixture.User, HubFixture.Password, hub.Server.RegionsJson()));
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../019_SchedulerService/bin/Debug/net48/Evvirel.Scheduler.Service.exe"));
            service = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var log = new StringBuilder();
            service.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            service.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config.type == AppType.SchedulerService), 60000));
            string Log() { lock (log) return log.ToString(); }
            // the editor's cache joins a service whose task cache is open (CacheClientWorker.TryStart gives up on a
            // service not ready yet and, once the service reports ready, has no service to send to)
            Assert.NotNull(WaitFor(() => Log().Contains("Master cache is ready") ? "ready" : null, 60000));

            // the task's project: a local project on this computer, as the editor's project picker offers it (its folder)
            using var project = new Importers.ImporterProject("/models/tower.rvt");
            var projectPath = project.Project.GetProjectReference().FilePath;
            // a published project (the projects list offers only those)
            string dbPath = null;
            project.Project.try_transaction_rollback(dbc => { dbPath = dbc.DatabasePath; return amazon.lib.ResultInfo.Ok; });
            using (var db = new SQLite.SQLiteConnection(dbPath))
                db.InsertOrReplace(new ralveto.db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.ProjectPublished, value = true });

            editorDomain = AppDomain.CreateDomain("TaskEditor" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            editor = (RemoteTaskEditor)editorDomain.CreateInstanceAndUnwrap(typeof(RemoteTaskEditor).Assembly.FullName, typeof(RemoteTaskEditor).FullName);
            Assert.True(editor.Start(), "the editor's task cache did not open");

            // the task the editor builds for a weekly export of one model (as in SchedulerTaskTests), its save and read back
            global::Scheduler.Library.Constants.InitializeSerializerOptions(TimeZoneInfo.Utc, false);
            var task = SchedulerTaskTests.NightlyExport("Nightly tower", SchedulerTaskTests.Tower(),
                new vim.ProjectReferenceV2 { Schema = vim.ProjectReferenceSchema.FilePath, Value = Path.ChangeExtension(projectPath, null) });
            var saved = editor.Save(TaskDefinition.SerializeToBytes(TaskDiff.Get(task, null).TaskDefinition));
            Assert.True(saved == "Ok", saved + "\n" + Log());

            var stored = editor.Read(task.Uuid);
            Assert.NotNull(stored);
            SchedulerTaskTests.AssertSameTask(task, TaskDefinition.Deserialize(stored).ParseProto());

            // The scheduler app's upcoming runs list the service's enabled task on its weekdays (Monday and
            // Thursday at 02:30) within the dates picked, with the task's project
            Assert.Equal(new[] { "dates filter True", "Nightly tower 2027-01-04 02:30 Importers", "Nightly tower 2027-01-07 02:30 Importers" },
                editor.Upcoming(new DateTime(2027, 1, 4), new DateTime(2027, 1, 10)));
            // and its history: the run the service recorded, with the state filter picked on the filter bar
            Assert.Equal(new[] { "Nightly tower failed True True", "filter failed True" }, editor.History(TaskDefinition.SerializeToBytes(TaskDiff.Get(task, null).TaskDefinition)));
        }
    }
}
