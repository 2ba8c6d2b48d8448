/*
 * Keeps one process-wide registry of the apps reachable over the router connection, and hands
 * incoming router messages to them. Init installs the master client, the mirror factory and the
 * router handlers, so it must run before Begin. Begin asks the router to connect, or to start a
 * new service, and then sends a master Connect message. The master's Connect reply sets the
 * connected flag. After that, peer Connect and disconnect messages add or remove mirror clients in
 * both the app list and the peer-id map. Data messages are passed to the master or to a mapped
 * mirror, and only when the sender is a mapped mirror.
 */
using amazon.lib;
using amazon.lib.tcp;
using lib.util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ralveto.DataModels;
using vib.Utils;
using vim;
using static DorviLin.RouterClient;

namespace DorviLin
{
    public class ServiceClient
    {
        /// <summary>
        /// Raised from a finally block after every app has been told about the router disconnect,
        /// so it fires even when one of those handlers throws.
        /// </summary>
        public event Func<Task> DorviLinDisconnected;

        /// <summary>
        /// Init subscribes this instance's input and disconnect events; Begin and End start and
        /// stop it.
        /// </summary>
        public readonly RouterClient router = new RouterClient();

        /// <summary>
        /// Holds the master followed by the mirrors in the order they connected; lookups scan it in
        /// that order.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();
        /// <summary>
        /// Holds mirrors only, keyed by peer_id; the master is never added here, so it can neither
        /// be found by GetApp nor accepted as a message source.
        /// </summary>
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        private readonly object _locker = new object();

        public static ServiceClient Singleton { get; } = new ServiceClient();

        /// <summary>
        /// Set only by the master Connect reply and cleared by End or a router disconnect.
        /// </summary>
        private bool connected = false;
        /// <summary>
        /// True from Begin until the master reply arrives or the connect attempt fails; while set,
        /// the wait methods keep polling.
        /// </summary>
        private bool wait_connect = false;
        private bool error_connect = false;
        private string error_message;

        public AppMasterClient appMaster { get; private set; }

        /// <summary>
        /// Matches on file path, model name and CAD id, all compared case-insensitively; the out
        /// value can be a matching but disconnected mirror even when this returns false.
        /// </summary>
        public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad)
        {
            appCad = FindApp<AppCadMirrorClient>(cadMirror =>
                string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase)
            );
            return appCad?.IsConnected == true;
        }

        public int Count(Func<AppCommon, bool> predicate)
        {
            lock (_locker) return apps.Count(predicate);
        }

        public AppCommon FindRunningApp(AppType type)
        {
            // Returns the first app in list order with this type that reports itself connected, or
            // null.
            lock (_locker) return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
        }

        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;
        /// <summary>
        /// With no predicate, returns the first app of type T in list order; the master is first,
        /// so a T that the master satisfies wins.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                foreach (var app in apps) if (app is T t) if (predicate?.Invoke(t) ?? true) return t;
                return null;
            }
        }
        public AppCommon FindApp(Func<AppClient, bool> predicate)
        {
            lock (_locker) return apps.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Needs both the connected flag and a Share app known to the master; the flag alone only
        /// means the router accepted the master.
        /// </summary>
        public bool IsConnected { get { lock (_locker) return connected && appMaster?.appShare != null; } }
        public bool IsErrorConnect { get { return error_connect; } }
        public string ErrorMessage { get { return error_message; } }

        /// <summary>
        /// Polls every 10 ms until no connect is pending and either there is no connection or a
        /// Share app is known, or until the configured timeout runs out, then reports IsConnected.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // For example, a 30 second timeout gives 30 * 1000 / 10 = 3000 polls; zero or a
            // negative timeout gives a single check.
            int steps = timeout > 0 ? (timeout * 1000 /*msec*/) / 10 /*step_wait_msec*/ : 1;

            const int step_wait_msec = 10;
            for (int i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        // Exits when idle and disconnected, since nothing will change, or when
                        // connected with a Share app; it keeps waiting while connected but without
                        // a Share app.
                        if (!connected || appMaster?.appShare != null) break;
                    }
                }
                Thread.Sleep(step_wait_msec);
            }
            return IsConnected;
        }

        /// <summary>
        /// Same polling rule as WaitConnect, but it yields with Task.Delay and stops early when the
        /// context's token is cancelled.
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(vim.AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int step_wait_msec = 10;
            int steps = 1;

            if (timeoutSec > 0)
            {
                steps = (timeoutSec * 1000 /*msec*/) / step_wait_msec;
            }

            for (int i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected || appMaster?.appShare is not null)
                        {
                            break;
                        }
                    }
                }

                if (ctx.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Task.Delay throws when the token is cancelled during the wait; the catch
                    // turns that into a normal exit that returns the current state.
                    await Task.Delay(step_wait_msec, ctx.CancellationToken);

                }
                catch
                {
                    break;
                }
            }

            return IsConnected;
        }

        /// <summary>
        /// Reads appMap under _locker, like the other lookups.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id) { lock (_locker) { appMap.TryGetValue(peer_id, out AppMirrorClient app); return app; } }

        /// <summary>
        /// Kept out of inlining so that Assembly.GetCallingAssembly reports the assembly that
        /// called Init, whose RPC services are then registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            appMaster = _appMaster;
            // The factory decides which mirror type each peer Connect message creates;
            // NewAppMirror is used when none is given.
            _newAppMirror = newAppMirror ?? NewAppMirror;
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            // Puts the master first in the list, where router_OnDisconnect also puts it back.
            apps.Add(_appMaster);
            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }

        Func<MsgConnect, AppMirrorClient> _newAppMirror;

        /// <summary>
        /// Returns at once with a true callback if an earlier connection is already usable;
        /// otherwise it starts an asynchronous connect whose outcome reaches the callback.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            int timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            if (WaitConnect(timeout))
            {
                onConnectedCallback?.Invoke(true);
                return;
            }

            const string prefix = "ServiceClient: ";

            Log.Write($"{prefix}Start Connecting..., tryStartService = {tryStartService}");

            lock (_locker)
            {
                // Raising wait_connect before the router call makes concurrent WaitConnect calls
                // keep waiting instead of seeing an idle, disconnected client.
                wait_connect = true;
                error_connect = false;
            }

            router.StartConnectToDorviLinOrStartNew(timeout, tryStartService,
                result =>
                {
                    var success = result.Connected;

                    lock (this)
                    {
                        if (success)
                        {
                            Log.Write(prefix + "Connecting...");
                            // The environment field carries the BELDELIN_CLIENT variable, which is
                            // null when it is not set.
                            MsgConnect msg = new() { config = appMaster.config, connect = true, master = true, environment = System.Environment.GetEnvironmentVariable("BELDELIN_CLIENT") };
                            Router.Msg m = new() { buf = MsgConnect.SerializeToBytes(msg), type = (int)RouterType.Connect };

                            // Success is reported only once a Share app connects, not when the
                            // socket connects. The handler is subscribed before the request is
                            // written and unsubscribes itself so it fires once.
                            if (onConnectedCallback is not null)
                            {
                                Action<AppClient> onShareConnected = null;
                                onShareConnected = app =>
                                {
                                    if (app.config.type == AppType.Share)
                                    {
                                        appMaster.ActionOnConnected -= onShareConnected;
                                        onConnectedCallback?.Invoke(true);
                                    }
                                };
                                appMaster.ActionOnConnected += onShareConnected;
                            }

                            router.write(m);
                        }
                        else
                        {
                            // Clearing the pending flag lets waiters return false instead of
                            // polling until the timeout.
                            wait_connect = false;
                            Log.Write(prefix + "Not Connected");
                        }

                        // A failed attempt made without permission to start the service leaves the
                        // previous error state unchanged.
                        if (success || tryStartService)
                        {
                            error_connect = !success;
                            error_message = result.Error;
                        }
                    }

                    // Failure is reported at once; success is reported later by the Share handler
                    // above.
                    if (onConnectedCallback is not null)
                        if (!success) onConnectedCallback?.Invoke(false);
                });
        }

        /// <summary>
        /// Clears both flags before stopping the router, so waiters stop treating the client as
        /// connecting.
        /// </summary>
        public void End()
        {
            lock (_locker)
            {
                connected = false;
                wait_connect = false;
            }
            router.Stop();
        }

        /// <summary>
        /// Copies the app list and clears the shared state under the lock, then notifies outside
        /// it. Every app hears about every app, the master included. DorviLinDisconnected fires
        /// even if a handler throws.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> apps;
            lock (_locker)
            {
                connected = false;
                wait_connect = false;
                apps = new List<AppClient>(this.apps);
                this.apps.Clear();
                this.apps.Add(appMaster);
                appMap.Clear();
            }
            try
            {
                // Each app is told about each app, itself and the master included, so three apps
                // give nine OnDisconnected calls.
                foreach (var i in apps) foreach (var j in apps) i.OnDisconnected(j);
            }
            finally { DorviLinDisconnected?.Invoke(); }
        }

        /// <summary>
        /// Maps the announced app type to a mirror class, with a plain AppMirrorClient for unlisted
        /// types; a config without a type yields null, and such peers are ignored.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            return msgConnect.config?.type switch
            {
                null => null,
                AppType.Share => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Console => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.CmdViewer => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Editor => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.CadCevis or AppType.CadCatia4 or AppType.CadCatia5 or AppType.CadNWF or AppType.CadOGL
                    or AppType.CadCurv or AppType.CadInsta or AppType.CadInven or AppType.CadProEN or AppType.CadRevit
                    or AppType.CadRhino or AppType.CadSpaCl or AppType.CadSAWrk or AppType.CadSAWws or AppType.CadTeklaS
                    or AppType.CadUnity or AppType.CadUSDen or AppType.CadPyhon or AppType.CadSU or AppType.CadAllpla
                    or AppType.CadSBus or AppType.CadSBusNE => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                _ => new AppMirrorClient(msgConnect.router_id, msgConnect.config),
            };
        }

        /// <summary>
        /// Runs entirely under _locker, including app callbacks such as OnConnected, OnStart and
        /// OnInputMsg, so those callbacks run while the lock is held.
        /// </summary>
        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (_locker)
            {
                if ((RouterType)msg.type == RouterType.Connect)
                {
                    var msgConnect = MsgConnect.Deserialize(msg.buf);
                    if (msgConnect.master)
                    {
                        // Only the first accepted master reply takes effect; repeats are ignored
                        // until a disconnect clears the flag.
                        if (!connected && msgConnect.connect)
                        {
                            Log.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = msgConnect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                        return;
                    }

                    // Peer announcements that arrive before the master is accepted are dropped and
                    // are not replayed later.
                    if (!connected) return;

                    if (msgConnect.connect)
                    {
                        // A repeated Connect for a router id that is already mapped is ignored, so
                        // each peer gets one mirror.
                        if (appMap.ContainsKey(msgConnect.router_id)) return;

                        AppMirrorClient app = _newAppMirror(msgConnect);

                        if (app == null) return;

                        apps.Add(app);
                        appMap.Add(app.peer_id, app);
                        appMaster.OnConnected(app);

                        // A failing OnStart is logged, and the mirror stays registered.
                        try { app.OnStart(); }
                        catch (Exception e) { Log.Write(e.ToString()); }
                    }
                    else
                    {
                        if (!appMap.TryGetValue(msgConnect.router_id, out var app)) return;

                        // The mirror is unregistered before it is notified, so its own handlers no
                        // longer find it through the lookups.
                        app.isConnected = false;
                        apps.Remove(app);
                        appMap.Remove(app.peer_id);
                        app.OnDisconnected(app);

                        // The remaining apps, the master among them, each hear about the departed
                        // mirror.
                        foreach (var i in apps) i.OnDisconnected(app);

                        try { app.OnEnd(); }
                        catch (Exception e) { Log.Write(e.ToString()); }
                    }
                    return;
                }

                // Get dst app
                AppCommon dst_app;

                // Data messages go nowhere until the master is accepted; the destination must be
                // the master or a mapped mirror, and the sender must be a mapped mirror, otherwise
                // the message is dropped.
                if (!connected) return;

                if (msg.peer_id == appMaster.peer_id) dst_app = appMaster;
                else
                {
                    if (!appMap.TryGetValue((int)msg.peer_id, out var app)) return;
                    dst_app = app;
                }

                // Get src app
                if (!appMap.TryGetValue((int)msg.src_peer_id, out var src_app)) return;

                // dispatch message
                dst_app.OnInputMsg(src_app, msg);
            }
        }
    }
}
