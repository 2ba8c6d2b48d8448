/*
 * Represents a peer app that tracks its connection state, raising ConnectionChanged only when that
 * state actually flips, and posts messages through the singleton ServiceClient's router stamped
 * with its own peer id.
 */
using System;



namespace DorviLin
{
    public class AppClient : AppCommon
    {
        public int peer_id;
        bool _isConnected = true;

        public event EventHandler<bool> ConnectionChanged;

        public bool isConnected
        {
            get => _isConnected;
            set
            {
                // Returning early on an equal value means subscribers hear only real transitions.
                if (value == _isConnected) return;
                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }

        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }

        public override int PeerID { get => peer_id; }
        public override bool IsConnected { get => isConnected; }
        public override AppCommon AppMaster { get => ServiceClient.Singleton.appMaster; }
        public override void Post(Router.Msg msg)
        {
            // The id is narrowed to a byte and stamped before the router writes the message.
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app) => rpc.OnDisconnected(app);

    }

}
