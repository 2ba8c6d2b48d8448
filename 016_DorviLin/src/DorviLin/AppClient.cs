/*
 * Represents one remote peer's app on the client side. Messages posted through it are stamped with
 * its peer id and written to the shared ServiceClient router, and connection changes are announced
 * through ConnectionChanged.
 */
namespace DorviLin
{
    using System;

    public class AppClient : AppCommon
    {
        public int peer_id;

        bool _isConnected = true;
        public event EventHandler<bool> ConnectionChanged;
        /// <summary>
        /// Raises ConnectionChanged only when the value really changes, so setting the same state
        /// again stays silent; a new client starts as connected.
        /// </summary>
        public bool isConnected
        {
            get { return _isConnected; }
            set
            {
                if (value == _isConnected)
                    return;

                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }
        public override int PeerID => peer_id;
        public override bool IsConnected => isConnected;
        public override AppCommon AppMaster => ServiceClient.Singleton.appMaster;

        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }

        public override void Post(Router.Msg msg)
        {
            // The id is stored as a byte, so only its low 8 bits travel with the message.
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }
    }
}
