/*
 * An in-process router peer: messages addressed to its own ID go straight to its attached app,
 * with the sending peer's app as source, instead of through pipes; start and abort only toggle
 * connected.
 */
namespace DorviLin
{
    class AppShareMasterPeer : RouterServer.Peer
    {
        public override bool _write(Router.Msg msg)
        {
            if (app != null && msg.peer_id == ID)
            {
                var src = ServiceServer.Singleton.router.peers[(int)msg.src_peer_id];
                if (src?.app != null)
                    app.OnInputMsg((AppCommon)src.app, msg);
            }
           return true;
        }
        public override void start()
        {
            connected = true; 
        }

        public override void abort()
        {
            connected = false;
        }
        public AppShareMasterPeer(RouterServer THIS, int pipe_id, byte ID) : base(THIS, pipe_id, ID)
        {
        }

    }
}
