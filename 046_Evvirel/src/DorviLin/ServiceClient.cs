/*
 * Process-wide client that connects to the service through a RouterClient and tracks every app
 * known over that link. After Init the master app is in the app list; mirror apps for other peers
 * are added and removed as CONNECT messages arrive and are also indexed by peer id. Begin starts
 * the connection and announces the master; a CONNECT flagged master marks the link connected,
 * after which other messages are routed between mirrors and the master. A router disconnect resets
 * the list to the master alone and notifies each app. Begin reads appMaster.config, so Init must
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using amazon.lib;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using vim.Rpc;
using vim.win;
using vimCommon.DataModels;
using DorviLin.Messages;

namespace DorviLin
{
    /// <summary>
    /// клиент сервиса
    /// </summary>
    public class ServiceClient
    {
        public static ServiceClient Singleton { get; } = new ServiceClient();

        public readonly RouterClient router = new RouterClient();
        /// <summary>
        /// All known apps, master included; guarded by _locker along with appMap and the connection
        /// flags.
        /// </summary>
        readonly List<AppClient> apps = new List<AppClient>();
        /// <summary>
        /// Only mirrors created from CONNECT messages are added here, so a lookup by the master's
        /// own peer id misses.
        /// </summary>
        readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        public event Func<System.Threading.Tasks.Task> DorviLinDisconnected;

        readonly object _locker = new object();


        /// <summary>
        /// wait_connect is true from Begin's attempt until a master CONNECT arrives or the attempt
        /// fails; connected stays true until End or a router disconnect.
        /// </summary>
        bool connected;
        bool wait_connect;
        bool error_connect;
        string error_message;
        Func<MsgConnect, AppMirrorClient> _newAppMirror;



        public AppMasterClient appMaster { get; private set; }

        public bool TryFindLoadedAppCad(ralveto.DataModels.Model model, out AppCadMirrorClient appCad)
        {

            // Matches the first CAD mirror whose active document, model name and custom id all
            // equal the model's, ignoring case.
            appCad = FindApp<AppCadMirrorClient>(cadMirror => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)
                                                              && string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase)
                                                              && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));
            // appCad can be set while the result is false, when the matching mirror is not
            // connected.
            return appCad?.IsConnected ?? false;
        }

        public int Count(Func<AppCommon, bool> predicate)
        {
            lock (_locker)
            {
                return this.apps.Count(predicate);
            }
        }

        public AppCommon FindRunningApp(AppType type)
        {
            lock (_locker)
            {
                // The master is in apps too, so it is returned when its own type matches and it is
                // connected.
                return this.apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
            }
        }
        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;
        /// <summary>
        /// Returns the first app of type T that satisfies predicate, or the first of type T when
        /// predicate is null; predicate runs while _locker is held.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                foreach (AppClient app in this.apps)
                {
                    if (app is T tApp)
                    {
                        if (predicate?.Invoke(tApp) ?? true)
                            return tApp;
                    }
                }
            }
            return null;
        }

        public AppCommon FindApp(Func<AppClient, bool> predicate)
        {
            lock (_locker)
            {
                return this.apps.FirstOrDefault(predicate);
            }
        }

        /// <summary>
        /// Соединен или нет.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Being connected to the router is not enough: the master's appShare must also be
                // set.
                lock (_locker)
                    return this.connected && this.appMaster?.appShare != null;
            }
        }

        public bool IsErrorConnect
        {
            get { return this.error_connect; }
        }

        public string ErrorMessage
        {
            get { return this.error_message; }
        }

        /// <summary>
        /// Polls every 10 ms while a connection attempt is pending; a resolved timeout of 30
        /// seconds gives 30 * 1000 / 10 = 3000 polls, and zero or less gives one check. It stops
        /// early once no attempt is pending and either the link is down or appShare is set, then
        /// reports IsConnected.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = timeout > 0 ? timeout * 1000 / 10 : 1;
            for (int i = 0; i < steps; i++)
            {
                lock ((object)this._locker)
                {
                    if (!this.wait_connect)
                    {
                        if (!this.connected)
                            break;
                        if (this.appMaster?.appShare != null)
                            break;
                    }
                }

                System.Threading.Thread.Sleep(10);
            }
            return this.IsConnected;
        }

        public async System.Threading.Tasks.ValueTask<bool> WaitConnectAsync(vim.AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            int timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = 1;
            if (timeout > 0)
                steps = timeout * 100;
            for (int i = 0; i < steps; i++)
            {
                lock ((object)this._locker)
                {
                    if (!this.wait_connect)
                    {
                        if (!this.connected)
                            break;
                        if (this.appMaster?.appShare != null)
                            break;
                    }
                }

                // Cancellation ends the wait, either here or through the exception Task.Delay
                // throws, and the IsConnected value at that moment is returned.
                if (ctx.CancellationToken.IsCancellationRequested) break;
                try
                {
                    await System.Threading.Tasks.Task.Delay(10, ctx.CancellationToken);
                }
                catch(Exception ex)
                {
                    break;
                }
            }
            return this.IsConnected;
        }

        public AppMirrorClient GetApp(int peer_id)
        {
            lock (_locker)
            {
                // Null when no mirror has that peer id; the master is not found this way.
                this.appMap.TryGetValue(peer_id, out AppMirrorClient v);
                return v;
            }
        }

        /// <summary>
        /// NoInlining keeps Init's own frame, so GetCallingAssembly below reports the real caller
        /// whose RPC services get registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = _appMaster;
            this._newAppMirror = newAppMirror ?? (msgConnect => NewAppMirror(msgConnect));
            // Handlers and the master entry are added on every call; a second Init would double
            // both.
            this.router.OnInputMsg += this.router_OnInputMsg;
            this.router.OnDisconnect += this.router_OnDisconnect;
            this.apps.Add(_appMaster);
            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Calls onConnectedCallback(true) at once when already connected; otherwise starts the
        /// router and reports true later, when a Share app connects, or false when the router
        /// cannot connect.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            int timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            // WaitConnect also returns false at once when no attempt is pending and the link is
            // down, so a fresh client goes straight to connecting.
            if (this.WaitConnect(timeout))
            {
                onConnectedCallback?.Invoke(true);
                return;
            }

            Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");
            lock (this._locker)
            {
                this.wait_connect = true;
                this.error_connect = false;
            }
            this.router.StartConnectToDorviLinOrStartNew(timeout, tryStartService, result =>
            {
                bool connected = result.Connected;
                lock (this)
                {
                    if (connected)
                    {
                        Log.Write("ServiceClient: Connecting...");
                        // Announces this process as the master, with its config and the process's
                        // BELDELIN_CLIENT environment value.
                        var msgConnect = new MsgConnect
                        {
                            config = this.appMaster.config,
                            connect = true,
                            master = true,
                            environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                        };
                        var msg = new Router.Msg()
                        {
                            buf = MsgConnect.SerializeToBytes(msgConnect),
                            type = (int)BuiltIn.CONNECT_MSG
                        };
                        // Success is not reported here; it waits for the first Share app through
                        // WaitInit, subscribed before the write so an early one is not missed.
                        if (onConnectedCallback != null)
                            this.appMaster.ActionOnConnected += WaitInit;
                        this.router.write(msg);
                    }
                    else
                    {
                        this.wait_connect = false;
                        Log.Write("ServiceClient: Not Connected");
                    }
                    // Error state is recorded on success, or on failure when starting the service
                    // was allowed; a failure with tryStartService false leaves error_connect
                    // false, as reset above, and error_message unchanged.
                    if (connected || tryStartService)
                    {
                        this.error_connect = !connected;
                        this.error_message = result.Error;
                    }
                }
                // On success the callback waits for WaitInit; only failure is reported directly,
                // after the lock is released.
                if (onConnectedCallback != null)
                {
                    if (!connected)
                    {
                        onConnectedCallback(false);
                    }
                }
            });

            // Handles ActionOnConnected: non-Share apps are ignored, and the first Share app
            // unsubscribes the handler and reports success, so success is reported once.
            void WaitInit(AppClient app)
            {
                if (app.config.type == AppType.Share)
                {
                    this.appMaster.ActionOnConnected -= WaitInit;
                    onConnectedCallback?.Invoke(true);
                }
            }
        }

        public void End()
        {
            lock (this._locker)
            {
                this.connected = false;
                this.wait_connect = false;
            }
            this.router.Stop();
        }

          
        void router_OnDisconnect()
        {
            List<AppClient> listClients;
            lock (this._locker)
            {
                this.connected = false;
                this.wait_connect = false;
                // The lists are reset under the lock and notifications run afterwards on this
                // snapshot, so other threads are not held on _locker while handlers run.
                listClients = new List<AppClient>(this.apps);
                this.apps.Clear();
                this.apps.Add(this.appMaster);
                this.appMap.Clear();
            }

            try
            {
                foreach (var app1 in listClients)
                {
                    // Every app in the snapshot is told about every app, itself included: three
                    // apps give nine OnDisconnected calls.
                    foreach (var app2 in listClients)
                    {
                        app1.OnDisconnected(app2);
                    }
                }
            }
            finally
            {
                // Raised even if an OnDisconnected handler throws.
                DorviLinDisconnected?.Invoke();
            }
        }

        void router_OnInputMsg(Router.Msg msg)
        {
            // The whole dispatch runs under _locker, so app callbacks made here run with the lock
            // held.
            lock (this._locker)
            {
                if (msg.type == (int)BuiltIn.CONNECT_MSG)
                {
                    var msgConnect = MsgConnect.Deserialize(msg.buf);
                    if (msgConnect.master)
                    {
                        // Only the first master CONNECT with connect set takes effect; the router
                        // id it carries becomes the master's peer id.
                        if (!this.connected && msgConnect.connect)
                        {
                            Log.Write("ServiceClient: Connected");
                            this.connected = true;
                            this.wait_connect = false;
                            this.appMaster.peer_id = msgConnect.router_id;
                            this.appMaster.OnConnected(this.appMaster);
                        }
                    }
                    else if (this.connected)
                    {
                        if (msgConnect.connect)
                        {
                            // A repeated connect for a router id already mapped is ignored, and a
                            // null from the factory, as NewAppMirror gives for a missing config
                            // type, adds nothing.
                            if (!this.appMap.ContainsKey(msgConnect.router_id))
                            {
                                AppMirrorClient app = this._newAppMirror(msgConnect);
                                if (app != null)
                                {
                                    this.apps.Add(app);
                                    this.appMap.Add(app.peer_id, app);
                                    this.appMaster.OnConnected(app);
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
                        else
                        {
                            // A disconnect for an unknown router id does nothing; otherwise the
                            // app is marked down and removed first, told of its own disconnect,
                            // then each remaining app is told, and last its OnEnd runs with
                            // failures logged.
                            if (this.appMap.TryGetValue(msgConnect.router_id, out var app))
                            {
                                app.isConnected = false;
                                this.apps.Remove(app);
                                this.appMap.Remove(app.peer_id);
                                app.OnDisconnected(app);
                                foreach (var _app in this.apps)
                                {
                                    _app.OnDisconnected(app);
                                }
                                try
                                {
                                    app.OnEnd();
                                }
                                catch (Exception e)
                                {
                                    Log.Write(e.ToString());
                                }
                            }
                        }
                    }
                }
                else if (this.connected)
                {
                    // Other messages are handled only while connected; the destination is the
                    // master when peer_id matches it, otherwise a mapped mirror, and unknown
                    // destinations are dropped.
                    AppCommon app_dest;
                    if (msg.peer_id == this.appMaster.peer_id)
                    {
                        app_dest = this.appMaster;
                    }
                    else
                    {
                        if (!this.appMap.TryGetValue((int)msg.peer_id, out var app_dest1))
                        {
                            return;
                        }
                        app_dest = app_dest1;
                    }

                    // The source must be a mapped mirror, so messages whose source is the master
                    // or an unknown peer are dropped.
                    if (this.appMap.TryGetValue((int)msg.src_peer_id, out var app_src))
                        app_dest.OnInputMsg(app_src, msg);
                }
            }
        }

        /// <summary>
        /// Picks the mirror class from the config's app type: Share, Console, Viewer and Editor get
        /// their own classes, the listed plugin and converter types share AppCadMirrorClient, any
        /// other type gets the generic AppMirrorClient, and a missing config or type gives null.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            switch (msgConnect.config?.type)
            {
                case null:
                    return null;
                case AppType.Share:
                    return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Console:
                    return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Viewer:
                    return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Editor:
                    return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.AutocadPlugin:
                case AppType.RevitPlugin:
                case AppType.IFCPlugin:
                case AppType.IFCBatchPlugin:
                case AppType.TeklaPlugin:
                case AppType.Windows3DsmaxPlugin:
                case AppType.NavisPlugin:
                case AppType.ArchicadPlugin:
                case AppType.RhinoPlugin:
                case AppType.SolidworksPlugin:
                case AppType.CatiaPlugin:
                case AppType.TopsolidPlugin:
                case AppType.ProearchiPlugin:
                case AppType.RealWorksPlugin:
                case AppType.ExternalPlugin:
                case AppType.ProsolidPlugin:
                case AppType.DesktopPlugin:
                case AppType.AlphacadPlugin:
                case AppType.IfcompareConverter:
                    return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                default:
                    return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
            }
        }
    }
}
