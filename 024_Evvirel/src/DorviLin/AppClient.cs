/*
 * Represents one connected peer application: it keeps the peer's id and a connection flag, and
 * sends outgoing messages through the router and master held by the shared ServiceClient
 * singleton.
 */
using System;
using Service.Common;
using Service.Services.ObrorexService.NavisApp;
using static Service.Common.ServiceClient;

namespace DorviLin
{
    public  class AppClient : AppCommon
    {
        bool _isConnected = true;
        public int peer_id;
        public event EventHandler<bool> ConnectionChanged;
        public bool isConnected
        {
            get { return _isConnected; }
            set {
                // Assigning the current value is ignored, so ConnectionChanged fires only on a
                // real transition; the flag starts as true.
                if (value == _isConnected) return;
                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }




        public override int PeerID { get => peer_id; }
        public override bool IsConnected { get => isConnected;  }

        public override AppCommon AppMaster { get =>ServiceClient.Singleton.appMaster; }

        public override void Post(Router.Msg msg)
        {
            // The id is cast to byte, so in an unchecked context an id of 300 is stamped as 44.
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
