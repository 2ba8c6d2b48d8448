/*
 * Represents one connected peer as an AppCommon. Outgoing messages are stamped with the peer id
 * and written to the router of ServiceClient.Singleton. Changes to the connection flag raise
 * ConnectionChanged only when the value actually differs.
 */
using System;
using vim;
using amazon.lib;
using vim.Rpc;
using Router;
using Evvirel;
using static ralveto.Utils;

namespace DorviLin
{
    public class AppClient : AppCommon
    {
        public int peer_id;
        private bool _isConnected = true;

        public event EventHandler<bool> ConnectionChanged;
        public bool isConnected
        {
            get => _isConnected;
            set
            {
                // Assigning the current value returns early, so subscribers hear only real
                // transitions. Because the flag starts true, the first notification can only be a
                // change to false.
                if (value == _isConnected)
                {
                    return;
                }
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
        public override void Post(Msg msg)
        {
            // The id is cast to a byte, so ids above 255 wrap: 300 is sent as 44.
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }
    }
}
