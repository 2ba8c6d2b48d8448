/*
 * Keeps one process-wide registry of the apps reachable over a router connection: the local master
 * app plus a mirror client for each peer announced by a MsgConnect message. Init must run first;
 * it stores the master, picks the mirror factory and hooks the router's message and disconnect
 * events. Begin then waits for an existing connection or asks the router to connect or start the
 * service, and on success sends the master's own MsgConnect. router_OnInputMsg marks the client
 * connected when the service echoes that master message, adds and removes mirrors for other peers,
 * and routes every other message to its destination app. The apps list, the peer map and the
 * connection flags are read and changed under _locker, and the wait methods poll them every 10 ms.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using static ralveto.Utils;

namespace DorviLin
{
    public class ServiceClient
    {
        /// <summary>
        /// The parameter is contravariant, so a predicate written for a base type such as AppCommon
        /// can be passed to FindApp for any derived T.
        /// </summary>
        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

        /// <summary>
        /// Event which raises when DorviLin process disconnected
        /// </summary>
        public event Func<Task> DorviLinDisconnected;

        /// <summary>
        /// Singleton for ServiceClient instance
        /// </summary>
        public static ServiceClient Singleton { get; } = new ServiceClient();

        /// <summary>
        /// RouterClient instance
        /// </summary>
        public readonly RouterClient router = new RouterClient();

        /// <summary>
        /// AppMaster instance
        /// </summary>
        public AppMasterClient appMaster
        {
            get; private set;
        }

        /// <summary>
        /// Holds the master, added by Init and re-added after a disconnect, plus every live mirror;
        /// appMap indexes only the mirrors.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();

        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        /// <summary>
        /// connected becomes true only when the service echoes the master's connect message;
        /// wait_connect stays true from Begin's request until that echo, a failed attempt, End or a
        /// disconnect.
        /// </summary>
        private bool connected;
        private bool wait_connect;
        private bool error_connect;
        private string error_message;

        /// <summary>
        /// Mirror factory used for each newly announced peer; NewAppMirror unless Init was given
        /// another.
        /// </summary>
        Func<MsgConnect, AppMirrorClient> _newAppMirror;

        private readonly object _locker = new object();

        public bool TryFindLoadedAppCad(ralveto.DataModels.Model model, out AppCadMirrorClient appCad)
        {
            // Matches case-insensitively on the active document path, model name and custom id,
            // and takes the first match in list order.
            appCad = FindApp<AppCadMirrorClient>(cadMirror =>
                string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));

            // appCad is still returned when a match exists but is not connected; only the result
            // is false then.
            var isFound = appCad?.IsConnected ?? false;
            return isFound;
        }

        /// <summary>
        /// Count apps with condition
        /// </summary>
        /// <returns>number of apps for which predicate returns true</returns>
        public int Count(Func<AppCommon, bool> predicate)
        {
            // The predicate runs while the lock is held, so a slow predicate delays incoming
            // message handling.
            lock (_locker)
            {
                return apps.Count(predicate);
            }
        }

        /// <summary>
        /// Find first appCommon with app.type == type and app.isConnected == true
        /// </summary>
        /// <param name="type">AppType enum</param>
        /// <returns>AppCommon or null, if not found</returns>
        public AppCommon FindRunningApp(AppType type)
        {
            lock (_locker)
            {
                return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
            }
        }

        /// <summary>
        /// Find first appCommon: if predicate(app) return true
        /// </summary>
        /// <param name="predicate">lambda comparator</param>
        /// <returns>appCommon or null, if not found</returns>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                // Scans in insertion order, so the master is checked before any mirror when Init
                // has run on an empty list.
                foreach (var app in apps)
                {
                    if (app is T app_)
                    {
                        if (predicate == null || predicate(app_))
                        {
                            return app_;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Find first app: if predicate(app) return true
        /// </summary>
        /// <param name="predicate">lambda comparator</param>
        /// <returns>appCommon or null, if not found</returns>
        public AppCommon FindApp(Func<AppClient, bool> predicate)
        {
            lock (_locker)
            {
                return apps.FirstOrDefault(predicate);
            }
        }

        public bool IsConnected
        {
            // A confirmed router connection alone is not enough; appMaster.appShare must also be
            // set.
            get
            { lock (_locker) return connected && appMaster?.appShare != null; }
        }

        /// <summary>
        /// bool error_connect</summary>
        public bool IsErrorConnect
        {
            get { return error_connect; }
        }

        /// <summary>
        /// string error_message</summary>
        public string ErrorMessage
        {
            get { return error_message; }
        }

        /// <summary>
        /// Wait for connection for 30 seconds
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            // Polls every 10 ms: a 30 s timeout gives 30 * 1000 / 10 = 3000 polls, while a zero or
            // negative timeout gives a single poll.
            var timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            var steps = timeout > 0 ? timeout * 1000 / 10 : 1;
            for (var i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    // The wait ends early only when no request is pending and either nothing is
                    // connected, so nothing can arrive, or the share link is already present.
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

                // Sleeping outside the lock lets the router thread update the flags between polls.
                Thread.Sleep(10);
            }
            return IsConnected;
        }

        /// <summary>
        /// Wait for connection for 30 seconds
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(vim.AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            var timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            var steps = 1;
            if (timeout > 0)
            {
                // timeout * 100 is the same count as timeout * 1000 / 10, e.g. 30 s gives 3000
                // polls of 10 ms.
                steps = timeout * 100;//1000 / 10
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
                    // A cancelled token makes Task.Delay throw; the catch just ends the loop and
                    // the current IsConnected is still returned.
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
            lock (_locker)
            {
                // An unknown peer id yields null.
                appMap.TryGetValue(peer_id, out var app);
                return app;
            }
        }


        /// <summary>
        /// Without inlining, GetCallingAssembly below reports the assembly that called Init, not
        /// one that Init was inlined into.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = _appMaster;
            _newAppMirror = (newAppMirror == null) ? NewAppMirror : newAppMirror;
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            this.apps.Add(_appMaster);
            // Registers the RPC services found in the caller's assembly, not in this one.
            RPC.RegisterServices(System.Reflection.Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Method that tries connect to service, if it isn't tryStartService=false, and timeout - starts service
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            var timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // Already connected: success is reported at once and no new connection is started.
            if (WaitConnect(timeout))
            {
                onConnectedCallback?.Invoke(true);
                return;
            }

            Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");

            lock (_locker)
            {
                // Marking the wait as pending first keeps concurrent WaitConnect callers polling
                // instead of quitting because connected is still false.
                wait_connect = true;
                error_connect = false;
            }

            // The callback runs once the router reports whether it reached the service or started
            // a new one.
            router.StartConnectToDorviLinOrStartNew(timeout, tryStartService, result =>
            {
                var connected = result.Connected;

                lock (this)
                {
                    if (connected)
                    {
                        Log.Write("ServiceClient: Connecting...");
                        // master = true marks this as the local master's announcement; the
                        // service's echo of it is what sets connected in router_OnInputMsg.
                        var msg1 = new MsgConnect()
                        {
                            config = this.appMaster.config,
                            connect = true,
                            master = true
                        };

                        //it is required for automation test in dorvilin process, to quit with correct exit code
                        var envClient = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process);
                        msg1.environment = envClient;

                        var msg2 = new Router.Msg()
                        {
                            buf = MsgConnect.SerializeToBytes(msg1),
                            type = Router.Msg.Type.MsgConnect
                        };

                        if (onConnectedCallback != null)
                        {
                            // Success is reported only when a Share app connects later, not when
                            // the router connects. The handler is subscribed before the request is
                            // written and removes itself after the first Share.
                            appMaster.ActionOnConnected += OnConnected;

                            void OnConnected(AppClient app)
                            {
                                if (app.config.type == AppType.Share)
                                {
                                    appMaster.ActionOnConnected -= OnConnected;
                                    onConnectedCallback?.Invoke(true);
                                }
                            }
                        }

                        // Sent only after the Share handler is subscribed, so a Share connection
                        // that follows quickly is not missed.
                        router.write(msg2);
                    }
                    else
                    {
                        // Clearing the pending flag lets waiting callers stop polling right away.
                        this.wait_connect = false;
                        Log.Write("ServiceClient: Not Connected");
                    }

                    // A failure with tryStartService false leaves error_connect as reset above and
                    // keeps the previous error message.
                    if (connected || tryStartService)
                    {
                        error_connect = !connected;
                        error_message = result.Error;
                    }
                }

                if (onConnectedCallback != null)
                {
                    if (!connected)
                    {
                        // Failure is reported right away, outside the lock; success comes only
                        // through OnConnected.
                        onConnectedCallback.Invoke(false);
                    }
                }
            });
        }

        public void End()
        {
            // Only the flags are reset here; the apps list and peer map are left as they are.
            lock (_locker)
            {
                this.connected = false;
                this.wait_connect = false;
            }
            router.Stop();
        }

        private void router_OnDisconnect()
        {
            List<AppClient> list;
            lock (_locker)
            {
                this.connected = false;
                this.wait_connect = false;

                // A snapshot is taken and the registry reset to the master alone, so the
                // notifications below run outside the lock on the old set.
                list = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }
            try
            {
                // Every app in the snapshot is told about every app, itself and the master
                // included: three apps give nine OnDisconnected calls.
                foreach (var app in list)
                {
                    foreach (var app2 in list)
                    {
                        app.OnDisconnected(app2);
                    }
                }
            }
            finally
            {
                // Raised even if a notification throws; the returned Task is not awaited.
                DorviLinDisconnected?.Invoke();
            }
        }

        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (_locker)
            {
                if (msg.type == Router.Msg.Type.MsgConnect)
                {
                    var msg_connect = MsgConnect.Deserialize(msg.buf);

                    // Only the first connect echo received while disconnected counts; it gives the
                    // master its router-assigned peer id.
                    if (msg_connect.master)
                    {
                        if (this.connected == false && msg_connect.connect == true)
                        {
                            Log.Write("ServiceClient: Connected");
                            this.connected = true;
                            this.wait_connect = false;
                            this.appMaster.peer_id = msg_connect.router_id;
                            this.appMaster.OnConnected(this.appMaster);
                        }
                    }
                    else if (this.connected)
                    {
                        if (msg_connect.connect)
                        {
                            //new client
                            if (!this.appMap.ContainsKey(msg_connect.router_id))
                            {
                                var mapp = this._newAppMirror(msg_connect);
                                if (mapp != null)
                                {
                                    //process
                                    this.apps.Add(mapp);
                                    this.appMap.Add(mapp.peer_id, mapp);
                                    // The master learns of the peer before the mirror's OnStart
                                    // runs; OnStart errors are only logged, so one failing mirror
                                    // does not stop message handling.
                                    this.appMaster.OnConnected(mapp);

                                    try
                                    {
                                        mapp.OnStart();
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

                            // An unknown peer's disconnect is ignored; a known one is removed,
                            // then the mirror itself and every remaining app are notified before
                            // OnEnd.
                            if (this.appMap.TryGetValue(msg_connect.router_id, out var mapp))
                            {
                                //Disconnect app by peer_id
                                mapp.isConnected = false;
                                this.apps.Remove(mapp);
                                this.appMap.Remove(mapp.peer_id);

                                mapp.OnDisconnected(mapp);

                                foreach (var app in this.apps)
                                {
                                    app.OnDisconnected(mapp);
                                }

                                try
                                {
                                    mapp.OnEnd();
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
                {//входящее сообщение пришло от кого-то и сервер подтвердил, что мы тоже подключены
                    AppCommon dst;
                    // The destination is the master when the peer id matches its own, otherwise a
                    // known mirror; a message for an unknown peer is dropped.
                    if (msg.peer_id == this.appMaster.peer_id)
                    {
                        dst = this.appMaster;
                    }
                    else
                    {
                        if (!appMap.TryGetValue((int)msg.peer_id, out var dst_))
                        {
                            return;
                        }
                        dst = dst_;
                    }
                    // The source must also be a known mirror, so messages whose source is not in
                    // appMap, including the master's own id, are not delivered.
                    if (appMap.TryGetValue((int)msg.src_peer_id, out var src))
                    {
                        dst.OnInputMsg(src, msg);
                    }
                }
            }
        }

        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            // A missing config or type yields null, which the caller skips; each listed CAD type
            // gets an AppCadMirrorClient and any other type a plain AppMirrorClient.
            switch (msgConnect.config?.type)
            {
                case null: return null;
                case AppType.Share: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Console: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Editor: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Viewer: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                // The versioned CAD names of this copy stand for one AppType value per host.
                case AppType.Autocad:
                case AppType.Archicad:
                case AppType.Navisworks:
                case AppType.NavisworksClashes:
                case AppType.Revit:
                case AppType.Tekla:
                    return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                default:
                    return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
            }
        }

    }
}
