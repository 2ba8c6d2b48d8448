/*
 * Represents one peer on the service side as an AppCommon, tracking its connection state and
 * sending its messages. Outgoing messages are stamped with this peer's id and written to the
 * router shared through ServiceClient.Singleton, which also supplies the master app.
 */
using System;
using System.Security.Cryptography;
using Evvirelproto;
using EvvirelIPC;
using Service.Common;

namespace DorviLin
{
    /// <summary>
    /// AppServer client descriptor, holding enough information for internal processing of that client
    /// </summary>
    public class AppClient : AppCommon
    {
        public int peer_id = 0;
        public event EventHandler<bool> ConnectionChanged;

        /// <summary>
        /// Starts true, so a new client counts as connected before any change event fires.
        /// </summary>
        private bool _isConnected = true;

        public bool isConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                // Returns early on an unchanged value, so ConnectionChanged fires only on a real
                // transition, not on repeated false.
                if (value == _isConnected)
                    return;
                _isConnected = value;
                if (ConnectionChanged != null)
                    ConnectionChanged(this, _isConnected);
            }
        }

        public override int PeerID
        {
            get
            {
                return peer_id;
            }
        }

        public override bool IsConnected
        {
            get
            {
                return isConnected;
            }
        }
        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }

        public override AppCommon AppMaster
        {
            get
            {
                return ServiceClient.Singleton.appMaster;
            }
        }

        public override void Post(Router.Msg message)
        {
            // Narrowing to byte keeps only the low 8 bits; for example, peer id 256 becomes 0.
            message.peer_id = (byte)this.PeerID;
            ServiceClient.Singleton.router.write(message);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }
    }
}
