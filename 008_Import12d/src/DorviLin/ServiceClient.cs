/*
 * Keeps this process's link to a message router and the list of apps that have joined it. Init
 * stores the master app, subscribes to the router's message and disconnect events and registers
 * RPC services. Begin connects, or starts the service, and sends a master connect message.
 * router_OnInputMsg then marks the connection, adds or removes mirror apps as peers come and go,
 * and routes other messages to their target app. The flags and collections are shared across
 * threads and guarded by _locker, and callers poll WaitConnect or WaitConnectAsync until the
 * master's share app is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using amazon.vim;
using amazon.vim.Config;
using DorviLin.RouterLib;
using DorviLin.SLogLib;
using ralveto.DataModels;
using vib.Utils;
using vim;
using vim.AppOp;

namespace DorviLin;

public class ServiceClient
{
    /// <summary>
    /// Its events are subscribed in Init, so Init must run before Begin.
    /// </summary>
    public readonly RouterClient router = new();
    /// <summary>
    /// Holds the master plus every mirror app that has connected, in arrival order, and is read and
    /// written only under _locker.
    /// </summary>
    private readonly List<AppClient> apps = new();
    /// <summary>
    /// Holds mirror apps only, keyed by peer id; the master is never added, so lookups here never
    /// return it.
    /// </summary>
    private readonly Dictionary<int, AppMirrorClient> appMap = new();
    private readonly object _locker = new();
    /// <summary>
    /// Set only when the router echoes back the master's own connect message, and cleared by End or
    /// by a router disconnect.
    /// </summary>
    private bool connected;

    /// <summary>
    /// True from the start of a Begin attempt until the router reports success or failure, and
    /// makes the wait loops keep polling.
    /// </summary>
    private bool wait_connect;
    /// <summary>
    /// Written by the Begin callback and reset at the start of each attempt.
    /// </summary>
    private bool error_connect;
    private string error_message;

    /// <summary>
    /// The factory for mirror apps, chosen in Init; it may return null, and the new peer is then
    /// ignored.
    /// </summary>
    private Func<MsgConnect, AppMirrorClient> _newAppMirror;


    /// <summary>
    ///     Like "Observable" pattern, because
    ///     <see cref="ServiceClient.appMaster" /> is new-ed after <see cref="ServiceClient.Init" />
    /// </summary>
    public event Func<Task> DorviLinDisconnected;


    /// <summary>
    /// The shared instance used by the host application.
    /// </summary>
    public static ServiceClient Singleton { get; } = new();

    public AppMasterClient appMaster { get; private set; }

    /// <summary>
    /// That's primarily use with CAD
    /// </summary>
    /// <param name="model"></param>
    /// <param name="appCad"></param>
    /// <returns>DorviLin returned app with IsConnected flag</returns>
    public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient? appCad)
    {
        // All three fields are compared case-insensitively, and the first match in list order
        // wins, even if that app has disconnected, so appCad can be non-null while the method
        // returns false.
        appCad = FindApp<AppCadMirrorClient>(cadMirror =>
            string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
            string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase) &&
            string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));

        return appCad?.IsConnected ?? false;
    }

    /// <summary>
    /// The predicate runs while _locker is held.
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
            // The master sits in apps as well, so it can be returned when its type matches.
            return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
        }
    }

    /// <summary>
    /// Returns the first app in list order that is a T and passes the predicate; a null predicate
    /// accepts any T, and null means no match.
    /// </summary>
    public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
    {
        lock (_locker)
        {
            foreach (var ac in apps)
            {
                if (ac is T a)
                {
                    if (predicate is null || predicate(a))
                    {
                        return a;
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
                // Both conditions must hold: the connect echo alone is not enough until the master
                // has an appShare.
                return connected && appMaster?.appShare != null;
            }
        }
    }

    public bool IsErrorConnect => error_connect;
    public string ErrorMessage => error_message;

    /// <summary>
    /// Polls every 10 ms instead of blocking on a signal, and returns early once the connect
    /// attempt is over.
    /// </summary>
    public bool WaitConnect(int defaultTimeoutSec = 30)
    {
        var timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec); // In seconds
        // With a timeout of 30 s this is 30 * 1000 / 10 = 3000 polls, about 30 s; a timeout of
        // zero or less gives one poll.
        var steps = (timeout > 0 ? timeout * 1000 / 10 : 1);
        for (var i = 0; i < steps; i++)
        {
            lock (_locker)
            {
                // While an attempt is pending it keeps waiting. Once the attempt has ended, it
                // stops at once if the connection failed, or when connected and the share app is
                // present.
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

            Thread.Sleep(10);
        }

        // Reads the flags again under the lock, so a timeout still returns true if the connection
        // completed on the last poll.
        return IsConnected;
    }

    /// <summary>
    /// Async form of WaitConnect with the same poll count, which also stops when the context's
    /// token is cancelled.
    /// </summary>
    public async ValueTask<bool> WaitConnectAsync(Context ctx, int defaultTimeoutSec = 30)
    {
        var timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec); // In seconds
        var steps = 1;
        if (timeout > 0)
        {
            // Same count as the synchronous loop: 30 s gives 3000 polls of 10 ms.
            steps = timeout * 100;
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
                await Task.Delay(10, ctx.CancellationToken);
            }
            catch
            {
                // The delay throws when the token is cancelled; the loop ends and the current
                // state is returned.
                break;
            }
        }

        return IsConnected;
    }

    public AppMirrorClient GetApp(int peer_id)
    {
        // This read takes _locker, like the rest of the class.
        lock (_locker)
        {
            appMap.TryGetValue(peer_id, out var app);
            return app;
        }
    }

    /// <summary>
    /// NoInlining keeps this method's own stack frame, so GetCallingAssembly returns the caller's
    /// assembly and not the assembly of an inlined frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
    {
        appMaster = _appMaster;

        // The static NewAppMirror is the default when no factory is given.
        _newAppMirror = newAppMirror ?? NewAppMirror;

        router.OnInputMsg += router_OnInputMsg;
        router.OnDisconnect += router_OnDisconnect;

        // The master is always the first entry in apps, also after a disconnect.
        apps.Add(_appMaster);

        // Registers the RPC services found in the calling assembly.
        RPC.RegisterServices(Assembly.GetCallingAssembly());
    }

    /// <summary>
    /// If a connection already exists, the callback gets true at once and no new attempt starts.
    /// </summary>
    public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
    {
        var timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec); // In seconds

        if (WaitConnect(timeout))
        {
            onConnectedCallback?.Invoke(true);

            return;
        }

        Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");

        lock (_locker)
        {
            // Set before the router is asked, so WaitConnect callers that start now keep waiting
            // and do not stop early.
            wait_connect = true;
            error_connect = false;
        }

        // The router calls back with the outcome; connected then only becomes true when
        // router_OnInputMsg sees the echoed master message.
        router.StartConnectToDorviLinOrStartNew(timeout, tryStartService, result =>
        {
            var connected = result.Connected;
            lock (this)
            {
                if (connected)
                {
                    Log.Write("ServiceClient: Connecting...");

                    // Marked as master, so the router echo goes to the master branch of
                    // router_OnInputMsg; environment is read from a process environment variable
                    // and may be null.
                    var msg = new MsgConnect
                    {
                        config = appMaster.config,
                        connect = true,
                        master = true,
                        environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT", EnvironmentVariableTarget.Process)
                    };

                    var router_msg = new Router.Msg
                    {
                        buf = MsgConnect.SerializeToBytes(msg),
                        type = (UInt32)MsgTypes.connect
                    };

                    // The callback waits until a share app connects; the handler is subscribed
                    // before the request is written, and removes itself so it runs only once.
                    if (onConnectedCallback != null)
                        appMaster.ActionOnConnected += AppMasterOnActionOnConnected;

                    this.router.write(router_msg);
                }
                else
                {
                    // Clearing the flag on failure lets the wait loops stop early and not run out
                    // their timeout.
                    wait_connect = false;
                    Log.Write("ServiceClient: Not Connected");
                }


                // If the service was not to be started and the connect failed, the error fields
                // keep the false value set at the start of the attempt.
                if (connected || tryStartService)
                {
                    error_connect = !connected;
                    error_message = result.Error;
                }
            }

            if (onConnectedCallback != null)
            {
                // The callback gets false here, outside the lock; the true case arrives later
                // through AppMasterOnActionOnConnected.
                if (!connected)
                {
                    onConnectedCallback(false);
                }
            }
        });

        return;

        void AppMasterOnActionOnConnected(AppClient app)
        {
            // Connect events for other app types are ignored, and the handler stays subscribed
            // until a share app connects.
            if (app.config.type == AppType.Share)
            {
                appMaster.ActionOnConnected -= AppMasterOnActionOnConnected;
                onConnectedCallback?.Invoke(true);
            }
        }
    }

    public void End()
    {
        lock (_locker)
        {
            connected = false;
            wait_connect = false;
        }

        // The flags are cleared first, so pollers stop before the router is stopped.
        router.Stop();
    }

    /// <summary>
    /// Copies and resets the lists under the lock, then sends the notices outside it, so handlers
    /// can call back into this class.
    /// </summary>
    private void router_OnDisconnect()
    {
        IReadOnlyList<AppClient> arc;
        lock (_locker)
        {
            connected = false;
            wait_connect = false;

            arc = apps.ToList();
            apps.Clear();
            // The master stays registered, so a later Begin can reuse it.
            apps.Add(appMaster);
            appMap.Clear();
        }

        try
        {
            // any connected app must receive message disconnection
            foreach (var app in arc)
            {
                foreach (var ap in arc)
                {
                    // Each app is told about every app in the copy, itself and the master
                    // included: with three apps that is nine calls.
                    app.OnDisconnected(ap);
                }
            }
        }
        finally
        {
            // Runs even if a handler throws; the returned Task is not awaited.
            DorviLinDisconnected?.Invoke();
        }
    }

    /// <summary>
    /// All handling happens inside _locker, so app callbacks such as OnConnected, OnStart and
    /// OnInputMsg run while the lock is held.
    /// </summary>
    private void router_OnInputMsg(Router.Msg msg)
    {
        lock (_locker)
        {
            if (msg.type == (UInt32)MsgTypes.connect)
            {
                var _msg = MsgConnect.Deserialize(msg.buf);
                if (_msg.master)
                {
                    // Only the first master echo counts; a repeat while connected changes nothing.
                    if (!connected)
                    {
                        if (_msg.connect)
                        {
                            Log.Write($"ServiceClient: Connected");

                            connected = true;
                            wait_connect = false;
                            // The router id given in the echo becomes the master's peer id and is
                            // later used to send messages to the master.
                            appMaster.peer_id = _msg.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else if (!_msg.connect)
                    {
                        // main application is disconnected
                    }
                }
                else
                {
                    // Connect and disconnect notices about other peers are dropped until the
                    // master is connected.
                    if (connected)
                    {
                        if (_msg.connect)
                        {
                            // A duplicate connect is ignored. The check uses router_id and the
                            // insert uses app.peer_id, so the two must agree for duplicates to be
                            // caught.
                            if (!appMap.ContainsKey(_msg.router_id))
                            {
                                AppMirrorClient app = _newAppMirror.Invoke(_msg);

                                if (app is not null)
                                {
                                    apps.Add(app);
                                    appMap.Add(app.peer_id, app);

                                    // The master learns of the app before the app's OnStart runs;
                                    // an exception from OnStart is logged and the app stays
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
                            if (appMap.TryGetValue(_msg.router_id, out var app))
                            {
                                // The app is removed before the loop, so the loop reaches only the
                                // remaining apps, and the app is told of its own disconnect by
                                // itself.
                                app.isConnected = false;

                                apps.Remove(app);
                                appMap.Remove(app.peer_id);

                                app.OnDisconnected(app);
                                foreach (var ap in apps)
                                {
                                    ap.OnDisconnected(app);
                                }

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
                // Any other message type is a data message, routed by target peer id to the master
                // or to a mirror.
                if (connected)
                {
                    AppCommon app;
                    if (msg.peer_id == appMaster.peer_id)
                    {
                        app = appMaster;
                    }
                    else if (!appMap.TryGetValue((int)msg.peer_id, out var a))
                    {
                        return; // there's no target application - silent ignore!
                    }
                    else
                    {
                        app = a;
                    }

                    // The sender must be a known mirror; messages whose source is not in appMap,
                    // including the master's own peer id, are dropped.
                    if (appMap.TryGetValue((int)msg.src_peer_id, out var from))
                    {
                        app.OnInputMsg(from, msg);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks the mirror type from the app type in the config; a missing config or type gives null,
    /// which router_OnInputMsg ignores. RevitX86 and NavisX64 both get the CAD mirror, and any
    /// other type gets the base mirror.
    /// </summary>
    public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
    {
        return msgConnect.config?.type switch
        {
            null => null,
            AppType.Share => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config),
            AppType.Console => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config),
            AppType.Viewer => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config),
            AppType.Editor => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config),
            AppType.RevitX86 or AppType.NavisX64 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
            _ => new AppMirrorClient(msgConnect.router_id, msgConnect.config)
        };
    }

    /// <summary>
    /// Contravariant, so a predicate written for a base type can be used where a derived type is
    /// asked for.
    /// </summary>
    public delegate bool AppPredicate<in T>(T app) where T : AppCommon;
}
