// The hub (029) started the way its App starts it, with apps joining it through the core's ServiceClient.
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
    /// The hub started as its App (ServiceApp.cs, App.OnStartup) starts it, minus the WPF parts (working-folder
    /// lock dialog, DispatcherTimer): ServiceServer.Begin, the cloud folders, the online session (OnlineStart),
    /// then WorkersQueue.update ticking under the server's lock as the timer does. The cloud is the loopback
    /// server stand-in, found through custom-regions.json; the connection ping (to the fixed regions host)
    /// goes there through the host's request hook, ralveto.WebRequestSimpleFactory.External.
    /// Apps join it through the program's own ServiceClient over the named pipes; ServiceClient is one per
    /// process, so each app runs in its own AppDomain.
    /// </summary>
    public sealed class HubFixture : IDisposable
    {
        public const string User = "hub.user@example.com", Password = "secret";
        public readonly CloudServer.CloudServer Server = new CloudServer.CloudServer().Start();
        private volatile bool run = true;
        private readonly Thread ticker;

        public HubFixture()
        {
            // The stand-in is a plain-http test deployment: in the release mode every api call is https
            // (WebStorage.Client.Settings.UseSSL), a test deployment takes the protocol from its region.
            ralveto.Utils.GlobalConfig.SettingsMode = ralveto.Utils.GlobalConfig.Mode.Stage;
            Server.AddUser(User, Password, "Hub User");
            Server.WriteRegionsFile(ralveto.Utils.GlobalConfig.GetWorkingFolder());
            ralveto.WebRequestSimpleFactory.External = () => new LoopbackRequest(Server.BaseUrl);

            Assert.True(ServiceServer.Singleton.Begin(), "hub did not start");
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);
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
            lock (ServiceServer.Singleton)
                ServiceServer.Singleton.appShare.OnlineStart();
        }

        public void Dispose()
        {
            run = false;
            ServiceServer.Singleton.router?.Stop();
            // as the hub's exit (App.OnExit): its periodic connection checks stop, so a later test's tick of the
            // process's main-thread queue sends no ping past the loopback server to the fixed host
            amazon.lib.RevisionControl.Terminate();
            ralveto.WebRequestSimpleFactory.External = null;
            Server.Dispose();
            ralveto.Utils.GlobalConfig.SettingsMode = ralveto.Utils.GlobalConfig.Mode.Prod;
        }
    }

    /// <summary>The host's simple request (as a platform plugs it into WebRequestSimpleFactory.External), sent to
    /// the loopback server whatever host the URL names.</summary>
    public sealed class LoopbackRequest : ralveto.IWebRequestSimpleWrap
    {
        private readonly string baseUrl;
        public LoopbackRequest(string baseUrl) { this.baseUrl = baseUrl; }
        public string Url { get; set; }
        public bool KeepAlive { get; set; }
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public string ContentType { get; set; }
        public byte[] ContentData { get; set; }
        public byte[] ResponceData { get; private set; }
        public string ExceptionMessage { get; private set; }
        public string CertificateFilePath => null;

        public ralveto.IWebRequestSimpleWrap RequestSync()
        {
            try
            {
                using (var client = new System.Net.WebClient())
                {
                    var url = baseUrl + new Uri(Url).PathAndQuery.TrimStart('/');
                    ResponceData = ContentData is { Length: > 0 } ? client.UploadData(url, ContentData) : client.DownloadData(url);
                }
            }
            catch (Exception e) { ExceptionMessage = e.Message; }
            return this;
        }

        public void RequestAsync(Action<ralveto.IWebRequestSimpleWrap> answer) => Task.Run(() => answer?.Invoke(RequestSync()));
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

    /// <summary>An app whose sign-in goes through the hub: on each connect it hands the cloud session to the hub's
    /// share app, as the viewer's master (AppViewerMaster.OnConnected) does.</summary>
    public class SessionMaster : TestMaster
    {
        public SessionMaster(AppConfig config) : base(config) { }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            webShareFullOnlineOnConnected();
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

        public bool Start(string name, AppType type, AppType watched, bool online = false)
        {
            TestMaster master;
            if (online)
            {
                // The app's start (AppEntryPointBase.RunAsync) with the online state mirrored from the hub,
                // and its main loop ticking.
                amazon.lib.Web.CheckConnectStart(true);
                new Thread(() => { while (true) { vim.WorkersQueue.update(); Thread.Sleep(20); } }) { IsBackground = true }.Start();
                master = new SessionMaster(new AppConfig(name) { type = type });
            }
            else
                master = new TestMaster(new AppConfig(name) { type = type });
            ServiceClient.Singleton.Init(master, m => m.config?.type is AppType.Editor or AppType.SchedulerService ? new TestMirror(m.router_id, m.config) : ServiceClient.NewAppMirror(m));
            master.ActionOnDisconnected += a => { if (a.config.type == watched) gone.TrySetResult(!a.IsConnected); };
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            if (!done.Wait(15000) || !ok)
                return false;
            return !online || Task.Run(() => WaitShare() && ServiceClient.Singleton.appMaster is AppMasterClient m && m.webShareOnlineRequestStateAsync().Result).Wait(30000);
        }

        private static bool WaitShare()
        {
            for (int i = 0; i < 500 && ((AppMasterClient)ServiceClient.Singleton.appMaster).appShare == null; i++)
                Thread.Sleep(20);
            return ((AppMasterClient)ServiceClient.Singleton.appMaster).appShare != null;
        }

        // The cloud session as the app sees it (its sign-in calls go to the hub).
        public bool? Online => amazon.lib.Web.IsConnected;
        public string UserEmail => vim.UserInfo.IsLogin ? vim.UserInfo.CurrentUserEMail : null;
        public string Ticket => vim.UserInfo.CurrentTicket?.Value;

        public string LogIn(string user, string password, string regionsJson)
        {
            var region = vim.ServerNodes.FromJson(regionsJson).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var t = amazon.lib.RevisionControl.LoginCommonAsync(new vim.AppOp.Context("LogIn"), user, password.ToCharArray(), region, true);
            return !t.Wait(30000) ? "timeout" : t.Result.ok.IsOk ? "Ok" : t.Result.ok.res.ToString();
        }

        public void CheckTicket() => amazon.lib.Web.sharedOnlineForceCheckTicketDelegate?.Invoke();

        public string LogOut()
        {
            var t = amazon.lib.RevisionControl.LogoutAsync(new vim.AppOp.Context("LogOut"));
            return !t.Wait(30000) ? "timeout" : t.Result.IsOk ? "Ok" : t.Result.res.ToString();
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

        // Leaves the hub and joins it again, then looks the app's own master up by its type.
        public bool RejoinAndFindMaster()
        {
            ServiceClient.Singleton.End();
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok && ServiceClient.Singleton.FindApp<TestMaster>() == ServiceClient.Singleton.appMaster;
        }

        // Project locks through the hub's share app.
        public void BeginLock(string key) => locker = ServiceClient.Singleton.appMaster.appShare.rpc.NewLocker("rpcLockHostProject", key);

        public string NextLockEvent()
        {
            var cmd = Task.Run(async () => await locker.ReadAsync(new CancellationTokenSource(15000).Token)).Result;
            return cmd.typeEnum == RPC.Locker.Cmd.TypeEnum.Lock ? "Lock" : cmd.typeEnum + " " + cmd.peerId;
        }

        public void ReleaseLock() => locker.Dispose();

        // Launching through the hub's shared service.
        public int Launch(string exe, string[] args, string envKey = null, string envValue = null)
        {
            var share = ServiceClient.Singleton.appMaster.appShare;
            var launchArgs = new LaunchArgs
            {
                FullName = exe, Args = new System.Collections.Generic.List<string>(args),
                EnvVariables = new System.Collections.Generic.List<EnvVariablePair>(),
                UseConsole = true, KeepProcessPointer = true, TimeoutInMinutes = 1,
            };
            if (envKey != null)
                launchArgs.EnvVariables.Add(new EnvVariablePair { Key = envKey, Value = envValue });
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

        protected RemoteApp StartApp(string name, AppType type, AppType watched = AppType.Unknown, bool online = false)
        {
            var domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            domains.Add(domain);
            var app = (RemoteApp)domain.CreateInstanceAndUnwrap(typeof(RemoteApp).Assembly.FullName, typeof(RemoteApp).FullName);
            Assert.True(app.Start(name, type, watched, online), name + " did not connect to the hub");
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
        public void AnAppThatRejoinsTheHubStillFindsItsOwnMaster()
        {
            var editor = StartApp("Editor", AppType.Editor);
            try
            {
                // again and again: the connection left behind must not end the one made after it
                for (int i = 0; i < 10; i++)
                    Assert.True(editor.RejoinAndFindMaster(), "rejoin " + i);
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

        [Fact]
        public void AnAppThatLeavesWhileJoiningDoesNotStopTheNextOneJoining()
        {
            // A client that sends its first byte and goes before the hub's answer (a process killed while it joins).
            using (var gone = new System.IO.Pipes.NamedPipeClientStream(".", Router.PIPE_NAME, System.IO.Pipes.PipeDirection.InOut))
            {
                gone.Connect(5000);
                gone.WriteByte(0);
            }
            Thread.Sleep(500);
            StartApp("Editor", AppType.Editor);
            try
            {
                Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a is AppEditorMirrorServer)));
            }
            finally
            {
                StopApps();
            }
        }
    }

    [Collection("Hub")]
    public class HubSessionTests : HubTestBase
    {
        private readonly HubFixture hub;
        public HubSessionTests(HubFixture hub) { this.hub = hub; }

        [Fact]
        public void LogInThroughTheHubTicketCheckAndLogOutReachEveryApp()
        {
            var viewer = StartApp("Viewer", AppType.Editor, online: true);
            var scheduler = StartApp("Scheduler", AppType.SchedulerService, online: true);
            try
            {
                // The hub reached the cloud and told the apps it is online.
                Assert.True(viewer.Online);
                Assert.True(scheduler.Online);

                Assert.NotEqual("Ok", viewer.LogIn(HubFixture.User, "wrong", hub.Server.RegionsJson()));
                Assert.Null(vim.UserInfo.CurrentUser);
                Assert.Null(scheduler.UserEmail);

                int checks = hub.Server.Requests.Count(r => r.Route.EndsWith("auth/check"));
                Assert.Equal("Ok", viewer.LogIn(HubFixture.User, HubFixture.Password, hub.Server.RegionsJson()));
                Assert.Equal(HubFixture.User, vim.UserInfo.CurrentUserEMail);
                // Every app is told the session: the one that signed in and the others.
                Assert.Equal(HubFixture.User, WaitFor(() => viewer.UserEmail));
                Assert.Equal(HubFixture.User, WaitFor(() => scheduler.UserEmail));
                Assert.Equal(vim.UserInfo.CurrentTicket.Value, scheduler.Ticket);

                // The app asks the hub to check the ticket with the cloud (the hub lets one check run per 10 s; a check
                // that got no definite answer is asked again, for up to 90 s on a busy machine). The flag is the process's:
                // a sign-in of an earlier test may have set it, so the wait is also for this session's check at the cloud.
                for (int i = 0; i < 180 && !(amazon.lib.RevisionControl.TicketCheckedAfterStartup && hub.Server.Requests.Count(r => r.Route.EndsWith("auth/check")) > checks); i++)
                {
                    viewer.CheckTicket();
                    Thread.Sleep(500);
                }
                Assert.True(amazon.lib.RevisionControl.TicketCheckedAfterStartup, "the hub did not check the ticket");
                Assert.True(hub.Server.Requests.Count(r => r.Route.EndsWith("auth/check")) > checks, "the cloud was not asked to check the ticket");

                Assert.Equal("Ok", viewer.LogOut());
                Assert.Equal("out", WaitFor(() => vim.UserInfo.CurrentUser == null ? "out" : null));
                Assert.Equal("out", WaitFor(() => scheduler.UserEmail == null ? "out" : null));
                Assert.Contains(hub.Server.Requests, r => r.Route.EndsWith("auth/withdraw"));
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
                Assert.Equal("True " + argsFile + "|model one.rvt", WaitFor(() => System.IO.File.Exists(argsFile) && System.IO.File.ReadAllText(argsFile) is { Length: > 0 } text ? text : null)); // the file shows before its text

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

        [Fact]
        public void HubStartsTheAppWithAnEnvironmentVariableTheHubAlreadyHas()
        {
            var exe = BuildTinyApp();
            var argsFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hub-launch-" + Guid.NewGuid().ToString("N") + ".txt");
            var editor = StartApp("Editor", AppType.Editor);
            try
            {
                // PATH is in the hub's own environment, which the started app's environment starts from.
                int peer = editor.Launch("mono", new[] { exe, argsFile }, "PATH", Environment.GetEnvironmentVariable("PATH"));
                Assert.True(peer > 0, "launch answered " + peer);
                Assert.True(editor.Close(peer), "the hub did not close the app");
            }
            finally
            {
                StopApps();
                System.IO.File.Delete(argsFile);
            }
        }
    }
}
