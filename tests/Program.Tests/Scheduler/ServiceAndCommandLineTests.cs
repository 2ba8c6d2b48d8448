// The scheduler service (019) and the command line (026) started from their README commands
// against the hub of the hub tests (HubFixture), with a session signed in through the hub.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviLin;
using Program.Tests.Hub;
using Scheduler.Library.RpcServices;
using vim;
using Xunit;

namespace Program.Tests.Scheduler
{
    /// <summary>The scheduler GUI's side of the cache RPC, in an AppDomain of its own (its own ServiceClient).</summary>
    public class RemoteSchedulerGui : MarshalByRefObject
    {
        public bool Start()
        {
            // the GUI's start: the online state and session mirrored from the hub, its main loop ticking
            amazon.lib.Web.CheckConnectStart(true);
            new Thread(() => { while (true) { vim.WorkersQueue.update(); Thread.Sleep(20); } }) { IsBackground = true }.Start();
            ServiceClient.Singleton.Init(new SessionMaster(new AppConfig("SchedulerGui") { type = AppType.SchedulerGui }), ServiceClient.NewAppMirror);
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            if (!done.Wait(15000) || !ok) return false;
            for (int i = 0; i < 1500 && !vim.UserInfo.IsLogin; i++) Thread.Sleep(20);
            return vim.UserInfo.IsLogin;
        }

        /// <summary>The service's answer to the GUI's "is the cache ready" request; null while no service is seen.</summary>
        public string IsReady()
        {
            var service = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == AppType.SchedulerService);
            if (service == null) return null;
            var t = RPC.GetClient<ICacheMaster>().RequestIsReadyAsync(service, service, new vim.AppOp.Context("IsReady"), default);
            if (!t.Wait(15000)) return "timeout";
            return t.Result.result == RPC.Result.Ok ? t.Result.response.IsReady.ToString() : "rpc " + (int)t.Result.result;
        }

        // The GUI's task list: its cache worker (CacheClientWorker, as the GUI's host runs it) reads the service's
        // task database once the service says it is ready, and sends every change to the service over the hub.
        private global::Scheduler.Library.Cache.CacheClientWorker cache;
        private readonly vim.AppOp.Context ctx = new vim.AppOp.Context("SchedulerGui");

        public bool StartCache()
        {
            cache = new global::Scheduler.Library.Cache.CacheClientWorker(new CacheClientRpcImplementation());
            cache.StartAsync(CancellationToken.None).Wait(30000);
            for (int i = 0; i < 500 && !cache.IsReady; i++) Thread.Sleep(20);
            return cache.IsReady;
        }

        public string Apply(global::Scheduler.Proto.TaskDefinitionOperationType operation, string uuid, string name)
        {
            var args = new global::Scheduler.Proto.TaskDefinitionEventArgs
            {
                Operation = operation,
                ModifiedFields = global::Scheduler.Proto.TaskDefinitionFields.Name,
                Task = new global::Scheduler.Proto.TaskDefinition
                {
                    Uuid = uuid,
                    Header = new global::Scheduler.Proto.TaskHeader { Type = global::Scheduler.Proto.TaskType.Export, CreatedAt = DateTime.Now, OwnerEmail = "hub.user@example.com" },
                    DisplayName = new global::Scheduler.Proto.StringWithTimestamp { Value = name, Timestamp = DateTime.Now },
                    Alias = new global::Scheduler.Proto.StringWithTimestamp { Value = uuid.Substring(0, 8), Timestamp = DateTime.Now },
                    // the stored parts carry their change times (a zero time does not go through the wire format)
                    Schedule = new global::Scheduler.Proto.TaskSchedule { ModifiedAt = DateTime.UtcNow },
                    SkipCondition = new global::Scheduler.Proto.TaskScheduleSkipCondition { ModifiedAt = DateTime.UtcNow },
                    Settings = new global::Scheduler.Proto.TaskSettings { ModifiedAt = DateTime.UtcNow },
                    CustomActions = new global::Scheduler.Proto.TaskCustomActions { ModifiedAt = DateTime.UtcNow },
                    UsersNotify = new global::Scheduler.Proto.TaskUsersNotify { ModifiedAt = DateTime.UtcNow },
                    Statistics = new global::Scheduler.Proto.TaskStatistics { ModifiedAt = DateTime.UtcNow },
                },
            };
            var t = cache.OnTaskDefinitionEventAsync(ctx, args);
            return !t.Wait(30000) ? "timeout" : t.Result.IsOk ? "Ok" : t.Result.ToString();
        }

        public string[] List()
        {
            var t = cache.GetTaskDefinitionsAsync(ctx);
            if (!t.Wait(30000)) return new[] { "timeout" };
            if (!t.Result.resultInfo.IsOk) return new[] { t.Result.resultInfo.ToString() };
            return t.Result.taskDefinitions.Select(d => d.Uuid + " " + d.DisplayName.Value).OrderBy(x => x).ToArray();
        }

        /// <summary>The editor's save of a new task (OnTaskDefinitionEventAsync with Added), sent to the service.</summary>
        public string Save(byte[] taskDefinition)
        {
            var t = cache.OnTaskDefinitionEventAsync(ctx, new global::Scheduler.Proto.TaskDefinitionEventArgs
                { Task = global::Scheduler.Proto.TaskDefinition.Deserialize(taskDefinition), Operation = global::Scheduler.Proto.TaskDefinitionOperationType.Added });
            return !t.Wait(30000) ? "timeout" : t.Result.IsOk ? "Ok" : t.Result.ToString();
        }

        /// <summary>The history's last run of the task once it ended: its state and its messages; null while none ended.</summary>
        public string LastRun(string taskUuid)
        {
            var t = cache.GetLastTaskRunAsync(ctx, taskUuid);
            if (!t.Wait(30000) || !t.Result.Item1.IsOk || t.Result.Item2?.Uuid == null) return null;
            var state = t.Result.Item2.StateEnum;
            if (state is global::Scheduler.Proto.TaskRunStateEnum.Queued or global::Scheduler.Proto.TaskRunStateEnum.Running) return null;
            var m = cache.GetTaskRunMessagesAsync(ctx, t.Result.Item2.Uuid);
            m.Wait(30000);
            // (the enum's names have aliases: the state is named here as the history shows it)
            var name = state == global::Scheduler.Proto.TaskRunStateEnum.Success ? "Success" : state == global::Scheduler.Proto.TaskRunStateEnum.Failure ? "Failure" : "state " + (int)state;
            return name + ": " + string.Join(" | ", m.Result.protos.Select(x => x.Message + " / " + x.Description));
        }

        public void Stop() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class ServiceAndCommandLineTests : HubTestBase, IDisposable
    {
        private readonly HubFixture hub;
        private Process service;
        private AppDomain guiDomain;
        private RemoteSchedulerGui gui;
        private RemoteApp viewer;
        public ServiceAndCommandLineTests(HubFixture hub) { this.hub = hub; }

        private ralveto.SchedulerState? previousState;

        /// <summary>The machine's scheduler is the new one for this test (the machine-wide setting is put back after it).</summary>
        void UseNewScheduler()
        {
            previousState = ralveto.Utils.GetSchedulerState();
            ralveto.Utils.SetSchedulerState(ralveto.SchedulerState.New);
        }

        public void Dispose()
        {
            if (service != null && !service.HasExited) { service.Kill(); service.WaitForExit(10000); }
            if (previousState.HasValue) ralveto.Utils.SetSchedulerState(previousState.Value);
            gui?.Stop();
            if (guiDomain != null) AppDomain.Unload(guiDomain);
            // the session is left as the hub tests expect it: signed out
            if (viewer != null && vim.UserInfo.IsLogin) viewer.LogOut();
            WaitFor(() => vim.UserInfo.CurrentUser == null ? "out" : null);
            StopApps();
        }

        static string Exe(string part, string name) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../" + part + "/bin/Debug/net48/" + name));

        static (int code, string output) Run(string exe, string args, int timeoutMs = 90000)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // the test deployment: the cloud stand-in's region (custom-regions.json in the working folder) is plain http
            psi.EnvironmentVariables["VIM_SETTINGS_MODE"] = "Stage";
            using (var p = Process.Start(psi))
            {
                var output = new StringBuilder();
                p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); return (-1, output.ToString()); }
                p.WaitForExit();
                lock (output) return (p.ExitCode, output.ToString());
            }
        }

        RemoteSchedulerGui StartGui()
        {
            guiDomain = AppDomain.CreateDomain("SchedulerGui" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            gui = (RemoteSchedulerGui)guiDomain.CreateInstanceAndUnwrap(typeof(RemoteSchedulerGui).Assembly.FullName, typeof(RemoteSchedulerGui).FullName);
            Assert.True(gui.Start(), "the GUI did not connect to the hub or get the session");
            return gui;
        }

        void SignIn()
        {
            viewer = StartApp("Viewer", AppType.Editor, online: true);
            if (!vim.UserInfo.IsLogin)
                Assert.Equal("Ok", viewer.LogIn(HubFixture.User, HubFixture.Password, hub.Server.RegionsJson()));
        }

        private readonly StringBuilder log = new StringBuilder();
        string Log() { lock (log) return log.ToString(); }

        void StartService()
        {
            // the service's task database starts empty (runs before may have left tasks in the shared working folder)
            foreach (var f in new[] { "", "-wal", "-shm", "-journal" })
                File.Delete(global::Scheduler.Library.Constants.DatabasePath + f);
            var start = new ProcessStartInfo("mono", "\"" + Exe("019_SchedulerService", "Evvirel.Scheduler.Service.exe") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["VIM_SETTINGS_MODE"] = "Stage"; // the cloud stand-in's test deployment (plain http)
            // the desktop's file browser the service shows a written backup folder in (explorer.exe): a stand-in that
            // notes the folder it was asked to show
            var desktop = Path.Combine(Path.GetTempPath(), "sched_desktop_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(desktop);
            File.WriteAllText(Path.Combine(desktop, "explorer.exe"), "#!/bin/sh\necho \"$@\" >> '" + Path.Combine(desktop, "shown.txt") + "'\n");
            Process.Start("chmod", "+x '" + Path.Combine(desktop, "explorer.exe") + "'").WaitForExit();
            start.EnvironmentVariables["PATH"] = desktop + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            service = Process.Start(start);
            service.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            service.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();

            // The service registers at the hub as the scheduler service.
            Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config.type == AppType.SchedulerService), 60000));
        }

        [Fact]
        public void ServiceJoinsTheHubOpensItsTaskDatabaseAndAnswersTheGui()
        {
            SignIn();
            StartService();

            // The GUI asks it over the hub whether its task cache is ready: the service got the session from the hub,
            // opened (and migrated) its task database.
            StartGui();
            Assert.Equal("True", WaitFor(() => gui.IsReady() is "True" ? "True" : null, 60000));
            Assert.True(File.Exists(global::Scheduler.Library.Constants.DatabasePath));

            // The GUI's add, edit, delete and list of tasks, through its cache worker and the service.
            Assert.True(gui.StartCache(), "the GUI's task cache did not open");
            var uuid = Guid.NewGuid().ToString();
            var added = gui.Apply(global::Scheduler.Proto.TaskDefinitionOperationType.Add, uuid, "Nightly export");
            Assert.True(added == "Ok", added + "\n" + Log());
            Assert.Contains(uuid + " Nightly export", gui.List());
            Assert.Equal("Ok", gui.Apply(global::Scheduler.Proto.TaskDefinitionOperationType.Modify, uuid, "Weekly export"));
            Assert.Contains(uuid + " Weekly export", gui.List());
            // editing a task the service does not hold is its error
            Assert.Contains("not found", gui.Apply(global::Scheduler.Proto.TaskDefinitionOperationType.Modify, Guid.NewGuid().ToString(), "Nobody's"));
            Assert.Equal("Ok", gui.Apply(global::Scheduler.Proto.TaskDefinitionOperationType.Delete, uuid, "Weekly export"));
            Assert.DoesNotContain(gui.List(), x => x.StartsWith(uuid));
            Assert.False(service.HasExited);
        }

        // The CAD the service has the hub start for an export task (its location recorded under the CAD's id, as the
        // installer writes it): it joins the hub, opens the model the hub started it with and announces it, and
        // answers the export (rpcExport); it notes what it was asked.
        const string TestCad = @"
using System;
using System.IO;
using System.Threading;
using DorviLin;
public class CadMaster : AppMasterClient
{
    readonly string model;
    public CadMaster(string model) : base(new AppConfig(""TestCad"") { type = AppType.Revit }) { this.model = model; }
    static void Note(string line) { lock (typeof(CadMaster)) File.AppendAllText(Environment.GetEnvironmentVariable(""SCHED_TEST_CAD_FILE""), line + ""\n""); }
    public override void OnConnected(AppClient app)
    {
        base.OnConnected(app);
        if (app == this)
            PostBroadcast(vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OnDocumentOpened, file_name = model, model_name = Path.GetFileNameWithoutExtension(model) }), 0);
    }
    public void rpcRequestGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) { answer(null); }
    public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress) { Answer(""export"", data, answer); }
    void Answer(string what, byte[] data, Action<byte[]> answer)
    {
        var args = vim.ExportArgs.Deserialize(new MemoryStream(data));
        Note(what + "" "" + args.project_folder_name + "" "" + args.document_cad_id + "" night "" + args.is_night);
        args.res = 0;
        answer(vim.ExportArgs.SerializeToBytes(args));
    }
}
static class TestCadProgram
{
    static int Main(string[] args)
    {
        ServiceClient.Singleton.Init(new CadMaster(args[0]));
        ServiceClient.Singleton.Begin(10, false, r => { });
        Thread.Sleep(180000); // never left running by a failed test
        System.Diagnostics.Process.GetCurrentProcess().Kill();
        return 0;
    }
}";

        static string CompileTestCad()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var exe = Path.Combine(dir, "TestSchedulerCad.exe");
            lock (TestCad)
                if (!File.Exists(exe))
                {
                    var options = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
                    options.ReferencedAssemblies.Add("System.dll");
                    options.ReferencedAssemblies.Add(Path.Combine(dir, "vim.dll"));
                    var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, TestCad);
                    Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            return exe;
        }

        /// <summary>An export task of one model of the project, due two minutes ago (a one-time trigger), as the editor
        /// builds it.</summary>
        static global::Scheduler.Library.Tasks.Export.ExportTask DueExport(string name, string cadId, string model, string projectPath, TimeSpan? due = null)
        {
            var now = DateTime.Now;
            var schedule = new global::Scheduler.Library.Triggers.Schedule { Enabled = true };
            schedule.Triggers.Add(new global::Scheduler.Library.Triggers.OneTime(new[] { now + (due ?? TimeSpan.FromMinutes(-2)) }));
            var built = Gui.SchedulerTaskTests.NightlyExport(name, new ralveto.DataModels.Model
                { CadId = vim.HostApp.Id.Revit, CadPublicId = "Revit 2024", CadFullId = cadId, FilePath = model, ModelName = Path.GetFileNameWithoutExtension(model) },
                new vim.ProjectReferenceV2 { Schema = vim.ProjectReferenceSchema.FilePath, Value = Path.ChangeExtension(projectPath, null) });
            var task = new global::Scheduler.Library.Tasks.Export.ExportTask
            {
                Uuid = built.Uuid, Data = built.Data, SkipConditions = built.SkipConditions, DisplayName = built.DisplayName, Alias = built.Alias,
                CustomActions = built.CustomActions, UserNotifications = built.UserNotifications, Statistics = built.Statistics, ProjectReference = built.ProjectReference,
                Header = new global::Scheduler.Proto.TaskHeader { Type = global::Scheduler.Proto.TaskType.Export, CreatedAt = now.AddMinutes(-10) },
                Schedule = new global::Scheduler.Library.Tasks.PropertyWithTimestamp<global::Scheduler.Library.Triggers.ITaskSchedule> { Value = schedule },
            };
            task.ExportData.PathsToDocumentUuids[model] = Guid.NewGuid().ToString("N"); // a project document uuid (ProjectGuid)
            return task;
        }

        [Fact]
        public void ServiceRunsADueExportThroughTheCadAndRecordsItAndFailsOneWhoseCadIsMissing()
        {
            SignIn();
            // the task's project: a published local project of this computer
            using var project = new Importers.ImporterProject("/models/tower.rvt");
            var projectPath = project.Project.GetProjectReference().FilePath;
            var folder = project.Project.GetProjectReference().FolderName;
            string dbPath = null;
            project.Project.try_transaction_rollback(dbc => { dbPath = dbc.DatabasePath; return amazon.lib.ResultInfo.Ok; });
            using (var db = new SQLite.SQLiteConnection(dbPath))
                db.InsertOrReplace(new ralveto.db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.ProjectPublished, value = true });
            project.Project.Dispose();

            // the CAD installed under an id of its own (the registry is machine-wide); the editor the hub starts for the
            // import is 040's AlvaTec.exe, the copy next to the tests, which runs on the WPF stand-ins there
            var exe = CompileTestCad();
            var sceneProcessor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlvaTec.exe");
            var cadId = "Revit2024_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var notes = Path.Combine(Path.GetTempPath(), "sched-cad-" + Guid.NewGuid().ToString("N") + ".txt");
            Environment.SetEnvironmentVariable("SCHED_TEST_CAD_FILE", notes);
            var model = Path.Combine(Path.GetTempPath(), "sched_" + Guid.NewGuid().ToString("N") + ".rvt");
            File.WriteAllText(model, "");
            string previousEditor;
            using (var cads = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evvirel SA\Beldelin\CADs\" + cadId))
                cads.SetValue("Location", exe);
            using (var editorKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evvirel SA\Beldelin\Editor"))
            {
                previousEditor = editorKey.GetValue("Location") as string;
                editorKey.SetValue("Location", sceneProcessor);
            }
            UseNewScheduler();
            // the hub's record of each start of the scene processor whose program joined it (its launch counter matched)
            string[] Joined() => amazon.lib.Log.GetLog().Where(l => l.Contains("Launched " + sceneProcessor + ", counter: ")).ToArray();
            var joinedBefore = Joined();
            // the process the hub started for its last launch, as it logged it
            string Started()
            {
                var hubLog = amazon.lib.Log.GetLog();
                var launch = hubLog.FindLastIndex(l => l.Contains("Launch " + sceneProcessor + ", counter: "));
                return launch < 0 ? null : hubLog.Skip(launch).Select(l => System.Text.RegularExpressions.Regex.Match(l, @"process '.*' #(\d+) started"))
                    .FirstOrDefault(m => m.Success)?.Groups[1].Value;
            }
            try
            {
                StartService();
                StartGui();
                Assert.Equal("True", WaitFor(() => gui.IsReady() is "True" ? "True" : null, 60000));
                Assert.True(gui.StartCache(), "the GUI's task cache did not open");
                global::Scheduler.Library.Constants.InitializeSerializerOptions(TimeZoneInfo.Local, false);
                var export = DueExport("Tower export", cadId, model, projectPath);
                var missing = DueExport("Missing CAD export", "Revit2024_missing_" + Guid.NewGuid().ToString("N").Substring(0, 8), model, projectPath);
                foreach (var task in new[] { export, missing })
                {
                    // made ten minutes ago (the save stamps the time it is made; a task runs from a minute after that)
                    var definition = global::Scheduler.Library.Tasks.TaskDiff.Get(task, null).TaskDefinition;
                    var header = definition.Header;
                    header.CreatedAt = DateTime.Now.AddMinutes(-10);
                    definition.Header = header;
                    var saved = gui.Save(global::Scheduler.Proto.TaskDefinition.SerializeToBytes(definition));
                    Assert.True(saved == "Ok", saved + "\n" + Log());
                }

                // the service enqueues both (due), runs them one after the other and records each run in its history
                var ran = WaitFor(() => gui.LastRun(export.Uuid), 120000);
                var failed = WaitFor(() => gui.LastRun(missing.Uuid), 60000);
                var asked = File.Exists(notes) ? File.ReadAllText(notes) : "";
                Assert.True(ran != null && ran.StartsWith("Success"), ran + "\n" + asked + "\n" + Log());
                Assert.Contains("export " + folder, asked);
                // the editor the hub launched for the import is 040's program, which joined it and answered the import
                // (the run's success: Step45 fails it on any other answer)
                Assert.True(Joined().Except(joinedBefore).Any(), string.Join("\n", amazon.lib.Log.GetLog().Where(l => l.Contains("AlvaTec"))));
                // the scheduler then has the hub close it
                Assert.NotNull(WaitFor(() => amazon.lib.Log.GetLog().FirstOrDefault(l => l.Contains(" #" + Started() + " exited with code")), 60000));
                // the CAD the other task names was never installed: the code's error, the run recorded as failed
                Assert.True(failed != null && failed.StartsWith("Failure") && failed.Contains("Could not find cad in registry: " + missing.ExportData.Models[0].CadFullId), failed + "\n" + Log());
            }
            finally
            {
                if (int.TryParse(Started(), out var pid))
                    try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evvirel SA\Beldelin\CADs\" + cadId, false);
                using (var editorKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evvirel SA\Beldelin\Editor"))
                    if (previousEditor == null) editorKey.DeleteValue("Location", false); else editorKey.SetValue("Location", previousEditor);
                File.Delete(model);
                File.Delete(notes);
            }
        }

        /// <summary>A published local project of this computer made for a test (the list offers only those); closed,
        /// it stays on disk until the returned project is disposed.</summary>
        static Importers.ImporterProject PublishedLocalProject()
        {
            var project = new Importers.ImporterProject("/models/tower.rvt");
            string dbPath = null;
            project.Project.try_transaction_rollback(dbc => { dbPath = dbc.DatabasePath; return amazon.lib.ResultInfo.Ok; });
            using (var db = new SQLite.SQLiteConnection(dbPath))
                db.InsertOrReplace(new ralveto.db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.ProjectPublished, value = true });
            project.Project.Dispose();
            return project;
        }

        [Fact]
        public void CommandLineSchedulerVerbsGoToTheService()
        {
            SignIn();
            using var project = PublishedLocalProject();
            var projectPath = project.Project.GetProjectReference().FilePath;
            UseNewScheduler();
            StartService();
            StartGui();
            Assert.Equal("True", WaitFor(() => gui.IsReady() is "True" ? "True" : null, 60000));
            Assert.True(gui.StartCache(), "the GUI's task cache did not open");
            // a task due tomorrow, of a CAD not installed here
            global::Scheduler.Library.Constants.InitializeSerializerOptions(TimeZoneInfo.Local, false);
            var task = DueExport("Tomorrow's export", "Revit2024_missing_" + Guid.NewGuid().ToString("N").Substring(0, 8), "/models/tower.rvt", projectPath, TimeSpan.FromDays(1));
            Assert.Equal("Ok", gui.Save(global::Scheduler.Proto.TaskDefinition.SerializeToBytes(global::Scheduler.Library.Tasks.TaskDiff.Get(task, null).TaskDefinition)));
            var exe = Exe("026_BelteRel", "BelteRel.exe");

            // run: the task is queued now and the service runs it (its CAD is missing: a failed run in the history)
            var run = Run(exe, "scheduler run " + task.Uuid);
            Assert.True(run.code == 0, "run " + run.code + "\n" + run.output + "\n" + Log());
            var ran = WaitFor(() => gui.LastRun(task.Uuid), 60000);
            Assert.True(ran != null && ran.StartsWith("Failure"), ran + "\n" + Log());
            Assert.NotEqual(0, Run(exe, "scheduler run no-such-task").code);

            // backup-new-tasks: the service writes its tasks into the folder given
            var folder = Path.Combine(Path.GetTempPath(), "sched_new_backup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var backup = Run(exe, "scheduler backup-new-tasks --to \"" + folder + "\"");
            Assert.True(backup.code == 0 && Directory.EnumerateFileSystemEntries(folder).Any(), "backup " + backup.code + "\n" + backup.output + "\n" + Log());
            Assert.Equal(0, Run(exe, "scheduler migrate").code);

            // clear-history --all: the run is gone from the history
            var clear = Run(exe, "scheduler clear-history --all");
            Assert.True(clear.code == 0, clear.output);
            Assert.Null(gui.LastRun(task.Uuid));
            // delete wants a task id or --all, not neither
            var neither = Run(exe, "scheduler delete");
            Assert.NotEqual(0, neither.code);
            var delete = Run(exe, "scheduler delete " + task.Uuid);
            Assert.True(delete.code == 0, delete.output);
            Assert.DoesNotContain(gui.List(), x => x.StartsWith(task.Uuid));
        }

        [Fact]
        public void CommandLinePrintsItsErrorForAnUnknownVerbAndAMissingOption()
        {
            SignIn();
            var exe = Exe("026_BelteRel", "BelteRel.exe");

            var unknown = Run(exe, "nosuchverb");
            Assert.NotEqual(0, unknown.code);
            Assert.Contains("nosuchverb", unknown.output);

            var missing = Run(exe, "revisions");
            Assert.NotEqual(0, missing.code);
            Assert.Contains("--project", missing.output);
        }

        /// <summary>A cloud project of the signed-in user on the cloud stand-in, with one committed revision of this
        /// program's project version (the list leaves out projects of older versions).</summary>
        static async Task<string> CreateCloudProject(string title)
        {
            var ctx = new vim.AppOp.Context("test");
            var (created, data) = await amazon.lib.Web.RequestTryAsync(ctx, amazon.lib.Web.Methods.projectCreate, "title", title, "madeby", "0");
            Assert.True(created.IsOk, created.ToString());
            string id;
            using (data) id = data.Data.GetProperty("id").ToString();
            var rev = Guid.NewGuid().ToString();
            var (added, r) = await amazon.lib.Web.RequestTryAsync(ctx, amazon.lib.Web.Methods.projectAddRevision, amazon.lib.Web.PROJECT_ID_TAG, id,
                "uuid", rev, "notes", "first", "description", "", "project_version", ralveto.ProjectParams.ClassVersion);
            r?.Dispose();
            Assert.True(added.IsOk, added.ToString());
            var (committed, c) = await amazon.lib.Web.RequestTryAsync(ctx, amazon.lib.Web.Methods.projectCommitRevision, amazon.lib.Web.PROJECT_ID_TAG, rev, "home_viewpoint_uuid", "");
            c?.Dispose();
            Assert.True(committed.IsOk, committed.ToString());
            return id;
        }

        [Fact]
        public async Task CommandLineVerbsOnACloudAndALocalProject()
        {
            SignIn();
            var title = "CLI " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var id = await CreateCloudProject(title);
            // a local project made for the verbs (published: the list offers only those)
            using var local = new Importers.ImporterProject("/models/tower.rvt");
            string dbPath = null;
            local.Project.try_transaction_rollback(dbc => { dbPath = dbc.DatabasePath; return amazon.lib.ResultInfo.Ok; });
            using (var db = new SQLite.SQLiteConnection(dbPath))
                db.InsertOrReplace(new ralveto.db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.ProjectPublished, value = true });
            var folder = local.Project.GetProjectReference().FolderName;
            local.Project.Dispose();
            var exe = Exe("026_BelteRel", "BelteRel.exe");

            // projects: the cloud project (by its id) and the local one (by its folder)
            var projects = Run(exe, "projects");
            Assert.True(projects.code == 0, projects.code + "\n" + projects.output);
            Assert.Matches(@"\d+\s+" + id + @"\s+'" + title + "'", projects.output);
            Assert.Matches(@"\d+\s+'Importers'\s+" + folder, projects.output);

            // revisions: a local project has no revision history
            var revisions = Run(exe, "revisions --project " + folder);
            Assert.True(revisions.code == 0 && revisions.output.Contains("revisions message project local"), revisions.output);
            var missing = Run(exe, "revisions --project NoSuchProject");
            Assert.True(missing.output.Contains("project not found error: NoSuchProject"), missing.output);

            // issues: the list goes to the uploader app for the workbook; with none about, the tool's export error
            var issues = Run(exe, "issues --project " + folder + " --out-file \"" + Path.Combine(Path.GetTempPath(), id + ".xlsx") + "\"");
            Assert.True(issues.code == 10 && issues.output.Contains("issues message export error: res=FailedApp"), issues.output);

            // user properties of a document the project does not hold: the tool's error, nothing written
            var export = Run(exe, "exportuserproperties --project " + folder + " --export 999 props.json");
            Assert.True(export.output.Contains("model not found error"), export.output);
            var import = Run(exe, "importuserproperties --project " + folder + " --import 999 props.json");
            Assert.True(import.output.Contains("model not found error"), import.output);

            // localtocloud: the project opens and its cloud contents (none yet) are copied
            var toCloud = Run(exe, "localtocloud --project " + folder);
            Assert.True(toCloud.code == 0 && toCloud.output.Contains("project opened"), toCloud.output);
        }

        [Fact]
        public void CommandLineBacksUpTheOldTasksAndRestoresThem()
        {
            SignIn();
            // a local project with one scene whose import is scheduled (an "old" task: Mondays, set by the user)
            var path = ralveto.ProjectReference.MakeFilePath("S_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            var scheduled = new ImportLocalLocation { cad_file_path = "model.rvt", model_name = "model", export_params = new ExportParams(),
                days_of_week = ImportLocalLocation.DAY_USER | ImportLocalLocation.DAY_MON, time_of_day = 3600 };
            string uuid;
            using (var project = ralveto.Project.OpenOrCreate(path, null))
            {
                var rev = project.initProjectV4("Scheduler", null, default);
                project.SelectRevisonById(rev.id, false);
                project.Prj4_selectViewerRevision();
                var cad = project.Prj4_AddCad(new System.Collections.Generic.List<string> { "model.rvt" }, "model");
                Assert.True(cad.ImportLocalUpdate(scheduled, true));
                uuid = cad.external_uuid;
            }
            StartService();
            var exe = Exe("026_BelteRel", "BelteRel.exe");
            var folder = Path.Combine(Path.GetTempPath(), "sched_backup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            var backup = Run(exe, "scheduler backup-old-tasks --to \"" + folder + "\"");
            Assert.True(backup.code == 0, backup.output + "\n" + Log());
            var file = Assert.Single(Directory.GetFiles(folder, "*.bak"));

            // the task is switched off in the project, then the restore gives it back
            using (var project = ralveto.Project.TryOpen(path))
            {
                project.Prj4_selectViewerRevision();
                var cad = project.Prj5_GetCadsExcludeHierarchy().Single(c => c.external_uuid == uuid);
                Assert.True(cad.ImportLocalUpdate(new ImportLocalLocation { export_params = new ExportParams() }, true));
            }
            var restore = Run(exe, "scheduler restore-old-tasks --from \"" + file + "\"");
            Assert.True(restore.code == 0, restore.output + "\n" + Log());
            Assert.Contains(uuid, restore.output);
            using (var project = ralveto.Project.TryOpen(path))
            {
                project.Prj4_selectViewerRevision();
                var cad = project.Prj5_GetCadsExcludeHierarchy().Single(c => c.external_uuid == uuid);
                Assert.True(cad.import_local.IsScheduledWithSameSettings(scheduled));
            }
        }
    }
}
