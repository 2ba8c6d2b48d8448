/*
 * Represents one remote peer by its id: it sends messages through the shared ServiceClient router
 * stamped with that id, and raises ConnectionChanged whenever its connection flag changes.
 */
using Service.Common;
using System;

namespace DorviLin
{
    public class AppClient : AppCommon
    {
        public int peer_id;


        /// <summary>
        /// Starts as connected, so setting true first raises no event.
        /// </summary>
        bool _isConnected = true;

        public event EventHandler<bool> ConnectionChanged;
        public bool isConnected
        {
            get { return _isConnected; }
            set
            {
                // Repeated assignments of the same value raise no event.
                if (value == _isConnected) return;
                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }

        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }

        public override int PeerID => peer_id;
        public override bool IsConnected => isConnected;
        public override AppCommon AppMaster => ServiceClient.Singleton.appMaster;

        public override void Post(Router.Msg msg)
        {
            // Only the low eight bits of the id are sent, so 300 becomes 44.
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }
    }
}
