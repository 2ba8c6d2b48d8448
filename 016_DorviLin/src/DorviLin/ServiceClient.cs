/*
 * Keeps the client side of one router connection: a shared instance holds the master app plus one
 * mirror object for each peer app that announces itself, with all shared state guarded by _locker.
 * Init must run first: it stores the master, hooks the router's input and disconnect events, and
 * registers RPC services. Begin then reuses an existing connection or asks the router to connect
 * or start the service, and sends a connect message for the master. router_OnInputMsg marks the
 * client connected when the master's echo arrives, adds or removes mirrors as peers connect or
 * leave, and passes every other message to its target app. WaitConnect and WaitConnectAsync poll
 * the flags that these handlers set.
 */
using amazon.lib;
using amazon.lib.mono;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ralveto.DataModels;
using static ralveto.Utils;
using vim.AppOp;

using IUser = ralveto.DataModels.IUser;


namespace DorviLin
{
    public class ServiceClient
    {
        /// <summary>
        /// Tags connect and disconnect announcements, including the one Begin sends;
        /// router_OnInputMsg treats every other message type as app traffic to dispatch.
        /// </summary>
        const int ConnectMsgType = 63;

        public readonly RouterClient router = new RouterClient();
        /// <summary>
        /// Every known app in arrival order, with the master added first by Init and added again
        /// after a disconnect; the FindApp overloads return the first match in this order.
        /// </summary>
        readonly List<AppClient> apps = new List<AppClient>();
        /// <summary>
        /// Holds mirrors only, keyed by peer id; the master is never added, so lookups of its id
        /// here fail.
        /// </summary>
        readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        /// <summary>
        /// Guards apps, appMap, connected and wait_connect, and is shared by the lookups and the
        /// router event handlers.
        /// </summary>
        readonly object _locker = new object();
        bool connected;
        /// <summary>
        /// True from the moment Begin starts a connection attempt until the router result or the
        /// master echo arrives; the wait loops keep polling while it is set.
        /// </summary>
        bool wait_connect;
        bool error_connect;
        string error_message;
        /// <summary>
        /// Builds a mirror from a connect message; Init sets it to NewAppMirror when no factory is
        /// passed.
        /// </summary>
        Func<MsgConnect, AppMirrorClient> _newAppMirror;
        public event Func<Task> DorviLinDisconnected;

        public AppMasterClient appMaster { get; private set; }

        public static ServiceClient Singleton { get; } = new ServiceClient();

        public delegate bool AppPredicate<in T>(T app)
            where T : AppCommon;
        
        /// <summary>
        /// Matches the first AppCadMirrorClient whose active document, model name and custom id all
        /// equal the model's values, ignoring case. It returns true only if that mirror is also
        /// connected, so appCad can be non-null while the result is false.
        /// </summary>
        public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad)
        {
            appCad = FindApp<AppCadMirrorClient>(cadMirror =>
                (string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)) &&
                (string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase))  &&
                (string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase))
            );
            
            return appCad?.IsConnected ?? false;
        }

        public int Count(Func<AppCommon, bool> predicate)
        {
            lock (_locker)
            {
                return apps.Count(predicate);
            }
        }

        /// <summary>
        /// The master is included, so it is returned when its type matches and it reports itself
        /// connected.
        /// </summary>
        public AppCommon FindRunningApp(AppType type)
        {
            lock (_locker)
            {
                return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
            }
        }

        /// <summary>
        /// Returns the first app of type T that passes the predicate, or any app of type T when no
        /// predicate is given, and null when none match. The predicate runs while the lock is held,
        /// so a slow predicate also delays router message handling.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null)
            where T : AppCommon
        {
            lock (_locker)
            {
                foreach (var app in apps)
                {
                    if (app is T instance)
                    {
	                    if (predicate == null || predicate(instance))
	                    {
                            return instance;
                        }
                    }
                }

                return default(T);
            }
        }

        public AppCommon FindApp(Func<AppClient, bool> predicate)
        {
	        lock (_locker)
            {
                return apps.FirstOrDefault(predicate);
            }
        }

        /// <summary>
        /// Both conditions must hold: the master's connect echo has arrived and the master has an
        /// appShare.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (_locker)
                {
                    return connected && appMaster?.appShare != null;
                }
            }
        }

        public bool IsErrorConnect
        {
            get { return error_connect; }
        }

        public string ErrorMessage
        {
            get { return error_message; }
        }
        
        /// <summary>
        /// Polls every 10 ms and stops early once no attempt is pending and either the client is
        /// not connected (nothing to wait for) or the appShare is ready. If the client is connected
        /// but the appShare is still null, polling continues until the timeout.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // Example: a 30 s timeout gives 30 * 1000 / 10 = 3000 polls of 10 ms; a timeout of
            // zero or less gives a single check.
            int steps = timeoutSec > 0 ? timeoutSec * 1000 / 10 : 1;
            for (var i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected)
                            break;

                        if (appMaster?.appShare != null)
                            break;
                    }
                }

                Thread.Sleep(10);
            }

            return IsConnected;
        }

        /// <summary>
        /// Uses the same loop as WaitConnect with timeoutSec * 100 polls. It also stops when the
        /// context's token is cancelled, either before the delay or when Task.Delay throws, and
        /// then returns the current IsConnected.
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(Context ctx, int defaultTimeoutSec = 30)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = 1;
            if (timeoutSec > 0)
            {
                steps = timeoutSec * 100;
            }
            for (var i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected)
                            break;

                        if (appMaster?.appShare != null)
                            break;
                    }
                }

                if (ctx.CancellationToken.IsCancellationRequested)
                    break;

                try {
                    await Task.Delay(10, ctx.CancellationToken);
                } catch {
                    break;
                }
            }

            return IsConnected;
        }

        /// <summary>
        /// Returns null for an unknown id and for the master's id, because only mirrors are stored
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
        /// Inlining is disabled so that GetCallingAssembly below reports the assembly that called
        /// Init, whose RPC services are then registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            appMaster = _appMaster;
            _newAppMirror = newAppMirror ?? NewAppMirror;
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            // Puts the master into the app list so the FindApp and Count lookups can see it.
            apps.Add(_appMaster);
            
            RPC.RegisterServices(System.Reflection.Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Chooses the mirror class from the announced app type. A missing config or type yields
        /// null, which router_OnInputMsg skips. ViewerCore, Console, Viewer and Editor get their
        /// own classes, each type in the long list gets an AppCadMirrorClient, and any other type
        /// gets a plain AppMirrorClient.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            AppMirrorClient app;
            switch (msgConnect.config?.type)
            {
                case null:
                    app = null;
                    break;
                case AppType.ViewerCore:
                    app = new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                    break;
                case AppType.Console:
                    app = new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                    break;
                case AppType.Viewer:
                    app = new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                    break;
                case AppType.Editor:
                    app = new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
                    break;
                case AppType.AC:
                case AppType.ARC:
                case AppType.RH:
                case AppType.SU:
                case AppType.AR:
                case AppType.SPK:
                case AppType.PP:
                case AppType.RV:
                case AppType.RME:
                case AppType.C4D:
                case AppType.DC:
                case AppType.PRC:
                case AppType.RJ:
                case AppType.IFC:
                case AppType.RVT:
                case AppType.RGRH:
                case AppType.FX:
                case AppType.DCP:
                case AppType.VR:
                case AppType.RhinoCommon:
                case AppType.RG:
                case AppType.GLTF:
                    app = new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                    break;
                default:
                    app = new AppMirrorClient(msgConnect.router_id, msgConnect.config);
                    break;
            }
            return app;
        }

        /// <summary>
        /// If WaitConnect already succeeds, the callback gets true at once and no new attempt is
        /// made. Otherwise the router's result arrives asynchronously in the lambda below.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            if (WaitConnect(timeoutSec))
            {
                onConnectedCallback?.Invoke(true);
                return;
            }

            Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");
            lock (_locker)
            {
                // Setting this before the router call makes concurrent WaitConnect callers keep
                // polling until the result is known.
                wait_connect = true;
                error_connect = false;
            }
            router.StartConnectToDorviLinOrStartNew(timeoutSec, tryStartService, result =>
            {
                bool connectedWithNewService = result.Connected;
                lock (this)
                {
                    if (connectedWithNewService)
                    {
                        Log.Write("ServiceClient: Connecting...");
                        // The master flag lets router_OnInputMsg recognise the service's echo of
                        // this message as the master's own connection.
                        MsgConnect msgConnect = new MsgConnect()
                        {
                            config = appMaster.config,
                            connect = true,
                            master = true,
                            environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                        };
                        Router.Msg msg = new Router.Msg { buf = MsgConnect.SerializeToBytes(msgConnect), type = ConnectMsgType };
                        // With a callback, success is reported only after a ViewerCore app
                        // connects, through a one-shot handler that removes itself.
                        if (onConnectedCallback != null)
                            appMaster.ActionOnConnected += OnceWaitForServiceConnected;
                        router.write(msg);
                    }
                    else
                    {
                        // Clears the pending flag so waiters stop polling right away.
                        wait_connect = false;
                        Log.Write("ServiceClient: Not Connected");
                    }

                    // error_connect was cleared when the attempt started, so a failure with
                    // tryStartService false is not recorded as a connection error.
                    if (connectedWithNewService || tryStartService)
                    {
                        error_connect = !connectedWithNewService;
                        error_message = result.Error;
                    }
                }

                void OnceWaitForServiceConnected(AppClient app)
                {
                    if(app.config.type == AppType.ViewerCore)
                    {
                        appMaster.ActionOnConnected -= OnceWaitForServiceConnected;
                        onConnectedCallback?.Invoke(true);
                    }
                }

                // A failed attempt reports false at once, while success is reported later by
                // OnceWaitForServiceConnected.
                if (onConnectedCallback != null)
                {
                    if (!connectedWithNewService)
                    {
                        onConnectedCallback(false);
                    }
                }
            });
        }

        public void End()
        {
            lock (_locker)
            {
                connected = false;
                wait_connect = false;
            }
            this.router.Stop();
        }

        /// <summary>
        /// Resets the client to a master-only state under the lock, then, outside it, tells each
        /// app about every app's disconnect, itself included; for 3 apps that is 9 calls.
        /// DorviLinDisconnected is raised in the finally block, so it fires even if one of those
        /// notifications throws.
        /// </summary>
        void router_OnDisconnect()
        {
	        List<AppClient> _apps;
            lock (_locker)
            {
                connected = false;
                wait_connect = false;
                // The copy lets the notifications run without holding the lock.
                _apps = new List<AppClient>(apps);
                apps.Clear();
                if (appMaster != null)
                    apps.Add(appMaster);
                appMap.Clear();
            }

            try
            {
                foreach (AppClient this_app in _apps)
                {
                    foreach (AppClient other_app in _apps)
                        this_app.OnDisconnected(other_app);
                }
            }
            finally
            {
                DorviLinDisconnected?.Invoke();
            }
        }
        
        /// <summary>
        /// The whole handler runs under the lock, so app callbacks made here block the lookups
        /// until they return.
        /// </summary>
        void router_OnInputMsg(Router.Msg msg)
        {
            lock (_locker)
            {
                if (msg.type == ConnectMsgType)
                {
                    MsgConnect msg_connect = MsgConnect.Deserialize(msg.buf);
                    if (msg_connect.master)
                    {
                        // Only the first connecting echo counts: later echoes find connected
                        // already true and are ignored.
                        if (!connected && msg_connect.connect)
                        {
                            Log.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = msg_connect.router_id;
                            
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else
                    {
                        // Peer announcements that arrive before the master is connected are
                        // dropped.
                        if (connected)
                        {
                            if (msg_connect.connect)
                            {
                                // A repeated connect for an id that is already known is ignored.
                                if (!appMap.ContainsKey(msg_connect.router_id))
                                {
                                    AppMirrorClient app = _newAppMirror(msg_connect);
                                    if (app != null)
                                    {
                                        apps.Add(app);
                                        appMap.Add(app.peer_id, app);
                                        // The master hears about the new mirror before the
                                        // mirror's OnStart runs. An exception from OnStart is
                                        // logged and swallowed so that the mirror stays
                                        // registered.
                                        appMaster.OnConnected(app);

                                        try
                                        {
                                            app.OnStart();
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Write(ex.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A disconnect for an unknown id is ignored. Otherwise the mirror
                                // is marked disconnected and removed, notified first, then every
                                // remaining app is notified, and OnEnd runs last with its
                                // exceptions logged.
                                if (appMap.TryGetValue(msg_connect.router_id, out var app))
                                {
                                    app.isConnected = false;
                                    apps.Remove(app);
                                    appMap.Remove(app.peer_id);
                                    app.OnDisconnected(app);

                                    foreach (AppClient other_app in apps)
                                        other_app.OnDisconnected(app);

                                    try
                                    {
                                        app.OnEnd();
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write(ex.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // App messages are dropped while disconnected, when the target id is neither
                    // the master nor a known mirror, or when the source is not a mirror in appMap.
                    if (connected)
                    {
                        AppCommon this_app;
                        if (msg.peer_id == appMaster.peer_id)
                        {
                            this_app = appMaster;
                        }
                        else
                        {
                            if (!appMap.TryGetValue((int) msg.peer_id, out var app))
                                return;
                            this_app = app;
                        }

                        if (appMap.TryGetValue((int) msg.src_peer_id, out var src_app))
                            this_app.OnInputMsg(src_app, msg);
                    }
                }
            }
        }
    }
}
