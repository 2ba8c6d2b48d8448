// The hang restart: the export supervisor (016's AppWelraRioMaster) decides a Revit hangs on its
// one-second tick, when the export's state file has shown no step for the limit (60 min for views and sheets, 120 min
// for the 3D model, constants) and the Revit's memory has not moved for half of it. With a step written since the
// export started it closes Revit and starts it again (the new one goes on from the state file); without any, it gives
// up with an error. The "Revit" here stops answering; the test sets the supervisor's last-step and last-memory-change
// times back past the limit (its own fields: the limits are constants and the tick takes no time) and the tick decides.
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
    /// <summary>The supervisor's clocks, on its dispatcher thread.</summary>
    public class SupervisorClock : MarshalByRefObject
    {
        /// <summary>The last step and the last memory change were <paramref name="minutes"/> ago (once the supervisor
        /// watches an export).</summary>
        public bool SetBack(int minutes)
        {
            var master = supervisor::DorviLin.AppWelraRioMaster.Instance;
            if (master == null) return false;
            bool watching = false;
            var done = new ManualResetEventSlim();
            master.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                    var type = typeof(supervisor::DorviLin.AppWelraRioMaster);
                    watching = type.GetField("lastState", flags).GetValue(master) != null;
                    if (!watching) return;
                    var then = DateTime.Now.AddMinutes(-minutes);
                    type.GetField("lastChangesDateTime", flags).SetValue(master, then);
                    type.GetField("lastMemoryChangesDateTime", flags).SetValue(master, then);
                }
                finally { done.Set(); }
            }));
            return done.Wait(10000) && watching;
        }
    }

    [Collection("Hub")]
    public class HangRestartTests : HubTestBase
    {
        // The "Revit" the hub starts: joins the hub as Revit with the export's model open (the path the supervisor hands
        // it in BELDELIN_EXPORT_FILE) and writes down each export it is sent. Asked for the 3D model and the views it
        // writes the 3D model's step into the export's state file and then hangs; asked for the 3D model only it hangs
        // at once; asked for the views only (what is left for a restarted Revit) it writes them and answers.
        const string FakeRevit = @"
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
public class FakeRevit : AppCadMasterClient, ICadExporter
{
    public FakeRevit() : base(new AppConfig(""Revit"") { type = AppType.Revit }) { }
    public Dispatcher dispatcher { get; set; }
    public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
    {
        var args = vim.ExportArgs.Deserialize(new MemoryStream(data));
        var p = args.export_params;
        File.AppendAllText(Environment.GetEnvironmentVariable(""RVT_FAKE_REVIT_FILE""), ""export "" + p.model3d + "" "" + p.views + ""\n"");
        var state = new vimexp.ExportStateFile(args.branch_folder);
        if (p.model3d)
        {
            if (p.views) state.SetModel3D();
            return; // hangs: never answers
        }
        state.SetViews();
        answer(vim.ExportArgs.SerializeToBytes(args));
    }
    static int Main()
    {
        var revit = new FakeRevit { dispatcher = Dispatcher.CurrentDispatcher };
        var model = vim.ExportNightEnvVariable.Deserialize(Environment.GetEnvironmentVariable(vim.ExportNightEnvVariable.Name)).path;
        ServiceClient.Singleton.Init(revit);
        ServiceClient.Singleton.Begin(10, false, connected =>
            revit.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                revit.PostAsBroadcast(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OnDocumentOpened, file_name = model, model_name = Path.GetFileName(model) }))));
        new Thread(() => { Thread.Sleep(180000); System.Diagnostics.Process.GetCurrentProcess().Kill(); }) { IsBackground = true }.Start(); // never left running by a failed test
        Dispatcher.Run();
        return 0;
    }
}";

        static T Start<T>(AppDomain domain) where T : MarshalByRefObject =>
            (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);

        /// <summary>A scheduled export of the 3D model (and the views) through the supervisor to the fake Revit; while it
        /// runs, the supervisor's clocks are set back <paramref name="minutes"/> each second-and-a-half until the first
        /// Revit is gone or the export answered. Returns the answer and the exports the Revits were sent.</summary>
        (vim.ExportArgs result, string[] exports) ExportToAHangingRevit(bool views, int minutes)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var exe = Path.Combine(dir, "TestHangingRevit.exe");
            lock (FakeRevit)
                if (!File.Exists(exe))
                {
                    var options = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
                    foreach (var reference in new[] { "System.dll", "WindowsBase.dll", Path.Combine(dir, "vim.dll"), Path.Combine(dir, "vimexp.dll") })
                        options.ReferencedAssemblies.Add(reference);
                    var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, FakeRevit);
                    Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            var notes = Path.Combine(Path.GetTempPath(), "hanging-revit-" + Guid.NewGuid().ToString("N") + ".txt");
            Environment.SetEnvironmentVariable("RVT_FAKE_REVIT_FILE", notes);
            var cadId = "Revit2024_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var cads = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evvirel SA\Beldelin\CADs"))
            {
                cads.SetValue("exportHandlerDelayBeforeExport", "0");
                using (var cad = cads.CreateSubKey(cadId))
                    cad.SetValue("Location", exe);
            }
            var model = Path.Combine(Path.GetTempPath(), "hang_" + Guid.NewGuid().ToString("N") + ".rvt");
            File.WriteAllText(model, "");
            var supervisorDomain = AppDomain.CreateDomain("Supervisor" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            var schedulerDomain = AppDomain.CreateDomain("Scheduler" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            var supervisor = Start<Supervisor>(supervisorDomain);
            var clock = Start<SupervisorClock>(supervisorDomain);
            try
            {
                var started = supervisor.Start();
                Assert.True(started == "connected", started);
                var scheduler = Start<Scheduler>(schedulerDomain);
                Assert.True(scheduler.Start(), "the scheduler did not connect to the hub");

                var folder = "H_" + Guid.NewGuid().ToString("N").Substring(0, 12);
                int revId, docId; string branch;
                using (var p = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(folder), null))
                {
                    var rev = p.initProjectV4("revit", null, default);
                    p.SelectRevisonById(rev.id, false);
                    Assert.True(p.CreateRevisionBranch(ralveto.db.ProjectBranchType.import, true, true));
                    var cad = p.Prj4_AddCad(new System.Collections.Generic.List<string> { model }, "hang");
                    cad.UpdateModelNameAndHostAppId("hang", (int)vim.HostApp.Id.Revit);
                    revId = p.currentProjectRev.id; docId = cad.id; branch = p.CurrentBranchFolderPath();
                }
                var args = new vim.ExportHandlerArgs
                {
                    cad_id = cadId, cad_host_app_id = (int)vim.HostApp.Id.REVIT, cad_file_path = model, ModelName = Path.GetFileName(model),
                    exportArgs = new vim.ExportArgs
                    {
                        project_folder_name = folder, project_revision_id = revId, document_cad_id = docId, is_night = true, branch_folder = branch,
                        export_params = new vim.ExportParams { model3d = true, views = views },
                    },
                };
                var exporting = Task.Run(() => scheduler.Export(vim.ExportHandlerArgs.SerializeToBytes(args), 120000));
                var firstRevit = WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config.type == AppType.Revit), 60000);
                Assert.NotNull(firstRevit);
                var until = DateTime.Now.AddSeconds(90);
                while (!exporting.IsCompleted && ServiceServer.Singleton.apps.ToArray().Contains(firstRevit) && DateTime.Now < until)
                {
                    clock.SetBack(minutes);
                    Thread.Sleep(1500);
                }
                Assert.True(exporting.Wait(120000), "the export did not answer");
                Assert.NotNull(exporting.Result);
                return (vim.ExportArgs.Deserialize(new MemoryStream(exporting.Result)), File.Exists(notes) ? File.ReadAllLines(notes) : new string[0]);
            }
            finally
            {
                foreach (var cad in ServiceServer.Singleton.apps.ToArray().Where(a => a.config.type == AppType.Revit))
                    ServiceServer.Singleton.appShare.CloseAppProcess(cad, 1);
                AppDomain.Unload(schedulerDomain);
                NightExportTests.LeaveTheHub(supervisor);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evvirel SA\Beldelin\CADs\" + cadId, false);
                File.Delete(model);
                File.Delete(notes);
            }
        }

        [Fact]
        public void Supervisor_restarts_a_Revit_that_hangs_after_a_step_and_the_new_one_finishes_the_export()
        {
            // no step for over an hour while the views are exported (the 3D model's step written before)
            var (result, exports) = ExportToAHangingRevit(views: true, minutes: 61);
            Assert.True(result.res == 0, result.res + " " + result.error_message);
            // the first Revit exported the 3D model and hung on the views; the second one did the views only
            Assert.Equal(new[] { "export True True", "export False True" }, exports);
        }

        [Fact]
        public void Supervisor_gives_up_on_a_Revit_that_hangs_without_any_step()
        {
            // no step at all for over the 3D model's 120 minutes
            var (result, exports) = ExportToAHangingRevit(views: false, minutes: 120 + 1);
            Assert.Equal((int)amazon.lib.Result.ERR_OTHER, result.res);
            Assert.Contains("not responding", result.error_message);
            Assert.Equal(new[] { "export True False" }, exports);
        }
    }
}
