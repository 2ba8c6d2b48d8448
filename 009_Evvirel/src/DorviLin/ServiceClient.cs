using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ralveto.DataModels;
using static ralveto.Utils;

namespace DorviLin
{
    /// <summary>
    /// Tracks the connection to the coordination service and every peer app it reports. The apps
    /// list and appMap are only read or changed under _locker, and appMaster is always the first
    /// entry of apps, also after a disconnect.
    /// </summary>
    public class ServiceClient
    {
        public readonly RouterClient router = new RouterClient();

        private readonly List<AppClient> apps = new List<AppClient>();
        /// <summary>
        /// Keyed by peer_id, so a peer that reports a router_id already present is ignored rather
        /// than added twice.
        /// </summary>
        private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        private readonly object _locker = new object();

        public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

        private bool connected, wait_connect, error_connect;
        private string error_message;

        /// <summary>
        /// Set once in Init; it decides which mirror type is built for each peer that connects.
        /// </summary>
        private Func<MsgConnect, AppMirrorClient> _newAppMirror;

        public event Func<Task> DorviLinDisconnected;

        public static ServiceClient Singleton { get; } = new ServiceClient();
        /// <summary>
        /// Picks the mirror class from the peer's app type. A null config yields null, and the
        /// caller then skips that peer. Any type not listed falls back to a plain AppMirrorClient.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config == null)
                return null;
            switch (msgConnect.config?.type)
            {
                case AppType.Share:
                    return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Console:
                    return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Viewer:
                    return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.Editor:
                    return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
                case AppType.CadRunner:
                case AppType.CadRevit:
                case AppType.CadRevitServer:
                case AppType.CadBimPlus:
                case AppType.SketchUp:
                case AppType.ArchiCAD:
                case AppType.Tekla:
                case AppType.Rhino5:
                case AppType.Rhino6:
                case AppType.INVENTOR2015:
                case AppType.INVENTOR2016:
                case AppType.INVENTOR2017:
                case AppType.INVENTOR2018:
                case AppType.INVENTOR2019:
                case AppType.INVENTOR2020:
                case AppType.INVENTOR2021:
                case AppType.INVENTOR2022:
				case AppType.VectorWorks:
                case AppType.NavisWorks:
                    return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
            }
            return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
        }

        public AppMasterClient appMaster { get; private set; }

        /// <summary>
        /// A CAD mirror matches only when the active document path, model name and custom id all
        /// agree with the model, ignoring case. It returns false both when nothing matches and when
        /// the match is not connected, so check appCad for null rather than trusting the result
        /// alone.
        /// </summary>
        public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad)
        {
            appCad = FindApp<AppCadMirrorClient>(cadMirror =>
                string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));
            return appCad?.IsConnected ?? false;
        }
        /// <summary>
        /// Returns the app count that match the specified predicate, thread-safe without requiring locking by the user.
        /// </summary>
        /// <param name="predicate">the predicate which is used to determine inclusion of app.</param>
        /// <returns></returns>
        public int Count(Func<AppCommon, bool> predicate)
        {
            lock (_locker)
            {
                return apps.Count(predicate);
            }
        }
        /// <summary>
        /// This function is used to find the very first loaded app that is
        /// currently running, it ignores apps that are loading.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public AppCommon FindRunningApp(AppType type)
        {
            lock (_locker)
            {
                return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
            }
        }
        /// <summary>
        /// Returns the first app (in no particular order) that can be cast to the specified type
        /// and can pass the specified predicate.  Thread-safe without requiring locking by the user.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="predicate">The predicate used to determine if an app should be returned.</param>
        /// <returns></returns>
        public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
        {
            lock (_locker)
            {
                foreach (var app in apps)
                {
                    T app_t = app as T;
                    if (app_t != null && (predicate == null || predicate(app_t)))
                    {
                        return app_t;
                    }
                }

                return null;
            }
        }
        /// <summary>
        /// Returns the first app (in no particular order) that passes the designated predicate.
        /// Thread-safe without requiring locking by the user.
        /// </summary>
        /// <param name="predicate">the predicate to determine if an app should be returned or not.</param>
        /// <returns></returns>
        public AppCommon FindApp(Func<AppClient, bool> predicate)
        {
            lock (_locker)
            {
                return apps.FirstOrDefault(predicate);
            }
        }

        /// <summary>
        /// Being connected to the router is not enough; the share app must also have reported in
        /// through appMaster.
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
        public bool IsErrorConnect { get { return error_connect; } }
        public string ErrorMessage { get { return error_message; } }

        /// <summary>
        /// Wait for the connection to the dorvilin to be established, waits for up to 30 seconds by default.
        /// </summary>
        /// <param name="defaultTimeoutSec">Number of seconds to wait; zero or a negative value checks only once.</param>
        /// <returns>True if connection is established, false if connection could not be made.</returns>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int _timeoutSec = timeoutSec;
            // A non-positive timeout still polls once, so the current state is always returned.
            if (_timeoutSec > 0)
                _timeoutSec = _timeoutSec * 1000 / 10;
            else
                _timeoutSec = 1;
            for (int i = 0; i < _timeoutSec; i++)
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
        /// Wait for the connection to the dorvilin to be established, waits for up to 30 seconds by default.
        /// </summary>
        /// <param name="defaultTimeoutSec">Number of seconds to wait; zero or a negative value checks only once.</param>
        /// <returns>True if connection is established, false if connection could not be made.</returns>
        public async ValueTask<bool> WaitConnectAsync(vim.AppOp.Context ctx, int defaultTimeoutSec = 30)
        {
            int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int steps = 1;
            if (timeoutSec > 0)
                steps = timeoutSec * 100;
            for (int i = 0; i < steps; i++)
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
                }
                catch
                {
                    break;
                }
            }

            return IsConnected;
        }

        /// <summary>
        /// This read takes the lock, like the other lookups.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            lock (_locker)
            {
                appMap.TryGetValue(peer_id, out AppMirrorClient app_mirror);
                return app_mirror;
            }
        }
        /// <summary>
        /// Initializes the client.
        /// </summary>
        /// <param name="_appMaster"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            appMaster = _appMaster;
            _newAppMirror = newAppMirror ?? NewAppMirror;
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            apps.Add(_appMaster);
            RPC.RegisterServices(Assembly.GetCallingAssembly());
        }
        /// <summary>
        /// Connect to the host.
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
                // wait_connect stays true until a CONNECT reply or a failure arrives, so
                // WaitConnect keeps polling in the meantime.
                wait_connect = true;
                error_connect = false;
            }
            router.StartConnectToDorviLinOrStartNew(timeoutSec, tryStartService, result =>
            {
                bool _ok = result.Connected;
                // This locks on this, not _locker, so it does not exclude the message handler or
                // WaitConnect.
                lock (this)
                {
                    if (_ok)
                    {
                        Log.Write("ServiceClient: Connecting...");
                        MsgConnect msg = new MsgConnect()
                        {
                            config = appMaster.config,
                            connect = true,
                            master = true,
                            environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT")
                        };
                        Router.Msg _m = new Router.Msg()
                        {
                            buf = MsgConnect.SerializeToBytes(msg),
                            type = (Byte)AppCommonMsgType.CONNECT,
                        };
                        if (onConnectedCallback != null)
                        {
                            Action<AppClient> onMasterConnectedCallback = null;
                            // The handler is subscribed before the request is written, so an
                            // early Share connection is not missed. It removes itself on the
                            // first Share connection, so the callback runs at most once even if
                            // the share app reconnects.
                            onMasterConnectedCallback = app =>
                            {
                                if (app.config.type == AppType.Share)
                                {
                                    appMaster.ActionOnConnected -= onMasterConnectedCallback;
                                    onConnectedCallback?.Invoke(true);
                                }
                            };
                            appMaster.ActionOnConnected += onMasterConnectedCallback;
                        }
                        router.write(_m);
                    }
                    else
                    {
                        wait_connect = false;
                        Log.Write("ServiceClient: Not Connected");
                    }

                    // A failure while tryStartService is false leaves error_connect and
                    // error_message untouched.
                    if (_ok || tryStartService)
                    {
                        error_connect = !_ok;
                        error_message = result.Error;
                    }
                }
                if (onConnectedCallback != null)
                {
                    if (!_ok)
                    {
                        onConnectedCallback(false);
                    }
                }
            });
        }

        /// <summary>
        /// Marks the client as disconnected and stops the router.
        /// This method is thread-safe and can be called by any thread.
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
        /// The lists are copied and cleared under the lock, and the callbacks run outside it. Every
        /// pair of apps, including an app paired with itself, gets OnDisconnected.
        /// DorviLinDisconnected still fires if any callback throws.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> new_apps;
            lock (_locker)
            {
                connected = false;
                wait_connect = false;
                new_apps = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster); // keep master node in collection
                appMap.Clear();
            }
            try
            {
                foreach (var app_x in new_apps)
                {
                    foreach (var app_y in new_apps)
                    {
                        app_x.OnDisconnected(app_y);
                    }
                }
            }
            finally
            {
                DorviLinDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// This method is called by the _router for every message received.
        /// </summary>
        /// <param name="msg">the message that is sent from service.</param>
        void router_OnInputMsg(Router.Msg msg)
        {
            lock (_locker)
            {
                switch ((AppCommonMsgType)msg.type)
                {
                    case AppCommonMsgType.CONNECT:
                        {
                            MsgConnect mc = MsgConnect.Deserialize(msg.buf);
                            // A master CONNECT is accepted only once, while not yet connected. It
                            // gives appMaster the peer id the router assigned to it.
                            if (mc.master)
                            {
                                if (!connected && mc.connect)
                                {
                                    Log.Write($"ServiceClient: Connected");
                                    connected = true;
                                    wait_connect = false;
                                    appMaster.peer_id = mc.router_id;
                                    appMaster.OnConnected(appMaster);
                                }
                            }
                            else
                            {
                                // Peer CONNECT messages that arrive before the master's own
                                // connect are dropped.
                                if (connected)
                                {
                                    if (mc.connect)
                                    {
                                        if (!appMap.ContainsKey(mc.router_id))
                                        {
                                            AppMirrorClient app = _newAppMirror(mc);
                                            if (app != null)
                                            {
                                                apps.Add(app);
                                                appMap.Add(app.peer_id, app);
                                                appMaster.OnConnected(app);
                                                // An exception from OnStart is logged so the peer
                                                // stays registered and the loop keeps running.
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
                                    else if (appMap.TryGetValue((int)mc.router_id, out AppMirrorClient app))
                                    {
                                        // The peer is removed before it is notified, so the apps
                                        // loop below does not tell it about itself a second time.
                                        app.isConnected = false;
                                        apps.Remove(app);
                                        appMap.Remove(app.peer_id);
                                        app.OnDisconnected(app);
                                        foreach (var app_x in apps)
                                            app_x.OnDisconnected(app);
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
                        break;

                    default:
                        if (connected)
                        {
                            AppCommon _dst;
                            if (msg.peer_id == appMaster.peer_id)
                            {
                                _dst = appMaster;
                            }
                            else if (appMap.TryGetValue((int)msg.peer_id, out AppMirrorClient dst))
                            {
                                _dst = dst;
                            }
                            else
                            {
                                break;
                            }

                            // A message is delivered only when both the destination and the source
                            // peer are known; messages from unknown sources are dropped silently.
                            if (appMap.TryGetValue((int)msg.src_peer_id, out AppMirrorClient app))
                                _dst.OnInputMsg(app, msg);
                        }
                        break;
                }
            }
        }
    }
}
