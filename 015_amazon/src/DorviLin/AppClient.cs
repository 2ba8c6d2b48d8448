/*
 * Represents a remote peer known by its peer id. Posts go through the shared router stamped with
 * that id, and the connection flag raises ConnectionChanged only when its value actually changes.
 */
using System;
using Newtonsoft.Json;

namespace DorviLin
{
    public class AppClient : AppCommon
    {
        public int peer_id; // id for peer to peer communication

        public event EventHandler<bool>? ConnectionChanged;
        /// <summary>
        /// Starts as connected, so a new client raises no event until it is first marked
        /// disconnected.
        /// </summary>
        private bool _isConnected = true;
        
        [JsonIgnore]
        public bool isConnected
        {
            get => _isConnected;
            set
            {
                if (value == _isConnected)
                    return;
                
                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }

        [JsonIgnore] public override int PeerID => peer_id;
        [JsonIgnore] public override bool IsConnected => isConnected;
        public override AppCommon? AppMaster => ServiceClient.Singleton.appMaster;

        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }

        public override void Post(Router.Msg msg)
        {
            // The id is cast to a byte, so only its low eight bits are sent; for example, 300
            // becomes 44.
            msg.peer_id = (byte) PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        /// <summary>
        /// AppCadMasterClient's override calls this base first, so the rpc object hears of the
        /// disconnect before that class's own cleanup.
        /// </summary>
        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }
    }
}
