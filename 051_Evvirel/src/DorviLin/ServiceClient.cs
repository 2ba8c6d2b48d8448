/*
 * Keeps one process-wide registry of peer applications reached through a router connection, with
 * the master app at the head of the list. Init wires the router events and registers the master.
 * Begin then connects, waiting first for an existing connection, and writes a type-63 message
 * flagged as master. router_OnInputMsg marks the client connected when the master reply arrives,
 * adds or removes mirror clients as other peers connect or leave, and hands all other messages to
 * the addressed app. The connection flags, the list and the map are read and changed under
 * _locker, and a router disconnect resets them to the master alone. Init must run before Begin.
 */
namespace DorviLin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class ServiceClient
    {
        public readonly RouterClient router = new RouterClient();
        /// <summary>
        /// Holds the master plus every mirror in the order they connected. Since the master sits at
        /// index 0, a lookup whose predicate the master also satisfies returns the master.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();
        /// <summary>
        /// Holds mirrors only, keyed by peer id; the master is never added, so messages for it are
        /// matched by comparing peer ids instead.
        /// </summary>
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        private readonly object _locker = new object();
        private bool connected = false;
        /// <summary>
        /// Set by Begin and cleared by the master reply, a failed router connect, End or a
        /// disconnect; WaitConnect keeps polling while it is set.
        /// </summary>
        private bool wait_connect = false;
        /// <summary>
        /// Written only in the Begin callback, and only when the connect succeeded or
        /// tryStartService was set.
        /// </summary>
        private bool error_connect = false;
        private string error_message;

        public static ServiceClient Singleton { get; } = new ServiceClient();

        public AppMasterClient appMaster { get; private set; }

        /// <summary>
        /// Возвращает true если appCad.IsConnected - то есть имеется и назодится в работе (соединение не прервано)
        /// </summary>
        public bool TryFindLoadedAppCad(ralveto.DataModels.Model model, out AppCadMirrorClient appCad)
        {
            // Case-insensitive match on active document path, model name and custom id; the first
            // match is returned even if it has dropped its connection, which is why the result is
            // checked again below.
            appCad = FindApp<AppCadMirrorClient>(
                    cadMirror => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)
                        && string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase)
                        && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase)
                );
            // No match gives false with appCad null; a match that is not connected gives false
            // with appCad still set.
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
                // Unlike FindApp, this also requires a live connection, so a registered but
                // disconnected app of that type is skipped.
                return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
            }
        }

        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

        /// <summary>
        /// Returns the first app in list order that is a T and passes the predicate, or null; with
        /// no predicate the first T wins, which is the master when T is a base type it satisfies.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                foreach (var app in apps)
                {
                    if (app is T tApp)
                    {
                        if (predicate?.Invoke(tApp) ?? true)
                        {
                            return tApp;
                        }
                    }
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

        private Func<MsgConnect, AppMirrorClient> _newAppMirror;

        /// <summary>
        /// Вызывается при появлении дисконнекта с основным сервисом Evvirel
        /// </summary>
        public event Func<Task> DorviLinDisconnected;

        /// <summary>
        /// Being connected to the router is not enough; the master must also have its appShare,
        /// which may arrive after the connect reply.
        /// </summary>
        public bool IsConnected { get { lock (_locker) return connected && appMaster?.appShare != null; } }
        public bool IsErrorConnect { get { return error_connect; } }
        public string ErrorMessage { get { return error_message; } }

        /// <summary>
        /// Polls every 10 ms and blocks the calling thread. It stops early once no attempt is
        /// pending and either the client is disconnected, so nothing will change, or it is
        /// connected with appShare set.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            var timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // Example: a 30 s timeout gives 30*1000/10 = 3000 checks, about 30 s; a timeout of 0
            // or less gives a single check.
            var steps = timeoutSec > 0 ? (timeoutSec * 1000 / 10) : 1;
            for (int i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected)
                        {
                            break;
                        }
                        else if (appMaster?.appShare != null)
                        {
                            break;
                        }
                    }
                }
                System.Threading.Thread.Sleep(10);
            }
            return IsConnected;
        }

        /// <summary>
        /// Same stop rule as WaitConnect, but it yields between checks and also ends as soon as the
        /// context's token is cancelled.
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(vim.AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            var timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            var steps = 1;
            if (timeoutSec > 0)
            {
                // Equivalent to the sync count: 5 s gives 500 checks of 10 ms.
                steps = timeoutSec * 100;
            }
            for (var i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected)
                        {
                            break;
                        }
                        if (appMaster?.appShare != null)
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
                    // A cancellation during the delay throws; the catch turns it into a normal
                    // exit that returns the current connection state.
                    await Task.Delay(10, ctx.CancellationToken);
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
        public AppMirrorClient GetApp(int peer_id)
        {
            // An unknown id gives null, and so does the master's own id, since the master is never
            // stored in appMap.
            lock (_locker)
            {
                appMap.TryGetValue(peer_id, out var app);
                return app;
            }
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            // Begin reads appMaster.config, so this must be set before any connect.
            this.appMaster = _appMaster;
            // Without a custom factory, peers are built by NewAppMirror below.
            this._newAppMirror = newAppMirror ?? NewAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;

            // The master enters the list at index 0; router_OnDisconnect puts it back in the same
            // place after clearing.
            apps.Add(_appMaster);

            // NoInlining keeps Init a real call frame, so GetCallingAssembly resolves to the
            // assembly that called Init.
            RPC.RegisterServices(System.Reflection.Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// If a connection already exists, the callback gets true at once and nothing is sent;
        /// otherwise the result arrives later through the router callback.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            var timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            if (WaitConnect(timeoutSec))
            {
                onConnectedCallback?.Invoke(true);
                return;
            }

            amazon.lib.Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");
            lock (_locker)
            {
                // Set before the router starts, so a WaitConnect running meanwhile keeps waiting
                // instead of seeing a disconnected state and returning.
                wait_connect = true;
                error_connect = false;
            }

            router.StartConnectToDorviLinOrStartNew(timeoutSec, tryStartService, result =>
            {
                bool Connected = result.Connected;
                lock (this)
                {
                    if (Connected)
                    {
                        amazon.lib.Log.Write("ServiceClient: Connecting...");
                        // The router answers with a master-flagged message that router_OnInputMsg
                        // uses to set connected and the master's peer id.
                        var msgConnect = new MsgConnect
                        {
                            config = appMaster.config,
                            connect = true,
                            master = true,
                            environment = System.Environment.GetEnvironmentVariable("BELDELIN_CLIENT"),
                        };
                        // Type 63 is the same connect/disconnect type that router_OnInputMsg
                        // checks for.
                        var msg = new Router.Msg
                        {
                            buf = MsgConnect.SerializeToBytes(msgConnect),
                            type = 63,
                        };
                        if (onConnectedCallback != null)
                        {
                            // Success is reported only when a peer of type client connects. The
                            // handler is subscribed before the request is written, so an early
                            // connect is not missed, and removes itself so the callback fires once.
                            void Self(AppClient app)
                            {
                                if (app.config.type == AppType.client)
                                {
                                    appMaster.ActionOnConnected -= Self;
                                    onConnectedCallback?.Invoke(true);
                                }
                            }
                            appMaster.ActionOnConnected += Self;
                        }
                        router.write(msg);
                    }
                    else
                    {
                        // Clearing the flag lets a waiting WaitConnect stop at once with false.
                        wait_connect = false;
                        amazon.lib.Log.Write("ServiceClient: Not Connected");
                    }

                    // Example: a failed connect with tryStartService false leaves the previous
                    // error flag and message as they were.
                    if (Connected || tryStartService)
                    {
                        error_connect = !Connected;
                        error_message = result.Error;
                    }
                }

                // Failure is reported here right away; success is reported only through Self when
                // a client peer connects, so the callback may never fire if none does.
                if (onConnectedCallback != null)
                {
                    if (!Connected)
                    {
                        onConnectedCallback.Invoke(false);
                    }
                }
            });
        }

        /// <summary>
        /// Only the flags are reset here; apps and appMap are cleared by router_OnDisconnect.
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

        private void router_OnDisconnect()
        {
            List<AppClient> Stopped;
            lock (_locker)
            {
                connected = false;
                wait_connect = false;

                // The list is copied and reset to the master alone under the lock, so the
                // disconnect handlers run outside it on a stable snapshot.
                Stopped = new(apps);

                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }

            try
            {
                // Every stopped app is told about every stopped app, itself and the master
                // included; a master with two mirrors gives 3*3 = 9 calls.
                foreach (var app1 in Stopped)
                {
                    foreach (var app in Stopped)
                    {
                        app1.OnDisconnected(app);
                    }
                }
            }
            finally
            {
                // Raised in finally so it fires even if an OnDisconnected handler throws; the
                // returned Task is not awaited.
                DorviLinDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// The whole handler runs under _locker, including the app callbacks it invokes.
        /// </summary>
        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (_locker)
            {
                if (msg.type == 63)
                {
                    var msgConnect = MsgConnect.Deserialize(msg.buf);
                    if (msgConnect.master)
                    {
                        // The reply is honoured only while disconnected, so a repeated master
                        // reply does not re-run OnConnected.
                        if (!connected && msgConnect.connect)
                        {
                            amazon.lib.Log.Write($"ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = msgConnect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else
                    if (connected)
                    {
                        if (msgConnect.connect)
                        {
                            // A second connect for an id already in the map is ignored.
                            if (!appMap.ContainsKey(msgConnect.router_id))
                            {
                                var app = _newAppMirror(msgConnect);
                                // A null from the factory (for example a config without a type)
                                // leaves the peer unregistered.
                                if (app != null)
                                {
                                    apps.Add(app);
                                    appMap.Add(app.peer_id, app);

                                    this.appMaster.OnConnected(app);
                                    // An exception from OnStart is logged and the mirror stays
                                    // registered.
                                    try
                                    {
                                        app.OnStart();
                                    }
                                    catch (Exception ex)
                                    {
                                        amazon.lib.Log.Write(ex.ToString());
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (appMap.TryGetValue(msgConnect.router_id, out var app))
                            {
                                // The mirror is removed first, so only the remaining apps are told
                                // of its departure, then OnEnd runs with its exceptions logged.
                                app.isConnected = false;
                                apps.Remove(app);
                                appMap.Remove(app.peer_id);

                                app.OnDisconnected(app);
                                foreach (var app1 in apps)
                                {
                                    app1.OnDisconnected(app);
                                }

                                try
                                {
                                    app.OnEnd();
                                }
                                catch (Exception ex)
                                {
                                    amazon.lib.Log.Write(ex.ToString());
                                }
                            }
                        }
                    }
                }
                else if (connected)
                {
                    AppCommon app;
                    // Messages go to the master or to a registered mirror; any other target is
                    // dropped.
                    if (msg.peer_id == appMaster.peer_id)
                    {
                        app = appMaster;
                    }
                    else
                    {
                        if (!appMap.TryGetValue((int)msg.peer_id, out var app1))
                            return;
                        app = app1;
                    }

                    // The sender must be a registered mirror, so a message whose source is the
                    // master's id or an unknown peer is not delivered.
                    if (appMap.TryGetValue((int)msg.src_peer_id, out var app2))
                    {
                        app.OnInputMsg(app2, msg);
                    }
                }
            }
        }
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            // A missing config or type gives null, which the caller skips. CAD-family types give
            // AppCadMirrorClient, the type TryFindLoadedAppCad searches; client, console, viewer
            // and editor get their own mirrors, and anything else gets the base mirror.
            return msgConnect.config?.type switch
            {
                null => null,
                AppType.client => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.console => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.viewer => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.editor => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.BimIntegration or
                AppType.AECIntegration or
                AppType.CAD or
                AppType.AutoCAD or
                AppType.Civil3D or
                AppType.Alias or
                AppType.Navisworks or
                AppType.RebusGeomania or
                AppType.Inventor or
                AppType.Creo or
                AppType.SolidWorks or
                AppType.SolidWorksElectrical or
                AppType.MicroStation or
                AppType.MicroStationElectrical or
                AppType.Plant3D or
                AppType.Visio or
                AppType.Rhino5 or
                AppType.Rhino7 or
                AppType.ProjectWise
                => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                _ => new AppMirrorClient(msgConnect.router_id, msgConnect.config),
            };
        }
    }
}
