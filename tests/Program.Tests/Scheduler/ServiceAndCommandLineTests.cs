// Issue 7 jobs 1, 3 and 4: the scheduler service (019) and the command line (026) started from their README commands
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

        public void Dispose()
        {
            if (service != null && !service.HasExited) { service.Kill(); service.WaitForExit(10000); }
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
            service = Process.Start(new ProcessStartInfo("mono", "\"" + Exe("019_SchedulerService", "Evvirel.Scheduler.Service.exe") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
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
