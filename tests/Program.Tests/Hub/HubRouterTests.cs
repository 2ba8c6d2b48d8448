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
        public bool Start(string name, AppType type)
        {
            var master = new TestMaster(new AppConfig(name) { type = type });
            ServiceClient.Singleton.Init(master, m => m.config?.type is AppType.Editor or AppType.SchedulerService ? new TestMirror(m.router_id, m.config) : ServiceClient.NewAppMirror(m));
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
        }

        public string Heard() => TestMirror.Heard.TryDequeue(out var s) ? s : null;
        public void Stop() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class HubRouterTests
    {
        private static async Task<T> WithTimeout<T>(Task<T> task, int ms = 15000)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(ms)) == task, "no answer in time");
            return await task;
        }

        private static (AppDomain, RemoteApp) StartRemote(string name, AppType type)
        {
            var domain = AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
            var app = (RemoteApp)domain.CreateInstanceAndUnwrap(typeof(RemoteApp).Assembly.FullName, typeof(RemoteApp).FullName);
            Assert.True(app.Start(name, type), name + " did not connect to the hub");
            return (domain, app);
        }

        private static T WaitFor<T>(Func<T> get, int ms = 15000) where T : class
        {
            for (int i = 0; i < ms / 20; i++)
            {
                var v = get();
                if (v != null) return v;
                Thread.Sleep(20);
            }
            return null;
        }

        [Fact]
        public async Task TwoAppsRequestBroadcastAndDisconnectThroughTheHub()
        {
            var local = new RemoteApp();
            Assert.True(local.Start("Editor", AppType.Editor), "Editor did not connect to the hub");
            var (domain, scheduler) = StartRemote("Scheduler", AppType.SchedulerService);
            try
            {
                // Each app registered its type at the hub, and the hub told the other one.
                Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().FirstOrDefault(a => a.config.type == AppType.SchedulerService)));
                var other = WaitFor(() => ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == AppType.SchedulerService));
                Assert.NotNull(other);

                var res = await WithTimeout(Task.Run(async () => await other.rpc.requestAsync("rpcEcho", Encoding.UTF8.GetBytes("ping"))));
                Assert.Equal(RPC.Result.Ok, res.status);
                Assert.Equal("ping from Scheduler to Editor", Encoding.UTF8.GetString(res.data));

                var missing = await WithTimeout(Task.Run(async () => await other.rpc.requestAsync("rpcNoSuchMethod", null)));
                Assert.Equal(RPC.Result.NotFound, missing.status);

                ServiceClient.Singleton.appMaster.rpc.actionBroadcast("rpcActionHello", Encoding.UTF8.GetBytes("hello all"));
                Assert.Equal("Editor: hello all", WaitFor(() => scheduler.Heard()));

                var gone = new TaskCompletionSource<AppClient>();
                ServiceClient.Singleton.appMaster.ActionOnDisconnected += a => { if (a.config.type == AppType.SchedulerService) gone.TrySetResult(a); };
                scheduler.Stop();
                Assert.Same(other, await WithTimeout(gone.Task));
                Assert.False(other.IsConnected);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
