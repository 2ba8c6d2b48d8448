// Issue 6 jobs 1, 3 and 4. Out of the test build (tests csproj) until 029 compiles whole: it waits for
// amazon.lib Web/RevisionControl (Web.ShareOnlineGetMsg, CheckConnect*, OnSharedOnlineState, RevisionControl.OnCurrentUser*,
// TicketCheckedAfterStartup, LoginCommonAsync, Login2fa, cloudProjectsPath; Added/RevisionControl.Lifetime.cs) and Utils.CreateTicket.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviLin;
using Xunit;

namespace Program.Tests.Hub
{
    /// <summary>
    /// The hub started as its App does (ServiceServer.Begin, then WorkersQueue.update ticking under
    /// the server's lock), with apps that join it through the program's own ServiceClient over the
    /// named pipes. ServiceClient is one per process, so the second app runs in its own AppDomain.
    /// </summary>
    public sealed class HubFixture : IDisposable
    {
        private volatile bool run = true;
        private readonly Thread ticker;

        public HubFixture()
        {
            Assert.True(ServiceServer.Singleton.Begin(), "hub did not start");
            ticker = new Thread(() =>
            {
                while (run)
                {
                    lock (ServiceServer.Singleton)
                        vim.WorkersQueue.update();
                    Thread.Sleep(20);
                }
            }) { IsBackground = true };
            ticker.Start();
        }

        public void Dispose()
        {
            run = false;
            ServiceServer.Singleton.router?.Stop();
        }
    }

    [CollectionDefinition("Hub")]
    public class HubCollection : ICollectionFixture<HubFixture> { }

    /// <summary>An app's master: serves one RPC method.</summary>
    public class TestMaster : AppMasterClient
    {
        public TestMaster(AppConfig config) : base(config) { }

        public void rpcEcho(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data) + " from " + config.appname + " to " + from.config.appname));
        }
    }

    /// <summary>How an app sees another app; it keeps the broadcasts that app sent.</summary>
    public class TestMirror : AppMirrorClient
    {
        public static readonly ConcurrentQueue<string> Heard = new ConcurrentQueue<string>();
        public TestMirror(int peer_id, AppConfig config) : base(peer_id, config) { }
        public void rpcActionHello(AppCommon from, byte[] data) => Heard.Enqueue(from.config.appname + ": " + Encoding.UTF8.GetString(data));
    }

    /// <summary>An app in its own AppDomain (its own ServiceClient.Singleton).</summary>
    public class RemoteApp : MarshalByRefObject
    {
        private readonly TaskCompletionSource<bool> gone = new TaskCompletionSource<bool>();
        private RPC.Locker locker;

        public bool Start(string name, AppType type, AppType watched)
        {
            var master = new TestMaster(new AppConfig(name) { type = type });
            ServiceClient.Singleton.Init(master, m => m.config?.type is AppType.Editor or AppType.SchedulerService ? new TestMirror(m.router_id, m.config) : ServiceClient.NewAppMirror(m));
            master.ActionOnDisconnected += a => { if (a.config.type == watched) gone.TrySetResult(!a.IsConnected); };
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
        }

        public int PeerId => ServiceClient.Singleton.appMaster.PeerID;

        private AppMirrorClient Find(AppType type)
        {
            for (int i = 0; i < 500; i++)
            {
                var app = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == type);
                if (app != null) return app;
                Thread.Sleep(20);
            }
            return null;
        }

        public string Request(AppType to, string method, string text)
        {
            var app = Find(to);
            if (app == null) return "no " + to;
            var res = Task.Run(async () => await app.rpc.requestAsync(method, text == null ? null : Encoding.UTF8.GetBytes(text)));
            if (!res.Wait(15000)) return "timeout";
            // RPC.Result has aliases (Ok/OK/ok), so Ok is named here rather than through ToString
            return (res.Result.status == RPC.Result.Ok ? "Ok" : res.Result.status.ToString()) + (res.Result.data == null ? "" : ": " + Encoding.UTF8.GetString(res.Result.data));
        }

        public void Broadcast(string method, string text) => ServiceClient.Singleton.appMaster.rpc.actionBroadcast(method, Encoding.UTF8.GetBytes(text));
        public string Heard() => TestMirror.Heard.TryDequeue(out var s) ? s : null;
        public bool WaitGone() => gone.Task.Wait(15000) && gone.Task.Result;
        public void Stop() => ServiceClient.Singleton.End();

        // Project locks through the hub's share app.
        public void BeginLock(string key) => locker = ServiceClient.Singleton.appMaster.appShare.rpc.NewLocker("rpcLockHostProject", key);

        public string NextLockEvent()
        {
            var cmd = Task.Run(async () => await locker.ReadAsync(new CancellationTokenSource(15000).Token)).Result;
            return cmd.typeEnum == RPC.Locker.Cmd.TypeEnum.Lock ? "Lock" : cmd.typeEnum + " " + cmd.peerId;
        }

        public void ReleaseLock() => locker.Dispose();

        // Launching through the hub's shared service.
        public int Launch(string exe, string[] args)
        {
            var share = ServiceClient.Singleton.appMaster.appShare;
            var launchArgs = new LaunchArgs
            {
                FullName = exe, Args = new System.Collections.Generic.List<string>(args),
                EnvVariables = new System.Collections.Generic.List<EnvVariablePair>(),
                UseConsole = true, KeepProcessPointer = true, TimeoutInMinutes = 1,
            };
            var t = RPC.GetClient<ISharedService>().LaunchCad(share, share, new vim.AppOp.Context("Launch"), null, launchArgs);
            if (!t.Wait(60000)) return -2;
            return t.Result.Item1 == RPC.Result.Ok ? t.Result.Item2.val : -3;
        }

        public bool Close(int peerId)
        {
            var share = ServiceClient.Singleton.appMaster.appShare;
            var t = RPC.GetClient<ISharedService>().RequestCloseApp(share, share, new vim.AppOp.Context("Close"), new CloseAppArgs { PeerId = peerId, TimeoutInSeconds = 5 });
            return t.Wait(30000) && t.Result.Item1 == RPC.Result.Ok && t.Result.Item2.asBool.val;
        }
    }

    public abstract class HubTestBase
    {
        private readonly System.Collections.Generic.List<AppDomain> domains = new System.Collections.Generic.List<AppDomain>();

        protected RemoteApp StartApp(string name, AppType type, AppType watched = AppType.Unknown)
        {
            var domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            domains.Add(domain);
            var app = (RemoteApp)domain.CreateInstanceAndUnwrap(typeof(RemoteApp).Assembly.FullName, typeof(RemoteApp).FullName);
            Assert.True(app.Start(name, type, watched), name + " did not connect to the hub");
            return app;
        }

        protected void StopApps()
        {
            foreach (var d in domains)
                AppDomain.Unload(d);
            domains.Clear();
        }

        protected static T WaitFor<T>(Func<T> get, int ms = 15000) where T : class
        {
            for (int i = 0; i < ms / 20; i++)
            {
                var v = get();
                if (v != null) return v;
                Thread.Sleep(20);
            }
            return null;
        }
    }

    [Collection("Hub")]
    public class HubRouterTests : HubTestBase
    {
        [Fact]
        public void TwoAppsRequestBroadcastAndDisconnectThroughTheHub()
        {
            var editor = StartApp("Editor", AppType.Editor, watched: AppType.SchedulerService);
            var scheduler = StartApp("Scheduler", AppType.SchedulerService);
            try
            {
                // Each app registered its type at the hub.
                Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config.type == AppType.SchedulerService)));
                Assert.NotNull(ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a is AppEditorMirrorServer));

                Assert.Equal("Ok: ping from Scheduler to Editor", editor.Request(AppType.SchedulerService, "rpcEcho", "ping"));
                Assert.Equal("NotFound", editor.Request(AppType.SchedulerService, "rpcNoSuchMethod", null));

                editor.Broadcast("rpcActionHello", "hello all");
                Assert.Equal("Editor: hello all", WaitFor(() => scheduler.Heard()));

                scheduler.Stop();
                Assert.True(editor.WaitGone(), "the editor was not told that the scheduler left");
            }
            finally
            {
                StopApps();
            }
        }

        [Fact]
        public void SecondAppWaitsForTheProjectLockUntilTheFirstReleasesIt()
        {
            var first = StartApp("Editor", AppType.Editor);
            var second = StartApp("Scheduler", AppType.SchedulerService);
            try
            {
                first.BeginLock(@"C:\Projects\Tower");
                Assert.Equal("Lock", first.NextLockEvent());

                // The key is compared without case: the same project, so the second app waits.
                second.BeginLock(@"c:\projects\tower");
                Assert.Equal("Busy " + first.PeerId, second.NextLockEvent());
                Assert.Equal("RequestFree " + second.PeerId, first.NextLockEvent());

                first.ReleaseLock();
                Assert.Equal("Lock", second.NextLockEvent());
                second.ReleaseLock();
            }
            finally
            {
                StopApps();
            }
        }
    }

    [Collection("Hub")]
    public class HubLaunchTests : HubTestBase
    {
        // The tiny app the hub starts: it joins the hub as a CAD-type app, writes its arguments to the
        // file named first, and runs until it is closed.
        const string TinyApp = @"
using System;
using System.IO;
using System.Threading;
using DorviLin;
static class TinyApp
{
    static int Main(string[] args)
    {
        var master = new AppMasterClient(new AppConfig(""Tiny"") { type = AppType.Test });
        ServiceClient.Singleton.Init(master);
        var done = new ManualResetEvent(false);
        bool ok = false;
        ServiceClient.Singleton.Begin(10, false, r => { ok = r; done.Set(); });
        done.WaitOne(15000);
        File.WriteAllText(args[0], ok + "" "" + string.Join(""|"", args));
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}";

        private static string BuildTinyApp()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var exe = System.IO.Path.Combine(dir, "HubTinyApp.exe");
            var options = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
            options.ReferencedAssemblies.Add("System.dll");
            options.ReferencedAssemblies.Add("System.Core.dll");
            options.ReferencedAssemblies.Add(System.IO.Path.Combine(dir, "vim.dll"));
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, TinyApp);
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
            return exe;
        }

        [Fact]
        public void HubStartsTheAppWithItsArgumentsSeesItConnectAndClosesIt()
        {
            var exe = BuildTinyApp();
            var argsFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hub-launch-" + Guid.NewGuid().ToString("N") + ".txt");
            var editor = StartApp("Editor", AppType.Editor);
            try
            {
                // Under Mono the exe is started through the mono launcher.
                int peer = editor.Launch("mono", new[] { exe, argsFile, "model one.rvt" });
                Assert.True(peer > 0, "launch answered " + peer);
                var launched = ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.PeerID == peer);
                Assert.Equal(AppType.Test, launched?.config.type);
                Assert.Equal("True " + argsFile + "|model one.rvt", WaitFor(() => System.IO.File.Exists(argsFile) ? System.IO.File.ReadAllText(argsFile) : null));

                Assert.True(editor.Close(peer), "the hub did not close the app");
                Assert.Equal("gone", WaitFor(() => ServiceServer.Singleton.apps.ToArray().Any(a => a.PeerID == peer) ? null : "gone"));
                Assert.False(editor.Close(peer), "an app no longer running can't be closed again");
            }
            finally
            {
                StopApps();
                System.IO.File.Delete(argsFile);
            }
        }
    }
}
