/*
 * Keeps the process-wide list of peer applications reached through one router connection, and
 * dispatches router messages to them. Init registers the local master app and the router handlers,
 * so it must run before Begin. Begin connects and sends a master MsgConnect, and the router's echo
 * of that message marks the client connected. Later MsgConnect messages add or remove mirror apps,
 * and every other message is routed by destination and source peer id. A router disconnect resets
 * the list to just the master and notifies each app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace DorviLin
{
    using amazon.lib;
    using vim;
    using ralveto;
    using static ralveto.Utils;
    using msgpack.lib;

    public class ServiceClient
    {
        /// <summary>
        /// Because T is contravariant, a predicate written for a base app type can be passed where
        /// a predicate for a derived type is expected.
        /// </summary>
        public delegate bool AppPredicate<in T>(T app) where T: AppCommon;

        public readonly RouterClient  router        = new RouterClient();
        /// <summary>
        /// Holds the master and every tracked mirror, in the order they were added; the master is
        /// put back here after each router disconnect.
        /// </summary>
        readonly        List<AppClient>     apps    = new List<AppClient>();
        /// <summary>
        /// Holds only mirrors, keyed by router peer id; the master is never in it, so lookups by
        /// the master's id miss.
        /// </summary>
        readonly        Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        readonly Object _locker = new Object();
        /// <summary>
        /// Set only when the router echoes the master's own connect message, and cleared by End or
        /// a disconnect.
        /// </summary>
        bool connected;
        /// <summary>
        /// True from the start of Begin until the master is confirmed or the connection attempt
        /// fails, so waiters keep polling in between.
        /// </summary>
        bool wait_connect;
        bool error_connect;
        string error_message;
        /// <summary>
        /// Builds a mirror for an incoming peer; a null result means that peer is not tracked.
        /// </summary>
        Func<MsgConnect, AppMirrorClient> _newAppMirror;

        /// <summary>
        /// Raised after every app has been told about a router disconnect; the returned Task is not
        /// awaited here.
        /// </summary>
        public event Func<Task> DorviLinDisconnected;

        public static ServiceClient Singleton { get; } = new ServiceClient();

        public AppMasterClient appMaster { get; private set; }
        
        /// <summary>
        /// Matches the first CAD mirror whose active document, model name and custom id equal the
        /// model's, ignoring case. It returns true only if that mirror is also connected, so appCad
        /// can be non-null while the result is false.
        /// </summary>
        public bool TryFindLoadedAppCad(ralveto.DataModels.Model model, out AppCadMirrorClient appCad) {
            appCad = FindApp<AppCadMirrorClient>(cadMirror =>
                string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase) && 
                string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase) && 
                string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));
            return appCad?.IsConnected ?? false;
        }

        public int Count(Func<AppCommon, bool> predicate) {
            lock (_locker)
                return apps.Count(predicate);
        }

        /// <summary>
        /// The master is a candidate too, if its type matches and it is connected.
        /// </summary>
        public AppCommon FindRunningApp(AppType type)
        {
            lock (_locker)
                return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
        }

        /// <summary>
        /// Walks apps in insertion order and returns the first one of type T that passes the
        /// predicate; a null predicate accepts any T, and no match gives null.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
                foreach (var app in apps)
                    if (app is T t)
                        if (predicate == null || predicate(t))
                            return t;
            return default;
        }

        public AppCommon FindApp(Func<AppClient, bool> predicate)
        {
            lock (_locker)
                return apps.FirstOrDefault(predicate);
        }

        /// <summary>
        /// A confirmed connection alone is not enough: the master must also know its share app.
        /// </summary>
        public bool IsConnected     { get { lock (_locker) return connected && appMaster?.appShare != null; } }
        public bool IsErrorConnect  { get { return error_connect; } }
        public string ErrorMessage  { get { return error_message; } }

        /// <summary>
        /// The configured timeout is multiplied by 1000 and split into 10 ms sleeps, so 30 gives
        /// 3000 polls, and a value of zero or less gives a single poll. Polling stops early once no
        /// attempt is pending and the client is either disconnected or has its share app. Before
        /// any Begin, both flags are false, so it returns false at once.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            var timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec) * 1000;
            var steps = timeout > 0 ? timeout / 10 : 1;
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
        /// Works like WaitConnect, but awaits instead of sleeping and stops early when the context
        /// is cancelled. Either way it returns the current IsConnected, which can be false.
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            var timeoutMs = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec) * 1000;
            var steps =  1;
            if (timeoutMs > 0)
                steps = timeoutMs / 10;
            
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
                try
                {
                    await Task.Delay(10, ctx.CancellationToken);
                }
                catch
                {
                    break; // on task cancel
                }
            }

            return IsConnected;
        }

        /// <summary>
        /// Reads appMap under _locker, like the other lookups.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            lock (_locker)
            {
                // Unknown ids and the master's own id both give null.
                appMap.TryGetValue(peer_id, out var res);
                return res;
            }
        }

        /// <summary>
        /// Keeping this method out of line lets Assembly.GetCallingAssembly return the assembly
        /// that called Init, so the services registered are that caller's.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            appMaster = _appMaster;
            // Without a factory, peers are built by NewAppMirror.
            _newAppMirror = newAppMirror ?? NewAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;

            // Only apps gets the master; appMap is left for mirrors.
            apps.Add(_appMaster);

            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// When the wait already reports a connection, the callback gets true and nothing else
        /// happens. Otherwise the router is asked to connect, or to start a new service when
        /// tryStartService is set, and the result is handled in the lambda.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            var tmCfg = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            if (WaitConnect(tmCfg))
            {
                onConnectedCallback?.Invoke(true);
                return;
            }
            
            Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");
            
            // These flags are set before the router is started so that concurrent waiters keep
            // polling rather than give up.
            lock (_locker)
            {
                wait_connect = true;
                error_connect = false;
            }

            // A successful result only sends the master connect message; connected becomes true
            // later, when router_OnInputMsg sees that message come back.
            router.StartConnectToDorviLinOrStartNew(tmCfg, tryStartService, (result) =>
            {
                var ok = result.Connected;
                lock (this)
                {
                    if (ok)
                    {
                        Log.Write("ServiceClient: Connecting...");
                        // environment is taken from the process's BELDELIN_CLIENT variable and is
                        // null when that variable is unset.
                        var response = new MsgConnect
                        {
                            config = appMaster.config,
                            connect = true,
                            master = true,
                            environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                        };
                        var responseMsg = new Router.Msg {
                            buf = MsgConnect.SerializeToBytes(response),
                            type = Router.Msg.Type.MsgConnect
                        };

                        if (onConnectedCallback != null) {
                            // Success is signalled only once a share app connects. The handler is
                            // subscribed before the request is written and removes itself so the
                            // callback fires once.
                            void OnConnected(AppClient app)
                            {
                                // A non-share app leaves the handler subscribed, so it keeps
                                // waiting for a share app.
                                if (app.config.type != AppType.Share) return;
                                appMaster.ActionOnConnected -= OnConnected;
                                onConnectedCallback?.Invoke(true);
                            }

                            appMaster.ActionOnConnected += OnConnected;
                        }

                        router.write(responseMsg);
                    } else {
                        // Clearing the flag lets WaitConnect stop polling, because connected is
                        // still false.
                        wait_connect = false;
                        Log.Write("ServiceClient: Not Connected");
                    }

                    // A failure while tryStartService is false leaves the earlier error flag and
                    // message unchanged; success clears the flag and copies the result's Error.
                    if (ok || tryStartService) {
                        error_connect = !ok;
                        error_message = result.Error;
                    }
                }
                       
                // false is reported here, outside the lock; true arrives later through
                // OnConnected.
                if (onConnectedCallback != null) {
                    if (!ok)
                        onConnectedCallback(false);
                }
            });
        }

        /// <summary>
        /// Only the flags are reset here; apps and appMap are cleared by router_OnDisconnect if the
        /// router raises it.
        /// </summary>
        public void End ()
        {
            lock (_locker) {
                connected = false;
                wait_connect = false;
            }
            router.Stop();
        }

        void router_OnDisconnect()
        {
            List<AppClient> listClients;
            lock (_locker)
            {
                connected = false;
                wait_connect = false;

                // The snapshot lets the notifications below run outside the lock while the live
                // lists return to holding only the master.
                listClients = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }
            try
            {
                // Every app is told about every app in the snapshot, itself included, so 3 apps
                // give 9 calls. If a handler throws, the remaining calls are skipped, but the
                // finally block still raises DorviLinDisconnected.
                foreach (var to in listClients)
                foreach (var from in listClients)
                    to.OnDisconnected(from);
            }
            finally
            {
                DorviLinDisconnected?.Invoke();
            }
        }

        void router_OnInputMsg(Router.Msg msg)
        {
            // All handling, including the app callbacks, runs while _locker is held.
            lock (_locker)
            {
                if (msg.type == Router.Msg.Type.MsgConnect)
                {
                    var response = MsgConnect.Deserialize(msg.buf);
                    // Only the first confirming master message is acted on: it stores the
                    // router-assigned id and tells the master about itself. Repeats and master
                    // disconnect messages are dropped.
                    if (response.master)
                        if (!connected && response.connect) {
                            Log.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = response.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                        else
                            return;
                    else
                    if (connected)
                        if (response.connect) {
                            // A repeated connect for an id that is already tracked is ignored.
                            if (!appMap.ContainsKey(response.router_id)) {
                                var newApp = _newAppMirror(response);
                                if (newApp != null) {
                                    apps.Add(newApp);
                                    appMap.Add(newApp.peer_id, newApp);
                                    // The master hears about the new app before its OnStart runs,
                                    // and an OnStart failure is logged, not rethrown.
                                    appMaster.OnConnected(newApp);
                                    try
                                    {
                                        newApp.OnStart();
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(e.ToString());
                                    }
                                }
                            }
                        } else {
                            // Unknown ids are ignored. The app is removed first, then it hears
                            // about its own disconnect, then every remaining app (master included)
                            // does, and only then does OnEnd run.
                            if (appMap.TryGetValue(response.router_id, out var app))
                            {
                                app.isConnected = false;
                                apps.Remove(app);
                                appMap.Remove(app.peer_id);
                                app.OnDisconnected(app);
                                foreach (var other in apps)
                                    other.OnDisconnected(app);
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
                else
                if (connected) {
                    // Other messages are handled only while connected; a destination that is
                    // neither the master nor a tracked mirror is dropped.
                    AppCommon dst;
                    if (msg.peer_id == appMaster.peer_id)
                        dst = appMaster;
                    else {
                        if (!appMap.TryGetValue((int)msg.peer_id, out var other))
                            return;
                        dst = other;
                    }

                    // The source must be a tracked mirror, so messages whose source id is the
                    // master's or unknown are dropped.
                    if (appMap.TryGetValue((int)msg.src_peer_id, out var src))
                        dst.OnInputMsg(src, msg);
                }
            }
        }

        /// <summary>
        /// A missing config or type gives null, so that peer is not tracked. The listed CAD types
        /// share AppCadMirrorClient, and any other type gets the plain AppMirrorClient.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect) {
            return msgConnect.config?.type switch {
                null => null,
                AppType.Share => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Console => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.CadViewer => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.CadEditor => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Cad
                or AppType.CadNavisWork
                or AppType.CadBentleyMicroStation
                or AppType.CadBentleyOpenRoads
                or AppType.CadBentleyOpenBuildings
                or AppType.CadBentleyOpenCities
                or AppType.CadBentleyOpenPlant
                or AppType.CadAutoShip
                or AppType.CadTricentis
                or AppType.CadTeklaStructures
                or AppType.CadRevit
                or AppType.CadDynamo
                or AppType.CadInventor
                or AppType.CadSap2000
                or AppType.CadRhino
                or AppType.CadBentleyStructural
                or AppType.CadMaxon
                or AppType.CadAutoCad
                or AppType.CadBentleyAdMechanica
                => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                _ => new AppMirrorClient(msgConnect.router_id, msgConnect.config)
            };
        }
    }
}
