/*
 * Represents one connected peer as an application endpoint. Outgoing messages are stamped with
 * this peer's id and written to the shared service router. Changes to the connection state are
 * announced through ConnectionChanged, and disconnect notices are passed on to rpc.
 */
using amazon.lib;
using DorviLin;
using SelectionStorage;
using System;
using System.Diagnostics.CodeAnalysis;
using ralveto;

namespace DorviLin
{
    public class AppClient : AppCommon
    {
        public int peer_id = 0;

        public event EventHandler<bool> ConnectionChanged;
        public bool isConnected
        {
            get => _isConnected;
            set
            {
                // The event fires only on a real change. Because the backing field starts as true,
                // setting true on a new instance raises nothing.
                if (value == _isConnected)
                    return;
                _isConnected = value;
                ConnectionChanged?.Invoke(this, _isConnected);
            }
        }

        public override int PeerID => peer_id;
        public override bool IsConnected => isConnected;
        public override AppCommon AppMaster => ServiceClient.Singleton.appMaster;

        public override void Post(ralveto.Router.Msg msg)
        {
            // The byte cast keeps only the low 8 bits of the id, so an id of 300 is sent as 44.
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }

        private bool _isConnected = true;

        public AppClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }
    }
}
