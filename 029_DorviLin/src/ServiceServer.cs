/*
 * Tracks the app servers connected through a router, pairs each new connection with a mirror
 * object, and tells every connected app about every arrival and departure. Begin registers RPC
 * services, hooks the router's message and disconnect events, starts the router and wraps peer 0
 * as the share master. Handshake messages of type 63 carry a MsgConnect; other messages are handed
 * from the source peer's app to the destination peer's app. Changes to the app list are made under
 * a lock on Singleton. After every change, checkStopService arms or disarms a 120-second exit
 * timer based on how many non-CAD apps remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Windows;
using System.Windows.Threading;
using vim;
using RouterServer = DorviLin.RouterServer;


namespace DorviLin;

public class ServiceServer
{
    public RouterServer router = new RouterServer();
    public readonly List<AppServer> apps = [];
    public AppShareMasterServer? appShare;
    private const double TIEMOUT_ACTIVE_SERVICE = 120.0;


    static public ServiceServer Singleton { get; } = new ServiceServer();

    /// <summary>
    /// CAD mirrors are left out of the count, so they never keep the service alive; with only the
    /// share master registered the result is 1.
    /// </summary>
    private int appsActive()
    {
        lock (Singleton)
        {
            return apps.Count(app=>app is not AppCadMirrorServer);
        }
    }

    Action? actionStopService;

    /// <summary>
    /// Runs when the timer fires and checks the count again, because an app may have connected
    /// during the wait; the exit call is posted to the UI dispatcher.
    /// </summary>
    private void stopService()
    {
        if (appsActive() == 1)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action( () =>
            {
                if (Application.Current is App app)
                    app.OnServerExit(0);
            }));
        }
    }


    /// <summary>
    /// Example: after Begin the list holds only appShare, so the count is 1 and the timer is armed.
    /// When a viewer connects the count becomes 2, and the same delegate instance is passed to Rem.
    /// Keeping that instance in actionStopService lets Rem match it, and the null check stops the
    /// timer from being armed twice.
    /// </summary>
    public void checkStopService()
    {
        if (appsActive() == 1)
        {
            if (actionStopService == null)
            {
                actionStopService = stopService;
                MainThreadActions.Add(TIEMOUT_ACTIVE_SERVICE, actionStopService);
            }
        }
        else if (actionStopService != null)
        {
            MainThreadActions.Rem(actionStopService);
            actionStopService = null;
        }
    }

    public bool Begin()
    {
        RPC.RegisterServices(Assembly.GetExecutingAssembly());

        // Handlers are attached before Start so that no early message or disconnect is missed.
        router.OnInputMsg += router_OnInputMsg;
        router.OnDisconnect += router_OnDisconnect;

        // If the router fails to start, the method returns false before appShare exists, so the
        // list stays empty.
        if (!router.Start())
        {
            amazon.lib.Log.Write($"{nameof(DorviLin)} not started");
            return false;
        }

        lock (Singleton)
        {
            appShare = new AppShareMasterServer(router.peers[0]);
            router.peers[0].app = appShare;
            apps.Add(appShare);
        }

        checkStopService();
        return true;
    }

    public void End()
    {
        router.Stop();
        router = null;
    }


    /// <summary>
    /// Only peers that finished the handshake have an app; for any other peer nothing happens. The
    /// app is removed first so the disconnect notice (connect=false, destination = the peer's own
    /// id) goes only to the apps that remain. Exceptions from OnEnd are logged, so logging and
    /// checkStopService still run afterwards.
    /// </summary>
    private void router_OnDisconnect(RouterServer.Peer peer)
    {
        lock (Singleton)
        {
            if (peer.app != null)
            {
                apps.Remove(peer.app);

                var msgGetConnectionInfo = new MsgConnect
                {
                    config = peer.app.config,
                    router_id = (int)peer.ID,
                    connect = false,
                    master = false
                };

                var msg = new Router.Msg
                {
                    buf = MsgConnect.SerializeToBytes(msgGetConnectionInfo),
                    peer_id = peer.ID,
                    dest_peer_id = peer.ID,
                    type = 63
                };

                foreach (var a in apps)
                {
                    if (a is AppMirrorServer am)
                        am.peer.write(msg);
                    else if (a is AppShareMasterServer master)
                        master.peer.write(msg);
                }

                peer.app.OnDisconnected(peer.app);

                foreach (var a in apps)
                {
                    a.OnDisconnected(peer.app);
                }

                try
                {
                    (peer.app as AppMirrorServer)?.OnEnd();
                }
                catch(Exception ex)
                {
                    amazon.lib.Log.Write(ex.ToString());
                }
                amazon.lib.Log.Write($"App {peer.app.config.type} disconnected");
                checkStopService();
            }
        }
    }

    /// <summary>
    /// A missing config or the Share type returns null, which makes the caller drop the handshake.
    /// The listed CAD-host types get AppCadMirrorServer, which appsActive ignores. Any other type
    /// falls through to a plain AppMirrorServer.
    /// </summary>
    static AppMirrorServer newAppMirror(RouterServer.Peer peer, MsgConnect msgConnect)
    {
        switch (msgConnect.config?.type)
        {
            case null:
            case AppType.Share:
                return null;
            case AppType.ShareGUI:
                return new AppShareGUIMirrorServer(peer, msgConnect.config);
            case AppType.Console:
                return new AppConsoleMirrorServer(peer, msgConnect.config);
            case AppType.Viewer:
                return new AppViewerMirrorServer(peer, msgConnect.config);
            case AppType.Editor:
                return new AppEditorMirrorServer(peer, msgConnect.config);
            case AppType.CAD:case AppType.Test:case AppType.Link1:case AppType.Updater:
            // the CAD hosts' plug-ins, each under its own type in this AppType (the apps' side mirrors them as CADs too)
            case AppType.Revit:case AppType.Autocad:case AppType.Navisworks:case AppType.NavisworksClashes:case AppType.Archicad:
            case AppType.Sketchup:case AppType.Rhino:case AppType.Tekla:case AppType.Inventor:case AppType.VectorWorks:
            case AppType.Bentley:case AppType.Plant3D:
                return new AppCadMirrorServer(peer, msgConnect.config);
        }

        return new AppMirrorServer(peer, msgConnect.config);
    }



    private void router_OnInputMsg(RouterServer.Peer peer, Router.Msg msg)
    {
        lock (Singleton)
        {
            if (msg.type == 63)
            {
                var msgGetConnectionInfo = MsgConnect.Deserialize(msg.buf);
                // The message is accepted only when both master and connect are set, and only for
                // a peer that has no app yet, so a repeated handshake is ignored.
                if (!msgGetConnectionInfo.master || !msgGetConnectionInfo.connect)
                    return;
                if (peer.app != null)
                    return;

                AppMirrorServer am = newAppMirror(peer, msgGetConnectionInfo);
                if (am == null)
                    return;

                peer.app = am;
                // The first reply goes back to the newcomer with master=true and echoes its config
                // and router id.
                var msgNodeConnect = new MsgConnect
                {
                    config = msgGetConnectionInfo.config,
                    router_id = (int)peer.ID,
                    connect = true,
                    master = true
                };
                var node_msg = new Router.Msg
                {
                    buf = MsgConnect.SerializeToBytes(msgNodeConnect),
                    peer_id = peer.ID,
                    dest_peer_id = peer.ID,
                    type = 63
                };
                peer.write(node_msg);

                // The same notice, now with master=false and no destination, goes to each existing
                // app's peer. In return, each existing app's config is sent to the newcomer, so
                // both sides learn of each other; OnReplicated then tells the existing app about
                // the newcomer.
                msgNodeConnect.master = false;
                node_msg = new Router.Msg
                {
                    buf = MsgConnect.SerializeToBytes(msgNodeConnect),
                    type = 63,
                    peer_id = peer.ID
                };

                foreach (var a in apps)
                {
                    RouterServer.Peer? m = null;

                    switch (a)
                    {
                        case AppMirrorServer appMirror:
                            m    = appMirror.peer;
                            break;
                        case AppShareMasterServer appShareMaster:
                            m    = appShareMaster.peer;
                            break;
                    }

                    m.write(node_msg);

                    MsgConnect sci = new ()
                    {
                        config = m.app.config, 
                        router_id = (int)m.ID,
                        connect = true, 
                        master = false
                    };

                    Router.Msg msgNode = new Router.Msg()
                    {
                        buf = MsgConnect.SerializeToBytes(sci),
                        peer_id = m.ID,
                        type = 63
                    };

                    peer.write(msgNode);
                    switch (a)
                    {
                        case AppMirrorServer appMirror:
                            appMirror.OnReplicated(peer.app);
                            break;
                        case AppShareMasterServer appShareMaster:
                            appShareMaster.OnReplicated(peer.app);
                            break;
                    }
                }

                // The newcomer is added only after the loop, so it never receives a notice about
                // itself.
                apps.Add(am);


                // A failing OnStart is logged, not rethrown, so the newcomer still counts as
                // connected and appShare.OnConnected still runs.
                try
                {
                    am.OnStart();
                }
                catch(Exception ex)
                {
                    amazon.lib.Log.Write(ex.ToString());
                }
                amazon.lib.Log.Write("App {0} connected, counter: '{1}'", am.config.type.ToString(), msgGetConnectionInfo.environment);
                appShare.OnConnected(am, msgGetConnectionInfo.environment);
                checkStopService();

            }
            else
            {
                // peer_id is used as the index of the destination peer and src_peer_id as the
                // index of the source; the message is delivered only when both peers have an app.
                var dest_peer = router.peers[(int)msg.peer_id];
                var src_peer = router.peers[(int)msg.src_peer_id];
                if (dest_peer?.app != null && src_peer?.app != null)
                {
                    dest_peer.app.OnInputMsg(src_peer.app, msg);
                }
            }
        }
    }
}
