/*
 * Tracks which peer applications are reachable through the router and keeps a thread-safe registry
 * of them for the rest of the program. Init registers the local master app and the factory for
 * peer mirrors, and Begin then starts the router connection and sends a master connect request.
 * router_OnInputMsg turns incoming connect and disconnect messages into mirror objects in the
 * shared apps list and appMap, and routes every other message to its destination app. WaitConnect
 * and WaitConnectAsync poll the connected, wait_connect and appShare state under _locker until the
 * handshake settles. router_OnDisconnect resets everything except the master.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.DataModels;
using vim;
using static ralveto.Utils;

namespace DorviLin
{
    public class ServiceClient
    {
        /// <summary>
        /// Raised after every registered app has been told about the router disconnect, even if one
        /// of those notifications throws.
        /// </summary>
        public event Func<Task> DorviLinDisconnected;

        public static ServiceClient Singleton { get; } = new ServiceClient();

        public readonly RouterClient router = new RouterClient();
        public AppMasterClient appMaster { get; private set; }

        /// <summary>
        /// Matches on active document, model name and custom id, all compared case-insensitively.
        /// It returns true only when a match exists and is connected, so appCad can be non-null
        /// while the result is false.
        /// </summary>
        public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad) {
            appCad = FindApp<AppCadMirrorClient>(
                cadMirror => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase)
            );
            return appCad?.IsConnected ?? false;
        }

        public int Count(Func<AppCommon, bool> predicate) {
            lock (_locker) return apps.Count(predicate);
        }

        /// <summary>
        /// Returns the first connected app of the given type in list order, or null.
        /// </summary>
        public AppCommon FindRunningApp(AppType type) {
            lock (_locker) return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
        }

        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

        /// <summary>
        /// Scans apps in insertion order, so the master, which Init adds first, is checked before
        /// any mirror. A null predicate returns the first app of type T.
        /// </summary>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon {
            lock (_locker) {
                foreach (var app in apps) {
                    if (app is T t) {
                        if (predicate?.Invoke(t) ?? true)
                            return t;
                    }
                }

                return null;
            }
        }

        public AppCommon FindApp(Func<AppClient, bool> predicate) {
            lock (_locker) {
                return apps.FirstOrDefault(predicate);
            }
        }

        /// <summary>
        /// Requires both the master handshake and a non-null appShare on the master, so a router
        /// link alone does not count as connected.
        /// </summary>
        public bool IsConnected {
            get {
                lock (_locker) {
                    return connected && appMaster?.appShare != null;
                }
            }
        }

        bool connected;
        bool wait_connect;
        bool error_connect;
        string error_message;

        public bool IsErrorConnect {
            get { return error_connect; }
        }
        public string ErrorMessage {
            get { return error_message; }
        }

        /// <summary>
        /// Polls every 10 ms, so a 30 second timeout gives 3000 checks. A timeout of zero or less
        /// gives a single check. The wait ends early once no connect is pending and either the link
        /// is down or appShare is present. The lock is held only for the check and is released
        /// during the sleep, so the router thread can update the state in between.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30) {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = timeoutSec > 0 ? (timeoutSec * 1000 / 10) : 1;
            for (int i = 0; i < steps; i++) {
                lock (_locker) {
                    if (!wait_connect) {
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
        /// Same polling as WaitConnect, with 100 steps per second, but it awaits instead of
        /// sleeping. A cancelled token, or any exception from the delay, ends the wait early. The
        /// result is still IsConnected at that moment.
        /// </summary>
        public async ValueTask<bool> WaitConnectAsync(AppOp.Context ctx, int defaultTimeoutSec = 30) {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = 1;
            if (timeoutSec > 0) {
                steps = timeoutSec * 100;
            }
            for (int i = 0; i < steps; i++) {
                lock (_locker) {
                    if (!wait_connect) {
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
                }
                catch {
                    break;
                }
            }
            return IsConnected;
        }

        /// <summary>
        /// Looks up only mirrors by peer id, so the master is never returned and an unknown id
        /// gives null.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id) {
            lock (_locker)
            {
                appMap.TryGetValue(peer_id, out var app);
                return app;
            }
        }

        #region PRIVATE_DATA

        /// <summary>
        /// Holds the master plus every connected mirror. appMap indexes the same mirrors by peer
        /// id. Both are only touched under _locker.
        /// </summary>
        private readonly List<AppClient> apps = new List<AppClient>();
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        private readonly object _locker = new object();

        #endregion

        private Func<MsgConnect, AppMirrorClient> _newAppMirror;

        /// <summary>
        /// NoInlining keeps this frame real, so Assembly.GetCallingAssembly resolves to the
        /// assembly that called Init and its RPC services get registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null) {
            appMaster = _appMaster;
            // When no factory is given, NewAppMirror decides which mirror class each peer gets.
            _newAppMirror = newAppMirror ?? NewAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;

            // The master goes in the list first, so lookups and disconnect notifications include
            // it.
            apps.Add(_appMaster);

            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Must follow Init, because it uses appMaster.config. If a connection already exists, the
        /// callback gets true at once and no new connect is started.
        /// </summary>
        public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null) {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            if (WaitConnect(timeoutSec)) {
                onConnectedCallback?.Invoke(true);
                return;
            }

            Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");

            lock (_locker) {
                // wait_connect stays true after a successful router connect until
                // router_OnInputMsg sees the master reply, so WaitConnect keeps waiting through
                // the handshake.
                wait_connect = true;
                error_connect = false;
            }

            router.StartConnectToDorviLinOrStartNew(timeoutSec, tryStartService, result => {
                var recconect_ok = result.Connected;

                lock (this) {
                    if (recconect_ok) {
                        Log.Write($"ServiceClient: Connecting...");
                        var msg_connect = new MsgConnect() {
                            config = appMaster.config,
                            connect = true,
                            master = true,
                            environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                        };
                        var msg = new Router.Msg() {
                            buf = MsgConnect.SerializeToBytes(msg_connect),
                            type = MsgType.MsgConnect
                        };
                        if (onConnectedCallback != null) {
                            // Success is reported only once the share app announces itself, not
                            // when the router connects. The handler is subscribed before the
                            // request is written and removes itself so it fires just once.
                            void on_connected(AppClient app) {
                                if (app.config.type == AppType.Share) {
                                    appMaster.ActionOnConnected -= on_connected;
                                    onConnectedCallback?.Invoke(true); // success
                                }
                            }
                            appMaster.ActionOnConnected += on_connected;
                        }
                        router.write(msg);
                    }
                    else {
                        // On a failed connect, clearing wait_connect lets WaitConnect return false
                        // at once instead of running to its timeout.
                        this.wait_connect = false;
                        Log.Write($"ServiceClient: Not Connected");
                    }

                    // Error state is only overwritten when the connect succeeded or a service
                    // start was attempted. Otherwise error_message keeps its earlier value.
                    if (recconect_ok || tryStartService) {
                        this.error_connect = !recconect_ok;
                        this.error_message = result.Error;
                    }
                }

                // Failure is reported outside the lock. Success comes later, from the on_connected
                // handler.
                if (onConnectedCallback != null) {
                    if (!recconect_ok)
                        onConnectedCallback.Invoke(false); // not success
                }
            });
        }

        public void End() {
            lock (_locker) {
                connected = false;
                wait_connect = false;
            }
            router.Stop();
        }

        /// <summary>
        /// Copies and resets the lists under the lock, then notifies outside it. Every old app is
        /// told about every old app, itself included: with the master and two mirrors that is nine
        /// OnDisconnected calls. Afterwards only the master remains registered.
        /// </summary>
        private void router_OnDisconnect() {
            List<AppClient> old;
            lock (_locker) {
                connected = false;
                wait_connect = false;
                old = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }
            try {
                foreach (var app in old) {
                    foreach (var app2 in old) {
                        app.OnDisconnected(app2);
                    }
                }
            }
            finally {
                DorviLinDisconnected?.Invoke();
            }
        }

        private void router_OnInputMsg(Router.Msg msg) {
            lock (_locker) {
                // A master connect reply completes the handshake only once, the first time it
                // arrives while not connected. It takes the router id as the master's peer_id and
                // raises OnConnected, which the on_connected handler in Begin listens to.
                if (msg.type == MsgType.MsgConnect) {
                    var msg_connect = MsgConnect.Deserialize(msg.buf);
                    if (msg_connect.master) {
                        if (!connected && msg_connect.connect) {
                            Log.Write("ServiceClient: Connected");
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = msg_connect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else if (connected) {
                        if (msg_connect.connect) {
                            // A repeated connect for a known router id is ignored. A factory
                            // result of null, for example from a config without a type, is dropped
                            // too.
                            if (!appMap.ContainsKey(msg_connect.router_id)) {
                                var app = _newAppMirror(msg_connect);
                                if (app != null) {
                                    apps.Add(app);
                                    appMap.Add(app.peer_id, app);
                                    appMaster.OnConnected(app);

                                    // Exceptions from OnStart are logged so that one faulty mirror
                                    // does not stop message handling.
                                    try {
                                        app.OnStart();
                                    }
                                    catch (Exception e) {
                                        Log.Write(e.ToString());
                                    }
                                }
                            }
                        }
                        else if (appMap.TryGetValue(msg_connect.router_id, out var app)) {
                            // The mirror is removed before anyone is notified, so the later loop
                            // only reaches the remaining apps. OnEnd runs last, and its exceptions
                            // are logged.
                            app.isConnected = false;
                            apps.Remove(app);
                            appMap.Remove(app.peer_id);
                            app.OnDisconnected(app);
                            foreach (var app2 in apps) {
                                app2.OnDisconnected(app);
                            }
                            try {
                                app.OnEnd();
                            }
                            catch (Exception e) {
                                Log.Write(e.ToString());
                            }
                        }
                    }
                }
                else if (connected) {
                    AppCommon dest;
                    // Any other message goes to the master or to a mirror by peer_id. It is only
                    // delivered when its source is a mirror in appMap, so messages with an unknown
                    // source, or with the master as source, are dropped.
                    if (msg.peer_id == appMaster.peer_id) {
                        dest = appMaster;
                    }
                    else {
                        if (!appMap.TryGetValue((int)msg.peer_id, out var app))
                            return;
                        dest = app;
                    }
                    if (appMap.TryGetValue((int)msg.src_peer_id, out var src_app)) {
                        dest.OnInputMsg(src_app, msg);
                    }
                }
            }
        }

        [SuppressMessage("Style", "IDE0039:Использовать лямбду", Justification = "<Ожидание>")]
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect) {
            // Maps the peer's app type to a mirror class. A missing config yields null, which
            // router_OnInputMsg ignores. CAD-like formats share AppCadMirrorClient, and any type
            // not listed gets the generic AppMirrorClient.
            return msgConnect.config?.type switch {
                null => null,
                AppType.Share => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Console => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Vim => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Dwg => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config),
                AppType.Navis or
                AppType.FBX or
                AppType.MAX or
                AppType.OBJ or
                AppType.Rhino or
                AppType.Archicad or
                AppType.Osm or
                AppType.Bim360 or
                AppType.Ifc or
                AppType.PointCloud or
                AppType.SketchUp or
                AppType.Svf or
                AppType.Tekla or
                AppType.Inventor or
                AppType.Pdf or
                AppType.ReflectedImage or
                AppType.DWF or
                AppType.eTransmit or
                AppType.Structured => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
                _ => new AppMirrorClient(msgConnect.router_id, msgConnect.config),
            };
        }
    }
}
