/*
 * Keeps one process-wide connection to a message router and a registry of peer applications. Init
 * registers the local master application and the router handlers, and Begin opens the connection
 * and sends a master connect message. Incoming system connect messages then mark the link
 * connected, add or remove mirror clients, and notify the other apps. Ordinary messages are
 * delivered to the master or a mirror by peer id. All app lists and connection flags are shared
 * with the router callbacks, so they are read and changed under a single lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using amazon.lib;
using vib.Utils;
using vim;

namespace DorviLin {

public class ServiceClient {
    /// <summary>
    /// Router that carries all traffic; its input and disconnect events are wired in Init.
    /// </summary>
    public readonly RouterClient router = new RouterClient();
    /// <summary>
    /// Every known app, master included; Init and router_OnDisconnect both put the master first, so
    /// the list never loses it.
    /// </summary>
    readonly List<AppClient> apps = new List<AppClient>();
    /// <summary>
    /// Mirror clients by peer id; the master is not stored here, so GetApp never returns it.
    /// </summary>
    readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

    readonly object _locker = new object();

    bool connected = false;
    /// <summary>
    /// True from Begin until the master connect reply arrives or the connection attempt fails;
    /// while set, the WaitConnect loops keep polling.
    /// </summary>
    bool wait_connect = false;

    bool error_connect = false;
    string? error_message;

    public delegate bool AppPredicate<in T>(T app) where T : AppCommon;
    public event System.Func<Task> DorviLinDisconnected;

    public static ServiceClient Singleton { get; } = new ServiceClient();

#pragma warning disable CS8618 // Поле, не допускающее значения NULL, должно содержать значение, отличное от NULL, при выходе из конструктора. Возможно, стоит объявить его как допускающее значение NULL.
    /// <summary>
    /// Assigned only by Init, so it is null until Init has run.
    /// </summary>
    public AppMasterClient appMaster { get; private set; }
#pragma warning restore CS8618 // Поле, не допускающее значения NULL, должно содержать значение, отличное от NULL, при выходе из конструктора. Возможно, стоит объявить его как допускающее значение NULL.

    /// <summary>
    /// Matches the first CAD mirror whose active document, model name and custom id equal the
    /// model's values, ignoring case. Returns true only if that mirror is also connected, so appCad
    /// can be set while the result is false.
    /// </summary>
    public bool TryFindLoadedAppCad(ralveto.DataModels.Model model, out AppCadMirrorClient? appCad) {
        appCad = FindApp<AppCadMirrorClient>(cadMirror =>
            string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
            string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase) &&
            string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase)
        );
        return appCad?.IsConnected ?? false;
    }

    public int Count(Func<AppCommon, bool> predicate) {
        lock (_locker) {
            return apps.Count(predicate);
        }
    }

    public AppCommon? FindRunningApp(AppType type) {
        lock (_locker) {
            // Both the type and a live connection must match; a registered but disconnected app of
            // that type is skipped.
            return apps.FirstOrDefault((AppClient app) => app.config.type == type && app.IsConnected);
        }
    }

    /// <summary>
    /// Returns the first app of type T in registration order; a null predicate accepts any app of
    /// that type. The predicate runs while the lock is held.
    /// </summary>
    public T? FindApp<T>(AppPredicate<T>? predicate = null) where T : AppCommon {
        lock (_locker) {
            foreach (AppClient app in apps) {
                if (app is T app1) {
                    if (predicate == null || predicate(app1))
                        return app1;
                }
            }
            return null;
        }
    }

    public AppCommon? FindApp(Func<AppClient, bool> predicate) {
        lock (_locker) {
            return apps.FirstOrDefault(predicate);
        }
    }

    public bool IsConnected {
        get {
            lock (_locker) {
                // Needs both the master connect reply and the master's share link; a connected
                // router alone is not enough.
                return connected && appMaster?.appShare != null;
            }
        }
    }

    public bool IsErrorConnect {
        get { return error_connect; }
    }

    public string ErrorMessage {
        get { return error_message; }
    }

    // returns true if connected
    public bool WaitConnect(int defaultTimeoutSec = 30) {
        // Polls every 10 ms, so steps = seconds × 100 (30 s gives 3000 polls). A timeout of zero
        // or less polls once. The loop stops early when no connect is pending and either the link
        // is down or the share link exists.
        int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
        int steps = timeoutSec > 0 ? timeoutSec * 1000 / 10 : 1;
        for (int i = 0; i < steps; i++) {
            lock (_locker) {
                if (!wait_connect) {
                    if (!connected) break;
                    if (appMaster?.appShare != null) break;
                }
            }
            System.Threading.Thread.Sleep(10);
        }
        return IsConnected;
    }

    /// <summary>
    /// Same polling as WaitConnect but awaits instead of blocking, and it also stops when the
    /// context's token is cancelled.
    /// </summary>
    public async ValueTask<bool> WaitConnectAsync(vim.AppOp.Context ctx, int defaultTimeoutSec = 30) {
        int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
        int steps = 1;
        if (timeoutSec > 0) {
            steps = timeoutSec * 100;
        }
        for (int i = 0; i < steps; i++) {
            lock (_locker) {
                if (!wait_connect) {
                    if (!connected) break;
                    if (appMaster?.appShare != null) break;
                }
            }
            if (ctx.CancellationToken.IsCancellationRequested) break;
            try {
                // A cancelled delay throws, and the catch simply ends the wait.
                await Task.Delay(10, ctx.CancellationToken);
            }
            catch (Exception) {
                break;
            }
        }
        return IsConnected;
    }

    // returns null if app not found
    public AppMirrorClient? GetApp(int peer_id) {
        lock (_locker) {
            appMap.TryGetValue(peer_id, out AppMirrorClient? app);
            return app;
        }
    }

    /// <summary>
    /// NoInlining keeps this method as its own frame, so GetCallingAssembly returns the caller's
    /// assembly and not this one. RPC services are then registered from that caller. Init must run
    /// before Begin.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient?>? newAppMirror = null) {
        appMaster = _appMaster;
        // Factory used for each new peer; it can return null to ignore a peer.
        _newAppMirror = newAppMirror ?? NewAppMirror;
        router.OnInputMsg += router_OnInputMsg;
        router.OnDisconnect += router_OnDisconnect;
        apps.Add(_appMaster);
        var callingAssembly = System.Reflection.Assembly.GetCallingAssembly();
        RPC.RegisterServices(callingAssembly);
    }

#pragma warning disable CS8618 // Поле, не допускающее значения NULL, должно содержать значение, отличное от NULL, при выходе из конструктора. Возможно, стоит объявить его как допускающее значение NULL.
    Func<MsgConnect, AppMirrorClient?> _newAppMirror;
#pragma warning restore CS8618 // Поле, не допускающее значения NULL, должно содержать значение, отличное от NULL, при выходе из конструктора. Возможно, стоит объявить его как допускающее значение NULL.

    /// <summary>
    /// If a connection already exists, the callback fires at once with true. Otherwise the router
    /// connects, possibly starting the service, and the master connect message is sent. The
    /// callback receives true once the share app connects, or false if the router could not
    /// connect.
    /// </summary>
    public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool>? onConnectedCallback = null) {
        int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
        if (WaitConnect(timeoutSec)) {
            if (onConnectedCallback != null)
                onConnectedCallback(true);
            return;
        }
        Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");
        lock (_locker) {
            wait_connect = true;
            error_connect = false;
        }
        // local callbacks
        router.StartConnectToDorviLinOrStartNew(timeoutSec, tryStartService, result => {
            bool connected_ = result.Connected;
            lock (this) {
                if (connected_) {
                    amazon.lib.Log.Write("ServiceClient: Connecting...");
                    var _msgConnect = new MsgConnect {
                        config = appMaster.config,
                        connect = true,
                        master = true,
                        environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                    };
                    var _msg = new Router.Msg {
                        buf = MsgConnect.SerializeToBytes(_msgConnect),
                        type = MsgType.SystemConnect
                    };
                    if (onConnectedCallback != null)
                        appMaster.ActionOnConnected += onMasterConnected;
                    router.write(_msg);
                } else {
                    wait_connect = false;
                    amazon.lib.Log.Write("ServiceClient: Not Connected");
                }
                // When the attempt failed and starting the service was not requested, the error
                // fields keep their earlier values.
                if (connected_ || tryStartService) {
                    error_connect = !connected_;
                    error_message = result.Error;
                }
            }
            // Waits for the share app in particular, then unsubscribes, so the callback gets true
            // only once.
            void onMasterConnected(AppClient app) {
                if (app.config.type == AppType.Share) {
                    appMaster.ActionOnConnected -= onMasterConnected;
                    if (onConnectedCallback != null)
                        onConnectedCallback(true);
                }
            }
            if (onConnectedCallback != null) {
                if (!connected_)
                    onConnectedCallback(false);
            }
        }
        );
    }

    public void End() {
        lock (_locker) {
            connected = false;
            wait_connect = false;
        }
        router.Stop();
    }

    /// <summary>
    /// Takes a snapshot and resets the registry to only the master under the lock, then notifies
    /// outside it. Each app is told about every snapshot app, itself included. The event is raised
    /// even if a handler throws.
    /// </summary>
    void router_OnDisconnect() {
        List<AppClient> disconnected_apps;
        lock (_locker) {
            connected = false;
            wait_connect = false;
            disconnected_apps = new List<AppClient>(apps);
            apps.Clear();
            apps.Add(appMaster);
            appMap.Clear();
        }
        try {
            foreach (var src_app in disconnected_apps) {
                foreach (var dst in disconnected_apps) {
                    src_app.OnDisconnected(dst);
                }
            }
        }
        finally {
            DorviLinDisconnected?.Invoke();
        }
    }

    void router_OnInputMsg(Router.Msg msg) {
        lock (_locker) {
            if (msg.type == MsgType.SystemConnect) {
                var msgConnect = MsgConnect.Deserialize(msg.buf);
                if (msgConnect.master) {
                    // Only the first master connect reply counts, while not yet connected; it sets
                    // the master's peer id from the router.
                    if (connected == false && msgConnect.connect) {
                        amazon.lib.Log.Write("ServiceClient: Connected");
                        connected = true;
                        wait_connect = false;
                        appMaster.peer_id = msgConnect.router_id;
                        appMaster.OnConnected(appMaster);
                    }
                    return;
                }
                // Peer announcements that arrive before the master is connected are dropped.
                if (connected == false) return;
                if (msgConnect.connect) {
                    // A repeated connect for a known router id is ignored, so no duplicate mirror
                    // is made.
                    if (!appMap.ContainsKey(msgConnect.router_id)) {
                        var appMirror = _newAppMirror(msgConnect);
                        if (appMirror != null) {
                            apps.Add(appMirror);
                            appMap.Add(appMirror.peer_id, appMirror);
                            appMaster.OnConnected(appMirror);
                            // Start failures are logged and do not undo the registration.
                            try { appMirror.OnStart(); } catch (Exception x) { amazon.lib.Log.Write(x.ToString()); }
                        }
                    }
                    return;
                }
                // A disconnect for an unknown id does nothing. A known mirror is removed before
                // the notifications, so the loop reaches only the remaining apps.
                if (appMap.TryGetValue(msgConnect.router_id, out var disappMirror)) {
                    disappMirror.isConnected = false;
                    apps.Remove(disappMirror);
                    appMap.Remove(disappMirror.peer_id);
                    disappMirror.OnDisconnected(disappMirror);
                    foreach (var dst in apps) {
                        dst.OnDisconnected(disappMirror);
                    }
                    try { disappMirror.OnEnd(); } catch (Exception x) { amazon.lib.Log.Write(x.ToString()); }
                }
                return;
            }
            // app
            if (!connected) return;
            AppCommon dst_app; {
                // The destination is the master when the peer id is its own; otherwise it must be
                // a registered mirror.
                if (msg.peer_id == appMaster.peer_id) {
                    dst_app = appMaster;
                } else if (appMap.TryGetValue((int)msg.peer_id, out var _dst_app)) {
                    dst_app = _dst_app;
                } else {
                    return;
                }
            }
            // The source is looked up only among mirrors.
            if (appMap.TryGetValue((int)msg.src_peer_id, out var src_app)) {
                dst_app.OnInputMsg(src_app, msg);
            }
            // do nothing if src_app not found
        }
    }

    public static AppMirrorClient? NewAppMirror(MsgConnect msgConnect) {
        AppMirrorClient? app;
        // A missing config gives null, so the peer is not registered. The listed CAD and import
        // types share one CAD mirror class, and every other type gets the generic mirror.
        switch (msgConnect.config?.type) {
        case null:            app = null; break;
        case AppType.Share:   app = new AppShareMirrorClient(msgConnect.router_id, msgConnect.config); break;
        case AppType.Console: app = new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config); break;
        case AppType.Viewer:  app = new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config); break;
        case AppType.Editor:  app = new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config); break;

        case AppType.InfoModel:
        case AppType.Instancing:
        case AppType.IoGltfRvt:
        case AppType.IoLandXml:
        case AppType.IoCadFace:
        case AppType.IoCiscoDNA:
        case AppType.IoAutoCAD:
        case AppType.IoOID:
        case AppType.PlatCadArch:
        case AppType.PlatCadSolid:
        case AppType.IoIfcIdx:
        case AppType.PlatE57:
        case AppType.IoIfc:
        case AppType.IoExport:
        case AppType.PlatPCL:
        case AppType.PlatSeeVertex:
        case AppType.IoFlexFieldCoord:
        case AppType.IoHN:
        case AppType.IoHNProfilePlane:
            app = new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
            break;
        
        default:              app = new AppMirrorClient(msgConnect.router_id, msgConnect.config); break;
        }
        return app;
    }
}

} // namespace DorviLin
