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
using Xunit;

namespace Program.Tests.Scheduler
{
    /// <summary>The scheduler GUI's side of the cache RPC, in an AppDomain of its own (its own ServiceClient).</summary>
    public class RemoteSchedulerGui : MarshalByRefObject
    {
        public bool Start()
        {
            ServiceClient.Singleton.Init(new AppMasterClient(new AppConfig("SchedulerGui") { type = AppType.SchedulerGui }), ServiceClient.NewAppMirror);
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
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
            Assert.True(gui.Start(), "the GUI did not connect to the hub");
            return gui;
        }

        void SignIn()
        {
            viewer = StartApp("Viewer", AppType.Editor, online: true);
            if (!vim.UserInfo.IsLogin)
                Assert.Equal("Ok", viewer.LogIn(HubFixture.User, HubFixture.Password, hub.Server.RegionsJson()));
        }

        [Fact]
        public void ServiceJoinsTheHubOpensItsTaskDatabaseAndAnswersTheGui()
        {
            SignIn();
            service = Process.Start(new ProcessStartInfo("mono", "\"" + Exe("019_SchedulerService", "Evvirel.Scheduler.Service.exe") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();

            // The service registers at the hub as the scheduler service.
            Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config.type == AppType.SchedulerService), 60000));

            // The GUI asks it over the hub whether its task cache is ready: the service got the session from the hub,
            // opened (and migrated) its task database.
            StartGui();
            Assert.Equal("True", WaitFor(() => gui.IsReady() is "True" ? "True" : null, 60000));
            Assert.True(File.Exists(global::Scheduler.Library.Constants.DatabasePath));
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
    }
}
