// The scheduled (night) export: the scheduler hands the export to the export supervisor (016,
// started as its App starts it) through the hub; the supervisor has the hub start "Revit" (examples/RevitHost with
// the plug-in, the CAD location read from the registry as the installer writes it), waits for the plug-in to open
// the model, sends it the export, sees it finish, closes Revit and answers the scheduler.
extern alias supervisor;
extern alias revit;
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

        /// <summary>The supervisor stops watching and leaves the hub, as its process end would. Its domain stays: under
        /// Mono, unloading a domain whose error reporting (Sentry, started once the log is open) ran takes the process
        /// down when the next supervisor starts its own.</summary>
        public void Leave()
        {
            var master = supervisor::DorviLin.AppWelraRioMaster.Instance;
            if (master != null)
            {
                var done = new ManualResetEventSlim();
                master.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        var timer = typeof(supervisor::DorviLin.AppWelraRioMaster).GetField("timerTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        ((DispatcherTimer)timer.GetValue(master)).Stop();
                    }
                    finally { done.Set(); }
                }));
                done.Wait(10000);
            }
            ServiceClient.Singleton.End();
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

        /// <param name="to">the app the export goes to: the supervisor, or the CAD as the export step sends it its ExportArgs (020 Step35_DoExportStep)</param>
        public byte[] Export(byte[] handlerArgs, int timeoutMs, AppType to = AppType.WelraRio)
        {
            AppMirrorClient handler = null;
            for (int i = 0; i < 500 && (handler = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == to)) == null; i++)
                Thread.Sleep(20);
            if (handler == null) return null;
            var t = Task.Run(async () => await handler.rpc.taskAsync("rpcExport", handlerArgs, new ralveto.ProgressAsyncBase()));
            return t.Wait(timeoutMs) && t.Result.status == RPC.Result.Ok ? t.Result.data : null;
        }
    }

    /// <summary>Revit with the plug-in in its own application domain (its own ServiceClient), joined to the hub; the
    /// add-in runs on Revit's UI thread, whose dispatcher runs (and Revit goes idle) between the user's clicks.</summary>
    public class RevitSession : MarshalByRefObject
    {
        Autodesk.Revit.UI.UIApplication ui;
        Autodesk.Revit.UI.UIControlledApplication controlled;
        revit::Evvirel.MarkersApp app;
        Dispatcher uiThread;
        DispatcherTimer idle;

        public bool Start(string model)
        {
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var revit = new Autodesk.Revit.ApplicationServices.Application();
                controlled = new Autodesk.Revit.UI.UIControlledApplication(revit);
                ui = new Autodesk.Revit.UI.UIApplication(revit, controlled);
                Autodesk.Revit.ApplicationServices.Application.AddModelFile(model, RevitHost.SampleModel.Build);
                app = new revit::Evvirel.MarkersApp();
                uiThread = Dispatcher.CurrentDispatcher;
                bool ok = app.OnStartup(controlled) == Autodesk.Revit.UI.Result.Succeeded;
                if (ok)
                {
                    ui.LoadedApplications.Add(app);
                    ui.OpenAndActivateDocument(model);
                    ui.RaiseIdling();
                }
                started.Set();
                if (!ok) return;
                idle = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, (s, e) => ui.RaiseIdling(), uiThread);
                idle.Start();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!started.Wait(15000) || app == null) return false;
            for (int i = 0; i < 750 && !ServiceClient.Singleton.IsConnected; i++) Thread.Sleep(20);
            return ServiceClient.Singleton.IsConnected;
        }

        /// <summary>Runs on Revit's UI thread and waits for it (queued: Mono's Dispatcher.Invoke never returns, and of its BeginInvoke only the (priority, delegate) form is there).</summary>
        T OnUiThread<T>(Func<T> f)
        {
            T result = default;
            var done = new ManualResetEventSlim();
            uiThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => { try { result = f(); } finally { done.Set(); } }));
            if (!done.Wait(30000)) throw new TimeoutException("Revit's UI thread did not run the call");
            return result;
        }

        /// <summary>Revit closes: the add-in shuts down (and leaves the hub).</summary>
        public bool Stop()
        {
            // the UI thread (a background one) stays, idle: Mono's dispatcher has no shutdown
            return OnUiThread(() => { idle.Stop(); return app.OnShutdown(controlled) == Autodesk.Revit.UI.Result.Succeeded; });
        }

        /// <summary>The user clicks a ribbon button (the command's class name in the plug-in).</summary>
        public string Click(string command) => OnUiThread(() =>
        {
            string message = "";
            var type = typeof(revit::Evvirel.NightCommand).Assembly.GetType(command, true);
            var result = ((Autodesk.Revit.UI.IExternalCommand)Activator.CreateInstance(type))
                .Execute(new Autodesk.Revit.UI.ExternalCommandData(ui), ref message, new Autodesk.Revit.DB.ElementSet());
            return result + " " + message;
        });
    }

    [Collection("Hub")]
    public class NightExportTests : HubTestBase
    {
        /// <summary>Revit with the plug-in joined to the hub, 042's share GUI installed as the one the hub starts
        /// (Hub/ShareGui.cs); clicks the command and tells whether the hub started the share GUI for it and the program
        /// joined the hub (the hub's record of the launch).</summary>
        static bool ClickAndSeeTheShareGuiStarted(string command)
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_session_" + Guid.NewGuid().ToString("N") + ".rvt");
            var revitDomain = AppDomain.CreateDomain("Revit" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            var revit = Start<RevitSession>(revitDomain);
            using (ShareGui.Installed())
                try
                {
                    Assert.True(revit.Start(model), "the plug-in did not connect to the hub");
                    Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config.type == AppType.Revit)));
                    var before = ShareGui.Joined();

                    Assert.Equal("Succeeded ", revit.Click(command));
                    return WaitFor(() => ShareGui.Joined().Except(before).FirstOrDefault(), 60000) != null;
                }
                finally
                {
                    revit.Stop(); // the domain stays: unloading it with the plug-in's threads about can take Mono down
                }
        }

        // The share GUI's own flows go on at its windows (a scheduled export asks for the signed-in user and the
        // schedule, a link for the project), which under Mono stop at WPF the stand-ins lack (README, share GUI).
        [Fact]
        public void NightCommand_asks_the_hub_for_the_scheduled_export_which_starts_the_share_gui()
        {
            Assert.True(ClickAndSeeTheShareGuiStarted("Evvirel.NightCommand"), "the hub did not start the share GUI");
        }

        [Fact]
        public void NewIssueCommand_asks_the_hub_for_the_switchback_link_which_starts_the_share_gui()
        {
            Assert.True(ClickAndSeeTheShareGuiStarted("Evvirel.NewIssueCommand"), "the hub did not start the share GUI");
        }

        [Fact]
        public void Supervisor_answers_an_export_for_a_CAD_it_cannot_find_with_an_error_and_starts_nothing()
        {
            var supervisorDomain = AppDomain.CreateDomain("Supervisor" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            var supervisor = Start<Supervisor>(supervisorDomain);
            var schedulerDomain = AppDomain.CreateDomain("Scheduler" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var started = supervisor.Start();
                Assert.True(started == "connected", started);
                var scheduler = Start<Scheduler>(schedulerDomain);
                Assert.True(scheduler.Start(), "the scheduler did not connect to the hub");
                var args = new vim.ExportHandlerArgs
                {
                    // a CAD id no installer recorded
                    cad_id = "Revit2024_missing_" + Guid.NewGuid().ToString("N").Substring(0, 8), cad_host_app_id = (int)vim.HostApp.Id.REVIT,
                    cad_file_path = "/nowhere/model.rvt", ModelName = "model",
                    exportArgs = new vim.ExportArgs { is_night = true, export_params = new vim.ExportParams { model3d = true } },
                };
                var answer = scheduler.Export(vim.ExportHandlerArgs.SerializeToBytes(args), 60000);
                Assert.NotNull(answer);
                var result = vim.ExportArgs.Deserialize(new MemoryStream(answer));
                Assert.NotEqual(0, result.res);
                Assert.Contains(args.cad_id, result.error_message);
                Assert.DoesNotContain(ServiceServer.Singleton.apps.ToArray(), a => a.config.type == AppType.Revit);
            }
            finally
            {
                AppDomain.Unload(schedulerDomain);
                LeaveTheHub(supervisor);
            }
        }

        /// <summary>The supervisor leaves the hub (its domain stays, see <see cref="Supervisor.Leave"/>).</summary>
        internal static void LeaveTheHub(Supervisor supervisor)
        {
            supervisor.Leave();
            WaitFor(() => ServiceServer.Singleton.apps.ToArray().Any(a => a.config.type == AppType.WelraRio) ? null : "gone", 15000);
        }

        internal static T Start<T>(AppDomain domain) where T : MarshalByRefObject =>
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
            var supervisor = Start<Supervisor>(supervisorDomain);
            var schedulerDomain = AppDomain.CreateDomain("Scheduler" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var started = supervisor.Start();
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
                // a Revit left by a failed run is closed by the hub, as the supervisor would
                foreach (var cad in ServiceServer.Singleton.apps.ToArray().Where(a => a.config.type == AppType.Revit))
                    ServiceServer.Singleton.appShare.CloseAppProcess(cad, 1);
                AppDomain.Unload(schedulerDomain);
                LeaveTheHub(supervisor);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evvirel SA\Beldelin\CADs\" + cadId, false);
                File.Delete(model);
            }
        }
    }
}
