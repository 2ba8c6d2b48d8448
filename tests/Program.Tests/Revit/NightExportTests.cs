// Issue 11 job 4, the scheduled (night) export: the scheduler hands the export to the export supervisor (016,
// started as its App starts it) through the hub; the supervisor has the hub start "Revit" (examples/RevitHost with
// the plug-in, the CAD location read from the registry as the installer writes it), waits for the plug-in to open
// the model, sends it the export, sees it finish, closes Revit and answers the scheduler.
extern alias supervisor;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DorviLin;
using Program.Tests.Hub;
using Xunit;

namespace Program.Tests.Revit
{
    /// <summary>The export supervisor in its own application domain (its own ServiceClient), on a dispatcher
    /// thread, started through its App's OnStartup as WPF's Application.Run calls it.</summary>
    public class Supervisor : MarshalByRefObject
    {
        public string Start()
        {
            var started = new ManualResetEventSlim();
            string error = null;
            var thread = new Thread(() =>
            {
                try
                {
                SynchronizationContext.SetSynchronizationContext(new DispatcherContext(Dispatcher.CurrentDispatcher));
                var app = new supervisor::Evvirel.App();
                typeof(supervisor::Evvirel.App).GetMethod("OnStartup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(app, new object[] { new System.Windows.StartupEventArgs() });
                }
                catch (Exception e) { error = e.ToString(); }
                started.Set();
                if (error == null) Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!started.Wait(15000)) return "not started";
            if (error != null) return error;
            for (int i = 0; i < 750 && !ServiceClient.Singleton.IsConnected; i++) Thread.Sleep(20);
            return ServiceClient.Singleton.IsConnected ? "connected" : "not connected";
        }
    }

    /// <summary>WPF's DispatcherSynchronizationContext (not implemented by Mono's WindowsBase): posts run on the dispatcher.</summary>
    sealed class DispatcherContext : SynchronizationContext
    {
        readonly Dispatcher dispatcher;
        public DispatcherContext(Dispatcher dispatcher) { this.dispatcher = dispatcher; }
        public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(DispatcherPriority.Normal, d, state);
        public override void Send(SendOrPostCallback d, object state) => dispatcher.Invoke(DispatcherPriority.Normal, d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>The scheduler's side: an app of the hub that sends the export to the supervisor (Step35_DoExportStep's call).</summary>
    public class Scheduler : MarshalByRefObject
    {
        public bool Start()
        {
            ServiceClient.Singleton.Init(new TestMaster(new AppConfig("Scheduler") { type = AppType.SchedulerService }));
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
        }

        public byte[] Export(byte[] handlerArgs, int timeoutMs)
        {
            AppMirrorClient handler = null;
            for (int i = 0; i < 500 && (handler = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == AppType.WelraRio)) == null; i++)
                Thread.Sleep(20);
            if (handler == null) return null;
            var t = Task.Run(async () => await handler.rpc.taskAsync("rpcExport", handlerArgs, new ralveto.ProgressAsyncBase()));
            return t.Wait(timeoutMs) && t.Result.status == RPC.Result.Ok ? t.Result.data : null;
        }
    }

    [Collection("Hub")]
    public class NightExportTests : HubTestBase
    {
        static T Start<T>(AppDomain domain) where T : MarshalByRefObject =>
            (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);

        [Fact]
        public void Supervisor_starts_Revit_has_it_export_the_model_sees_it_finish_and_closes_it()
        {
            var revitHost = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/RevitHost/bin/Debug/net48/RevitHost.exe"));
            Assert.True(File.Exists(revitHost), revitHost);
            // the installer's record of the CAD (a unique id, the registry being machine-wide) and the supervisor's
            // wait before it starts the export (only the supervisor reads it)
            var cadId = "Revit2024_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var cads = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evvirel SA\Beldelin\CADs"))
            {
                cads.SetValue("exportHandlerDelayBeforeExport", "0");
                using (var cad = cads.CreateSubKey(cadId))
                    cad.SetValue("Location", revitHost);
            }
            var model = Path.Combine(Path.GetTempPath(), "night_" + Guid.NewGuid().ToString("N") + ".rvt");
            File.WriteAllText(model, "");
            var supervisorDomain = AppDomain.CreateDomain("Supervisor" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            var schedulerDomain = AppDomain.CreateDomain("Scheduler" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var started = Start<Supervisor>(supervisorDomain).Start();
                Assert.True(started == "connected", started);
                var scheduler = Start<Scheduler>(schedulerDomain);
                Assert.True(scheduler.Start(), "the scheduler did not connect to the hub");

                string folder; int revId, docId; string branch;
                folder = "N_" + Guid.NewGuid().ToString("N").Substring(0, 12);
                using (var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folder), null))
                {
                    var rev = p.initProjectV4("revit", null, default);
                    p.SelectRevisonById(rev.id, false);
                    Assert.True(p.CreateRevisionBranch(ralveto.db.ProjectBranchType.import, true, true));
                    var cad = p.Prj4_AddCad(new System.Collections.Generic.List<string> { model }, "night");
                    cad.UpdateModelNameAndHostAppId("night", (int)vim.HostApp.Id.Revit);
                    revId = p.currentProjectRev.id; docId = cad.id; branch = p.CurrentBranchFolderPath();
                }
                var args = new vim.ExportHandlerArgs
                {
                    cad_id = cadId, cad_host_app_id = (int)vim.HostApp.Id.REVIT, cad_file_path = model, ModelName = model,
                    exportArgs = new vim.ExportArgs
                    {
                        project_folder_name = folder, project_revision_id = revId, document_cad_id = docId, is_night = true, branch_folder = branch,
                        export_params = new vim.ExportParams { model3d = true },
                    },
                };
                // the hub sees "Revit" come (started for the export)
                bool revitSeen = false, watching = true;
                var watcher = new Thread(() => { while (watching) { revitSeen |= ServiceServer.Singleton.apps.ToArray().Any(a => a.config.type == AppType.Revit); Thread.Sleep(20); } }) { IsBackground = true };
                watcher.Start();
                var answer = scheduler.Export(vim.ExportHandlerArgs.SerializeToBytes(args), 180000);
                watching = false;
                watcher.Join();
                Assert.True(revitSeen, "Revit was not started");
                Assert.NotNull(answer);
                var result = vim.ExportArgs.Deserialize(new MemoryStream(answer));
                Assert.True(result.res == 0, result.res + " " + result.error_message + " " + result.user_message);

                using (var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folder), null))
                {
                    p.SelectRevisonById(revId, false);
                    Assert.NotEmpty(p.Prj5_GetCadPartsByDocId(docId));
                }
                // the model's scene was written into the export's branch
                Assert.NotEmpty(Directory.GetFiles(branch, "*.vimexp", SearchOption.AllDirectories));
                // Revit was closed again
                Assert.Equal("gone", WaitFor(() => ServiceServer.Singleton.apps.ToArray().Any(a => a.config.type == AppType.Revit) ? null : "gone", 30000));
            }
            finally
            {
                AppDomain.Unload(schedulerDomain);
                AppDomain.Unload(supervisorDomain);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evvirel SA\Beldelin\CADs\" + cadId, false);
                File.Delete(model);
            }
        }
    }
}
