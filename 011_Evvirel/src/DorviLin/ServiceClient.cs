/*
 * Keeps a process-wide connection to a router, with one master app for this process and a mirror
 * object for each other app the router reports, and passes incoming messages between them. Init
 * must run first to set the master, the mirror factory and the router handlers. Begin then
 * connects and sends a connect request, and router_OnInputMsg turns the router's connect,
 * disconnect and data messages into app callbacks. The connected and wait_connect flags, the apps
 * list and appMap are shared across threads and guarded by _locker, and router_OnDisconnect resets
 * them so they hold only the master.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;
using ralveto;
using ralveto.DataModels;
using static ralveto.Utils;

namespace DorviLin
{
    public class ServiceClient
    {
        public static ServiceClient Singleton { get; } = new ServiceClient();

        public readonly RouterClient router = new RouterClient();

        /// <summary>
        /// connected becomes true when the router acknowledges the master's connect message.
        /// wait_connect is true from the start of Begin until that acknowledgement, a failed link,
        /// End or a disconnect.
        /// </summary>
        bool connected = false, wait_connect = false;
        bool error_connect = false;
        string error_message = null;

        /// <summary>
        /// Holds the master plus every connected mirror, while appMap indexes only the mirrors, by
        /// peer id.
        /// </summary>
        readonly List<AppClient> apps = new List<AppClient>();

        public AppMasterClient appMaster { get; private set; } = null;

        public event Func<Task> DorviLinDisconnected;

        /// <summary>
        /// A mirror matches when its active document, model name and custom id all equal the
        /// model's, ignoring case. appCad is set to the first match even when that mirror is
        /// disconnected, but the result is true only for a connected one.
        /// </summary>
        public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad)
        {
            appCad = FindApp<AppCadMirrorClient>(
                (cadMirror) => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase)
            );

            return appCad?.IsConnected == true;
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
        /// Returns the first app in insertion order that is of type T and passes the predicate. A
        /// null predicate accepts any T, and no match gives null. The predicate runs while _locker
        /// is held.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                foreach (var app in apps)
                {
                    if (app is T t)
                    {
                        if (predicate == null || predicate.Invoke(t))
                        {
                            return t;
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

        public bool IsConnected
        {
            get
            {
                lock (_locker)
                {
                    // Being connected needs both the router acknowledgement and a share app
                    // reference on the master.
                    return connected && appMaster?.appShare != null;
                }
            }
        }

        public bool IsErrorConnect
        {
            get
            {
                return error_connect;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return error_message;
            }
        }

        /// <summary>
        /// Polls every 10 ms: a 30 s timeout gives 30 * 1000 / 10 = 3000 checks, and a timeout of
        /// zero or less gives one check. Polling stops early once no connect is pending and either
        /// no link exists or the share app is known; otherwise it keeps waiting for the share app
        /// until time runs out.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            var timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = timeout > 0 ? (timeout * 1000 / 10) : 1;

            for (int n = 0; n < steps; n++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected) break;
                        if (appMaster?.appShare != null) break;
                    }
                }
                Thread.Sleep(10);
            }

            return IsConnected;
        }

        /// <summary>
        /// Uses the same polling as WaitConnect, 100 checks per second of timeout, but awaits
        /// instead of sleeping. It stops once the context's token is cancelled, because the
        /// cancelled delay throws and the catch ends the loop.
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(Context ctx, int defaultTimeoutSec = 30)
        {
            var timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = 1;
            if (timeout > 0)
            {
                steps = timeout * 100;
            }

            for (int n = 0; n < steps; n++)
            {
                lock (_locker)
                {
                    if (!wait_connect)
                    {
                        if (!connected) break;
                        if (appMaster?.appShare != null) break;
                    }
                }

                if (ctx.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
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
                AppMirrorClient app;
                appMap.TryGetValue(peer_id, out app);
                return app;
            }
        }

        /// <summary>
        /// NoInlining keeps Init in its own frame, so GetCallingAssembly returns the assembly that
        /// called Init for RPC registration.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            appMaster = _appMaster;
            // Without a factory, NewAppMirror builds the mirrors by app type.
            _newAppMirror = newAppMirror ?? NewAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;

            apps.Add(_appMaster); // add master node to collection

            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }

        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

        /// <summary>
        /// If a connection is already there within the timeout, the callback gets true at once and
        /// nothing else happens. Otherwise the router connects, starting the service when
        /// tryStartService is set, and on success the master's connect request is written. The
        /// callback then gets true when the first share app connects, or false straight after a
        /// failed link.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            int timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            if (WaitConnect(timeout))
            {
                onConnectedCallback?.Invoke(true);
            }
            else
            {
                Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");

                lock (_locker)
                {
                    wait_connect = true;
                    error_connect = false;
                }

                router.StartConnectToDorviLinOrStartNew(timeout, tryStartService, new Action<RouterClient.ConnectionResult>((result) =>
                {
                    bool connString = result.Connected;
                    lock (this)
                    {
                        if (connString)
                        {
                            Log.Write("ServiceClient: Connecting...");

                            // master = true marks this as the process's own registration, and the
                            // router's reply carrying the same flag is what sets connected in
                            // router_OnInputMsg.
                            var msg = new MsgConnect
                            {
                                config = appMaster.config,
                                connect = true,
                                master = true,
                                environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                            };

                            // Tagged with ConnectMsgType so that the receiving side parses it as a
                            // MsgConnect.
                            var wmsg = new Router.Msg
                            {
                                buf = MsgConnect.SerializeToBytes(msg),
                                type = ConnectMsgType
                            };

                            if (onConnectedCallback != null)
                            {
                                // Success is reported only when the share app connects, not when
                                // the router link comes up. The handler is subscribed before the
                                // request is written and removes itself after the first SHARE app.
                                appMaster.ActionOnConnected += AppMaster_ActionOnConnected;

                                void AppMaster_ActionOnConnected(AppClient app)
                                {
                                    if (app.config.type == AppType.SHARE)
                                    {
                                        appMaster.ActionOnConnected -= AppMaster_ActionOnConnected;

                                        onConnectedCallback?.Invoke(true);
                                    }
                                }
                            }

                            router.write(wmsg);
                        }
                        else
                        {
                            wait_connect = false;
                            Log.Write("ServiceClient: Not Connected");
                        }

                        // A failed attempt that does not start the service leaves error_connect
                        // false, as Begin cleared it, and keeps the old message.
                        if (connString || tryStartService)
                        {
                            error_connect = !connString;
                            error_message = result.Error;
                        }
                    }

                    // Runs after the lock is released, so the false callback is not called while
                    // the lock is held.
                    if (onConnectedCallback != null)
                    {
                        if (!connString)
                        {
                            onConnectedCallback(false);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// The flags are cleared before Stop so that pollers see no pending connect.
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
        /// Resets state under the lock and sends notifications outside it. Each app from the
        /// snapshot hears about every app, itself included, so a master and two mirrors give nine
        /// OnDisconnected calls. finally raises DorviLinDisconnected even when a handler throws,
        /// and the returned task is not awaited.
        /// </summary>
        void router_OnDisconnect()
        {
            List<AppClient> allApps;

            lock (_locker)
            {
                connected = false;
                wait_connect = false;
                allApps = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster); // keep master node in collection
                appMap.Clear();
            }

            try
            {
                foreach (var x in allApps)
                {
                    foreach (var y in allApps)
                    {
                        x.OnDisconnected(y);
                    }
                }
            }
            finally
            {
                DorviLinDisconnected?.Invoke();
            }
        }

        void router_OnInputMsg(Router.Msg msg)
        {
            // The whole handler runs under _locker, so every app callback below runs with the lock
            // held and sees a consistent apps list and map.
            lock (_locker)
            {
                if (msg.type == ConnectMsgType)
                {
                    var m = MsgConnect.Deserialize(msg.buf);

                    if (m.master)
                    {
                        // For the master reply, only the first acknowledgement while not connected
                        // takes effect, and it gives the master its router id as peer_id.
                        if (!connected && m.connect) // client connecting
                        {
                            Log.Write("ServiceClient: Connected");

                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = m.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else if (connected)
                    {
                        if (m.connect)
                        {
                            // do not reconnect apps after reconnect to service
                            if (!appMap.ContainsKey(m.router_id))
                            {
                                // The factory may return null, which leaves the peer unregistered,
                                // so its later messages are dropped.
                                var app = _newAppMirror(m);
                                if (app != null)
                                {
                                    apps.Add(app);
                                    appMap.Add(app.peer_id, app);
                                    appMaster.OnConnected(app);

                                    try
                                    {
                                        // OnStart errors are logged, not rethrown, so message
                                        // handling goes on and the app stays registered.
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
                            AppMirrorClient app;
                            if (appMap.TryGetValue(m.router_id, out app))
                            {
                                // remove app

                                app.isConnected = false; // PATCH: delay removed app from client (enable endpoints)

                                // The app is removed from both collections before the
                                // notifications. The loop therefore reaches the master and the
                                // other mirrors but not the leaving app, which is told once
                                // directly.
                                apps.Remove(app);
                                appMap.Remove(app.peer_id);

                                // notify by disconnect

                                app.OnDisconnected(app);
                                foreach (var x in apps)
                                {
                                    x.OnDisconnected(app);
                                }

                                // notify by end

                                try
                                {
                                    // OnEnd runs last, and any exception it throws is logged.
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
                else if (connected)
                {
                    // PATCH: get dst app not from apps, but from map, because there is possible to delay
                    // disconnect event in case networks data transfer, because apps will be removed after
                    // disconnect event from service, but disconnect event from client (and he free memory)
                    // can be executed after remove all apps.

                    AppCommon dst;
                    // Messages addressed to the master's peer id go to the master; any other
                    // target must be in appMap, or the message is dropped.
                    if (msg.peer_id == appMaster.peer_id)
                    {
                        dst = appMaster;
                    }
                    else
                    {
                        AppMirrorClient _dst;
                        if (!appMap.TryGetValue((int)msg.peer_id, out _dst))
                        {
                            return;
                        }
                        dst = _dst;
                    }

                    AppMirrorClient src;
                    // The source must be a known mirror. The master is not in appMap, so messages
                    // that carry its id as source are dropped too.
                    if (appMap.TryGetValue((int)msg.src_peer_id, out src))
                    {
                        dst.OnInputMsg(src, msg);
                    }
                }
            }
        }

        /// <summary>
        /// This type tag marks connect and disconnect messages on the router, and every other type
        /// is treated as data.
        /// </summary>
        private const sbyte ConnectMsgType = 63;

        private readonly object _locker = new object();
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        private Func<MsgConnect, AppMirrorClient> _newAppMirror = null;
        /// <summary>
        /// Picks the mirror class from the config type. A null config or an unlisted type gives a
        /// plain AppMirrorClient, built with the message's router id.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            switch (msgConnect.config?.type)
            {
                case AppType.SHARE: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.CONSOLE: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.VIEWER: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.EDITOR: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.CAD: return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                default: return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
            }
        }
    }
}
