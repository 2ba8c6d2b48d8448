/*
 * Tracks a peer's connection flag and raises ConnectionChanged only when it actually changes.
 * Outgoing messages are stamped with this peer's id and written to the shared ServiceClient
 * router, which also supplies the master app.
 */
using static DorviLin.Router;
using System;

namespace DorviLin
{
    public class AppClient : AppCommon
    {
        public int peer_id;

        public event EventHandler<bool> ConnectionChanged;
        public bool isConnected
        {
            get => _isConnected;
            set
            {
                // Setting the same value again raises no event.
                if (value == _isConnected) return;
                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }
        /// <summary>
        /// Starts connected, so the first event reported is a disconnect.
        /// </summary>
        private bool _isConnected = true;

        public override int PeerID => peer_id;
        public override bool IsConnected => isConnected;
        public override AppCommon AppMaster => ServiceClient.Singleton.appMaster;

        public override void Post(Msg msg)
        {
            // The id is cast to a byte to fit the message field.
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }

        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }
    }
}
