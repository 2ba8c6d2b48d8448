/*
 * Keeps this process's connection to the DorviLin router and a registry of the other applications
 * connected through it. Init stores the master app and mirror factory and subscribes to router
 * events. Begin starts the transport and, once it is up, sends a master Connect message.
 * router_OnInputMsg then sets connected on the master reply, adds or removes mirrors when other
 * peers announce themselves, and routes all other messages to the addressed app. The shared state
 * (apps, appMap, connected, wait_connect) is guarded by _locker, and the WaitConnect methods poll
 * it until the client is ready, the attempt ends or time runs out.
 */
using amazon.lib;
using vim;
using DorviLinRpc.ServiceShare;
using Service.Common;
using ralveto;
using vim.Rpc;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
namespace DorviLin
{
    public class ServiceClient
    {
        /// <summary>
        /// Transport to the router; its input and disconnect events are wired to this class in
        /// Init, and Begin starts it.
        /// </summary>
        public readonly RouterClient router = new RouterClient();

        /// <summary>
        /// Every known app in arrival order with the master first, so FindApp and FindRunningApp
        /// return the master whenever it fits the query.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();
        /// <summary>
        /// Holds mirrors only, keyed by peer id; the master is never added, so lookups by peer id
        /// see only remote apps.
        /// </summary>
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        /// <summary>
        /// Guards apps, appMap, connected and wait_connect; router callbacks and the public queries
        /// all take it.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Set when the router answers the master Connect message; cleared by End and on
        /// disconnect.
        /// </summary>
        private bool connected;
        /// <summary>
        /// True from Begin until the master reply arrives or the transport attempt fails; while it
        /// is set the wait loops keep polling.
        /// </summary>
        private bool wait_connect;

        /// <summary>
        /// Becomes true only for a failed attempt made with tryStartService; ErrorMessage then
        /// holds the router's error text.
        /// </summary>
        private bool error_connect;
        private string error_message;

        /// <summary>
        /// Событие вызывается после отключения <see cref="ServiceClient"/> от DorviLin (IsConnected = false)
        /// Может вызываться в потоке приёмника или вызывающего потока.
        /// </summary>
        public event Func<Task> DorviLinDisconnected;
        //---------
        static ServiceClient()
        {
            // Created eagerly, but unusable until Init supplies the master and subscribes the
            // router handlers.
            Singleton = new ServiceClient();
        }
        public ServiceClient()
        {
        }

        /// <summary>
        /// Builds mirrors for remote apps; Init falls back to NewAppMirror when no factory is
        /// given.
        /// </summary>
        private Func<MsgConnect, AppMirrorClient> _newAppMirror;

        public static ServiceClient Singleton { get; }
        public AppMasterClient appMaster { get; private set; }

        /// <summary>
        /// Returns true only if a CAD mirror with the same active document, model name and custom
        /// id (compared case-insensitively) exists and is connected; appCad is still set to a match
        /// that has disconnected, and is null when nothing matches.
        /// </summary>
        public bool TryFindLoadedAppCad(ralveto.DataModels.Model model, out AppCadMirrorClient appCad)
        {
            appCad = FindApp<AppCadMirrorClient>(cadMirror =>
            {
                return string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase);
            });
            return appCad?.IsConnected ?? false;
        }

        /// <summary>
        /// Counts under _locker, so the result reflects one consistent view of apps, including the
        /// master.
        /// </summary>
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
                // Only connected apps qualify; a matching mirror that has disconnected is skipped.
                return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
            }
        }

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

        /// <summary>
        /// Walks apps in order and returns the first entry of type T that passes the predicate;
        /// with no predicate that is simply the first T, and null when there is none.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                foreach (AppClient app in apps)
                {
                    if (app is T tApp)
                    {
                        if (predicate == null || predicate(tApp))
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
                // The predicate runs under _locker; null is returned when no app matches.
                return apps.FirstOrDefault(app => predicate(app));
            }
        }

        /// <summary>
        /// connected only means the router answered the master; appMaster.appShare must also be
        /// non-null before the client counts as ready.
        /// </summary>
        public bool IsConnected { get { lock (_locker) { return connected && (appMaster?.appShare != null); } } }
        public bool IsErrorConnect { get { return error_connect; } }
        public string ErrorMessage { get { return error_message; } }

        /// <summary>
        /// Blocks the calling thread, polling every 10 ms. It returns early when no attempt is
        /// pending and the client is disconnected (so at once before Begin or after End), or when
        /// the client is ready; otherwise it runs out the timeout and returns IsConnected.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            int steps = 1;
            if (timeoutSec > 0)
            {
                // Number of 10 ms polls: a 30 s timeout gives 30 * 1000 / 10 = 3000 iterations,
                // while a zero or negative timeout leaves a single check.
                steps = (timeoutSec * 1000) / 10;
            }

            for (int i = 0; i < steps; i++)
            {
                lock (_locker)
                {
                    // While wait_connect is set neither exit applies and the loop keeps waiting.
                    if (!wait_connect)
                    {
                        if (!connected)
                        {
                            break;
                        }

                        // Connected and ready; while appShare is still null the loop keeps
                        // polling.
                        if (appMaster?.appShare != null)
                        {
                            break;
                        }
                    }
                }

                Thread.Sleep(10);
            }

            return IsConnected;
        }

        /// <summary>
        /// Same exit rules as WaitConnect, but waits with Task.Delay so the thread is not blocked,
        /// and also stops when the context's token is cancelled; in every case it returns the
        /// current IsConnected instead of throwing.
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            int steps = 1;
            if (timeoutSec > 0)
            {
                steps = (timeoutSec * 1000) / 10;
            }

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
                    // A cancelled delay throws; the catch turns that into a normal exit from the
                    // loop.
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
            AppMirrorClient app;
            lock (_locker)
            {
                appMap.TryGetValue(peer_id, out app);
            }
            return app;
        }

        /// <summary>
        /// NoInlining keeps Init as its own frame, so Assembly.GetCallingAssembly reports the
        /// assembly that called Init, whose RPC services are then registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            // Must run before Begin: the connection callback and the message handler read
            // appMaster and _newAppMirror.
            appMaster = _appMaster;
            _newAppMirror = newAppMirror ?? NewAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;

            // The master is the first entry in apps, also after a disconnect.
            apps.Add(_appMaster);

            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Начать подключение к DorviLin (в новом потоке).
        /// Потом можно ждать подключения с помощью <see cref="ServiceClient.WaitConnect"/> или <see cref="ServiceClient.WaitConnectAsync"/>
        /// или по событию <see cref="AppMaster.ActionOnConnected"/>
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
        {
            // The resolved timeout is used both for the initial wait and for the router's connect
            // attempt.
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            // When a connection already exists, the callback reports success at once and no new
            // attempt starts; for a fresh client WaitConnect returns false immediately because
            // nothing is pending, so the code goes straight to connecting.
            if (WaitConnect(timeoutSec))
            {
                onConnectedCallback?.Invoke(true);
            }
            else
            {
                Log.Write("ServiceClient: Start Connecting..., tryStartService = " + tryStartService);

                lock (_locker)
                {
                    // Marks the attempt pending before the router starts, so a concurrent
                    // WaitConnect keeps polling instead of returning false.
                    wait_connect = true;
                    error_connect = false;
                }

                // Called by the router with the transport outcome. On success it sends the master
                // Connect message, whose reply sets connected in router_OnInputMsg; on failure it
                // ends the attempt and reports false.
                void _ConnectionResult(RouterClient.ConnectionResult result)
                {
                    bool isConnected = result.Connected;
                    lock (this)
                    {
                        if (isConnected)
                        {
                            Log.Write("ServiceClient: Connecting...");
                            // Выполняем запуск и подключение

                            var msg_connect = new MsgConnect()
                            {
                                config = appMaster.config,
                                connect = true,
                                master = true,
                                environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT")
                            };

                            // Wraps the serialized MsgConnect in a MSG.Connect frame; it carries
                            // the master's config and the BELDELIN_CLIENT environment value, which
                            // is null when that variable is unset.
                            var msg = new Router.Msg
                            {
                                buf = MsgConnect.SerializeToBytes(msg_connect),
                                type = MSG.Connect
                            };

                            if (onConnectedCallback != null)
                            {
                                // A transport connection alone is not enough. Success is reported
                                // only after the share peer connects; the handler is subscribed
                                // before the request is written and removes itself after the
                                // first such peer so the callback fires once.
                                appMaster.ActionOnConnected += ConnectionResult_ActionOnConnected;

                                void ConnectionResult_ActionOnConnected(AppClient app)
                                {
                                    if (app.config.type == AppType.Share)
                                    {
                                        appMaster.ActionOnConnected -= ConnectionResult_ActionOnConnected;
                                        onConnectedCallback?.Invoke(true);
                                    }
                                }
                            }

                            router.write(msg);
                        }
                        else
                        {
                            // Clearing wait_connect lets pending WaitConnect calls stop at their
                            // next poll with false.
                            wait_connect = false;
                            Log.Write("ServiceClient: Not Connected");
                        }

                        // Error state is recorded on success, or on failure only when a service
                        // start was requested; a failed plain connect leaves error_connect false,
                        // as Begin set it.
                        if (isConnected || tryStartService)
                        {
                            error_connect = !isConnected;
                            error_message = result.Error;
                        }
                    }

                    // The failure callback runs after the lock is released; success is reported
                    // only through the ActionOnConnected handler above.
                    if (onConnectedCallback != null)
                    {
                        if (!isConnected)
                        {
                            onConnectedCallback?.Invoke(false);
                        }
                    }
                }

                // The outcome is delivered through _ConnectionResult.
                router.StartConnectToDorviLinOrStartNew(timeoutSec, tryStartService, _ConnectionResult);
            }
        }

        /// <summary>
        /// Flags are cleared first so that waiters stop at their next poll, then the router is
        /// stopped.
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
        /// Resets the registry to master-only under the lock, then notifies from a snapshot taken
        /// before the reset, outside the lock.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> _apps;
            lock (_locker)
            {
                connected = false;
                wait_connect = false;
                _apps = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }

            try
            {
                // Перебираем все копии апп.
                foreach (AppClient app in _apps)
                {
                    // Всем остальным посылаем сообщение "Мы (app) отключились"
                    foreach (AppClient other in _apps)
                    {
                        // Every pair is notified, each app also about itself: with the master and
                        // two mirrors that is 3 x 3 = 9 calls.
                        app.OnDisconnected(other);
                    }
                }
            }
            finally
            {
                // Raised in finally, so subscribers hear of the disconnect even when an
                // OnDisconnected handler throws.
                DorviLinDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// The whole body runs under _locker, so each OnConnected, OnStart, OnDisconnected, OnEnd
        /// and OnInputMsg call below happens while the lock is held.
        /// </summary>
        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (_locker)
            {
                if (msg.type == MSG.Connect)
                {
                    MsgConnect msg_connect = MsgConnect.Deserialize(msg.buf);
                    // A master message is the router's reply to this client's own Connect request.
                    if (msg_connect.master)
                    {
                        // Отклик от DorviLin !
                        if (!connected && msg_connect.connect)
                        {
                            Log.Write("ServiceClient: Connected");
                            // позволяем мастеру общаться через роутер
                            connected = true;
                            wait_connect = false;
                            // The router-assigned id becomes the master's peer id, which incoming
                            // messages are matched against.
                            appMaster.peer_id = msg_connect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else
                    {
                        // Announcements from other apps are ignored until the master handshake has
                        // completed.
                        if (connected)
                        {
                            // приложение (запущенное перед нами)
                            if (msg_connect.connect)
                            {
                                // A repeated connect announcement for a router id already known is
                                // ignored.
                                if (!appMap.ContainsKey(msg_connect.router_id))
                                {
                                    AppMirrorClient app = _newAppMirror(msg_connect);
                                    // A null from the factory, for example for a config without a
                                    // type, means the peer is not tracked.
                                    if (app != null)
                                    {
                                        // Подготовливаем копию запущенной апп
                                        // (в копии сидит оригинал апп)
                                        // ищем родителя....
                                        apps.Add(app);
                                        // Keyed by app.peer_id, which NewAppMirror sets from the
                                        // same router id checked above.
                                        appMap.Add(app.peer_id, app);
                                        appMaster.OnConnected(app);
                                        // An exception from OnStart is logged so it does not
                                        // escape the router callback; the mirror stays registered.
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
                                AppMirrorClient app;
                                if (appMap.TryGetValue(msg_connect.router_id, out app))
                                {
                                    // Removed before the loop below, so the remaining apps are
                                    // told about it while the mirror itself receives
                                    // OnDisconnected exactly once.
                                    app.isConnected = false;
                                    apps.Remove(app);
                                    appMap.Remove(app.peer_id);
                                    app.OnDisconnected(app);
                                    foreach (AppClient other in apps)
                                    {
                                        other.OnDisconnected(app);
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
                }
                else
                {
                    if (connected)
                    {
                        // Сообщения
                        AppCommon app;
                        // peer_id names the destination: the master or a registered mirror;
                        // messages for an unknown peer are dropped.
                        if (msg.peer_id == appMaster.peer_id)
                        {
                            app = appMaster;
                        }
                        else
                        {
                            if (!appMap.TryGetValue((int)msg.peer_id, out var appMirror))
                            {
                                return;
                            }
                            app = appMirror;
                        }

                        // The sender must be a registered mirror; since the master is never in
                        // appMap, messages whose source is the master or an unknown peer are
                        // dropped.
                        if (appMap.TryGetValue((int)msg.src_peer_id, out var other))
                        {
                            app.OnInputMsg(other, msg);
                        }
                    }
                }
            }
        }
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member

        #region New App Creation

        /// <summary>
        /// Maps the peer's config type to a mirror class: no config or no type gives null, which
        /// router_OnInputMsg skips; the CAD, storage and API types below share AppCadMirrorClient,
        /// which TryFindLoadedAppCad searches; any other type gets a plain AppMirrorClient.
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
                case AppType.AutocadGcad7:
                case AppType.Autocad2015:
                case AppType.Autocad2016:
                case AppType.Autocad2017:
                case AppType.Autocad2018:
                case AppType.Autocad2019:
                case AppType.Autocad2020:
                case AppType.Autocad2021:
                case AppType.Autocad2022:
                case AppType.Autocad2023:
                case AppType.Autocad2024:
                case AppType.Autocad2025:
                case AppType.Autocad2026:
                case AppType.MicroStation:
                case AppType.MicroStationPlugin:
                case AppType.TeklaOpenApi:
                case AppType.TeklaExportApi:
                case AppType.Sketchup:
                case AppType.sketchupnew:
                case AppType.Tekla2019:
                case AppType.Tekla2020:
                case AppType.Tekla2021:
                case AppType.Tekla2022:
                case AppType.Tekla2023:
                case AppType.Tekla2024:
                case AppType.Tekla2025:
                case AppType.Revit2015:
                case AppType.Revit2016:
                case AppType.Revit2017:
                case AppType.Revit2018:
                case AppType.Revit2019:
                case AppType.Revit2020:
                case AppType.Revit2021:
                case AppType.Revit2022:
                case AppType.Revit2023:
                case AppType.Revit2024:
                case AppType.Revit2025:
                case AppType.Revit2026:
                case AppType.Navisworks:
                case AppType.Storage:
                case AppType.Api:
                    return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                default:
                    return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
            }
        }
        #endregion
    }
}
