/*
 * Keeps one process-wide connection to a router and tracks which peer apps can be reached through
 * it. Init stores the local master app, installs the mirror factory and subscribes to the router's
 * message and disconnect events. Begin then asks the router to connect and sends a master connect
 * message. The client counts as connected once a master connect message arrives in
 * router_OnInputMsg and the master's appShare is set. Connect messages from other peers create
 * mirror clients, which are kept in both the apps list and appMap under _locker. Other messages go
 * to the master or to a mirror by target peer id, and a router disconnect drops every mirror.
 */
using amazon;
using amazon.lib;
using ZalroliaCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using vim;
using ralveto;
using ralveto.DataModels;
using vib.Utils;

namespace DorviLin
{
    public class ServiceClient
    {
        /// <summary>
        /// Set only when a master connect message arrives while it is false; cleared by End and by
        /// router_OnDisconnect.
        /// </summary>
        private bool connected = false;
        /// <summary>
        /// True from Begin's connect request until the master connect arrives or the router reports
        /// failure; while it is true, WaitConnect keeps polling.
        /// </summary>
        private bool wait_connect = false;
        /// <summary>
        /// Updated from the router's connection result only when the connection succeeded or a
        /// service start was attempted.
        /// </summary>
        private bool error_connect = false;
        private string error_message;

        public static ServiceClient Singleton { get; } = new();

        public readonly RouterClient router = new();
        /// <summary>
        /// Always starts with appMaster, which Init adds and router_OnDisconnect re-adds, followed
        /// by mirrors in arrival order.
        /// </summary>
        private readonly List<AppClient> apps = new();
        /// <summary>
        /// Indexes only the mirrors by peer id, so the master's peer id is never found here.
        /// </summary>
        private readonly Dictionary<int, AppMirrorClient> appMap = new();
        /// <summary>
        /// Guards connected, wait_connect, apps and appMap; the router callbacks and the public
        /// lookups all take it.
        /// </summary>
        private readonly object _locker = new();
        public AppMasterClient appMaster { get; private set; }
        /// <summary>
        /// Builds a mirror from a peer's connect message; a null result means that peer is not
        /// registered.
        /// </summary>
        private Func<MsgConnect, AppMirrorClient> _newAppMirror;

        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

        /// <summary>
        /// Returns through appCad the first CAD mirror whose active document, model name and custom
        /// id all match the model, ignoring case, even when that mirror is no longer connected. The
        /// return value is true only when a match exists and reports IsConnected.
        /// </summary>
        public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad)
        {
            appCad = FindApp<AppCadMirrorClient>(
                (cadMirror) => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));

            return appCad?.IsConnected ?? false;
        }

        public int Count(Func<AppCommon, bool> predicate)
        {
            lock (_locker)
            {
                return apps.Count(predicate);
            }
        }

        public AppCommon FindRunningApp(AppType type)
        {
            lock (_locker)
            {
                return apps.FirstOrDefault((app) => app.config.type == type && app.IsConnected);
            }
        }

        /// <summary>
        /// Scans apps in list order, so the master is tested first; a null predicate accepts the
        /// first app of type T, and null is returned when nothing matches.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                foreach (AppClient app in apps)
                {
                    if (app is T _app && (predicate?.Invoke(_app) ?? true))
                        return _app;
                }

                return null;
            }
        }

        public AppCommon FindApp(Func<AppClient, bool> predicate)
        {
            lock (_locker)
            {
                return apps.FirstOrDefault(predicate);
            }
        }

        public bool IsConnected
        {
            get
            {
                lock (_locker)
                {
                    // Both the master connect and the master's appShare are required; connected
                    // alone is not enough.
                    return connected && appMaster?.appShare != null;
                }
            }
        }

        public bool IsErrorConnect => error_connect;
        public string ErrorMessage => error_message;

        /// <summary>
        /// Blocks the calling thread in 10 ms polls. It stops early when no connect is pending and
        /// the link is either down or already has appShare, so a connected client without appShare
        /// waits until the timeout runs out.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int ms = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // A timeout value of 30 gives 30 * 1000 / 10 = 3000 polls of about 10 ms, roughly 30
            // seconds; zero or a negative value gives a single check.
            int iters = ms > 0 ? ms * 1000 / 10 : 1;

            for (int i = 0; i < iters; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected) break;
                        if (appMaster?.appShare != null) break;
                    }
                }

                System.Threading.Thread.Sleep(10);
            }

            return IsConnected;
        }

        /// <summary>
        /// Polls the same way as WaitConnect without blocking a thread; ms * 100 matches ms * 1000
        /// / 10, so 30 again gives 3000 polls.
        /// </summary>
        public async System.Threading.Tasks.ValueTask<bool> WaitConnectAsync(AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            int ms = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int iters = ms > 0 ? ms * 100 : 1;

            for (int i = 0; i < iters; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected) break;
                        if (appMaster?.appShare != null) break;
                    }
                }

                // Cancellation ends the wait either here or through Task.Delay throwing when the
                // token fires, which the catch turns into a break; the result still reports
                // IsConnected.
                if (ctx.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    await System.Threading.Tasks.Task.Delay(10, ctx.CancellationToken);
                }
                catch
                {
                    break;
                }
            }

            return IsConnected;
        }

        /// <summary>
        /// Raised by router_OnDisconnect after every app has been notified, even when a
        /// notification throws.
        /// </summary>
        public event Func<System.Threading.Tasks.Task> DorviLinDisconnected;

        /// <summary>
        /// Returns null for unknown ids and for the master's own peer id, because only mirrors are
        /// in appMap.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            lock (_locker)
            {
                appMap.TryGetValue(peer_id, out var app);
                return app;
            }
        }

        /// <summary>
        /// NoInlining keeps Init as a real stack frame, so Assembly.GetCallingAssembly returns the
        /// caller's assembly and that assembly's RPC services are the ones registered.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            // Init must run before Begin, because Begin reads appMaster.config and relies on the
            // router handlers installed here; each call subscribes the handlers and adds the
            // master to apps again.
            appMaster = _appMaster;
            _newAppMirror = newAppMirror ?? NewAppMirror;
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            apps.Add(_appMaster);
            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// If WaitConnect already succeeds, the callback gets true at once. Otherwise the callback
        /// gets true later, when a Share app connects, or false as soon as the router reports
        /// failure.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            int ms = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            if (WaitConnect(ms))
            {
                onConnectedCallback?.Invoke(true);
                return;
            }

            Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");

            lock (_locker)
            {
                // Marked pending under the lock before the router starts, so WaitConnect callers
                // keep waiting instead of returning at once.
                wait_connect = true;
                error_connect = false;
            }

            // Runs when the router reports the outcome of its connect or start attempt.
            router.StartConnectToDorviLinOrStartNew(ms, tryStartService, (RouterClient.ConnectionResult result) =>
            {
                bool success = result.Connected;

                lock (this)
                {
                    if (success)
                    {
                        Log.Write("ServiceClient: Connecting...");

                        // master = true marks this as the local client's own connect;
                        // router_OnInputMsg treats a returning master message as the
                        // acknowledgement.
                        var msgConnect = new MsgConnect()
                        {
                            config = appMaster.config,
                            connect = true,
                            master = true,
                            environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", System.EnvironmentVariableTarget.Process)
                        };

                        // Type 63 is the connect message type that router_OnInputMsg also checks.
                        var msg = new Router.Msg
                        {
                            buf = MsgConnect.SerializeToBytes(msgConnect),
                            type = 63
                        };

                        // The handler removes itself on the first Share app connect, so a later
                        // Share reconnect does not invoke the callback again.
                        if (onConnectedCallback != null)
                        {
                            void my_Connected(AppClient app)
                            {
                                if (app.config.type == AppType.Share)
                                {
                                    appMaster.ActionOnConnected -= my_Connected;
                                    onConnectedCallback?.Invoke(true);
                                }
                            }

                            appMaster.ActionOnConnected += my_Connected;
                        }

                        router.write(msg);
                    }
                    else
                    {
                        // Clearing the pending flag on failure lets WaitConnect callers stop at
                        // once.
                        wait_connect = false;
                        Log.Write("ServiceClient: Not Connected");
                    }

                    // When the router failed and no service start was tried, error_connect keeps
                    // the false set above and error_message keeps its earlier value.
                    if (success || tryStartService)
                    {
                        error_connect = !success;
                        error_message = result.Error;
                    }
                }

                // Failure is reported outside the lock; success is reported by my_Connected.
                if (onConnectedCallback != null)
                {
                    if (!success)
                    {
                        onConnectedCallback?.Invoke(false);
                    }
                }
            });
        }

        /// <summary>
        /// Only resets the flags and stops the router; the apps list and appMap are cleared by
        /// router_OnDisconnect.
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
        /// Copies the app list and resets it to the master alone under the lock, then sends the
        /// notifications outside the lock.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> _closed_apps;

            lock (_locker)
            {
                connected = false;
                wait_connect = false;
                _closed_apps = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }
            try
            {
                // Every closed app, the master included, is told about every closed app including
                // itself: the master plus two mirrors makes 3 x 3 = 9 OnDisconnected calls.
                foreach (AppClient app1 in _closed_apps)
                {
                    foreach (AppClient app2 in _closed_apps)
                    {
                        app1.OnDisconnected(app2);
                    }
                }
            }
            finally
            {
                DorviLinDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// The whole method runs under _locker, so every app callback it triggers runs while
        /// holding the lock.
        /// </summary>
        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (_locker)
            {
                if (msg.type == 63)
                {
                    var msgConnect = MsgConnect.Deserialize(msg.buf);

                    // A master message is this client's own connect; only the first one while
                    // disconnected counts, and its router id becomes the master's peer_id so later
                    // messages addressed to it can be recognised.
                    if (msgConnect.master)
                    {
                        if (!connected && msgConnect.connect)
                        {
                            Log.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = msgConnect.router_id;

                            // connection notification
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else if (connected)
                    {
                        // Peer connect messages are handled only after the master connect; before
                        // that they are dropped.
                        if (msgConnect.connect)
                        {
                            // A repeated connect for a router id that is already known is ignored.
                            if (!appMap.ContainsKey(msgConnect.router_id))
                            {
                                // A null result from the factory, such as for a config without a
                                // type under NewAppMirror, skips registration.
                                AppMirrorClient app = _newAppMirror(msgConnect);

                                if (app != null)
                                {
                                    apps.Add(app);
                                    appMap.Add(app.peer_id, app);

                                    // connection notification
                                    appMaster.OnConnected(app);
                                    // Exceptions from OnStart are logged so that message handling
                                    // goes on; the mirror stays registered.
                                    try
                                    {
                                        app.OnStart();
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(e.ToString());
                                    }
                                }
                            }
                        }
                        else if (appMap.TryGetValue(msgConnect.router_id, out AppMirrorClient mirror))
                        {
                            // The mirror is removed before the notifications go out, so apps no
                            // longer contains it. It is told first, then each remaining app
                            // including the master, and OnEnd comes last.
                            mirror.isConnected = false;
                            apps.Remove(mirror);
                            appMap.Remove(mirror.peer_id);

                            mirror.OnDisconnected(mirror);
                            foreach (var remaining in apps)
                            {
                                remaining.OnDisconnected(mirror);
                            }

                            try
                            {
                                mirror.OnEnd();
                            }
                            catch (Exception e)
                            {
                                Log.Write(e.ToString());
                            }
                        }
                    }
                }
                else if (connected)
                {
                    // Ordinary messages are delivered to the target named by msg.peer_id.
                    AppCommon app;

                    if (msg.peer_id == appMaster.peer_id)
                    {
                        app = appMaster;
                    }
                    else if (appMap.TryGetValue((int)msg.peer_id, out AppMirrorClient _app))
                    {
                        app = _app;
                    }
                    else
                    {
                        // Messages for an unknown target are dropped.
                        return;
                    }

                    // The source must be a registered mirror; because the master is not in appMap,
                    // messages whose source is the master's own peer id are not delivered.
                    if (appMap.TryGetValue((int)msg.src_peer_id, out AppMirrorClient src_app))
                    {
                        app.OnInputMsg(src_app, msg);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the mirror class from the config type. A null config or type gives null. Share,
        /// Console, Viewer and Editor get their own classes, each listed CAD-style type gets
        /// AppCadMirrorClient, and any other type gets a plain AppMirrorClient.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            return msgConnect.config?.type switch
            {
                null => null,

                AppType.Share => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Console => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Viewer => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Editor => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config),

                AppType.Revit => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.AdminSimpleRevit => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Navisworks => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.SketchUp => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.AdminSimpleNavisworks => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Archicad => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Autocad => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Rhino => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.VectorworksArchitect => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Gltf => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Solid => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Ifc => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Tekla => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.BAutocad => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.AdminBAutocad => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Dataminer => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.AdminSimpleAutoCAD => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Sap2000 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.AdminSimpleBAutocad => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),

                _ => new AppMirrorClient(msgConnect.router_id, msgConnect.config),
            };
        }
    }
}
