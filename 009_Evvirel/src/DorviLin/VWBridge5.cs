/*
 * Defines the app objects for this bridge: a master built from a fixed 5.0 config, and a client
 * identified by a peer id. The client stamps each outgoing message with its peer id and writes it
 * through the shared ServiceClient singleton's router. It raises ConnectionChanged only when its
 * connection flag changes.
 */
using amazon;
using amazon.lib;
using Evvirel;
using SharedGui.Cads;
using System;
using System.Windows;

namespace DorviLin
{
    class AppVectorWorksADMaster : AppCadMasterClient
    {
        /// <summary>
        /// The version is always 5.0, whatever app_type is passed, and the second base argument is
        /// null.
        /// </summary>
        public AppVectorWorksADMaster(AppType app_type, string cad_custom_id) : base(new AppConfig(cad_custom_id) { type = app_type,
            major_version = 5,
            minor_version = 0
        }, null)
        {
            Log.Write("Sending to statistics: {0}", cad_custom_id);
        }
    }

    public class AppClient : AppCommon
    {
        public int peer_id;

        bool _isConnected = true;
        public bool isConnected
        {
            get => _isConnected;
            set
            {
                // Returning on an equal value means subscribers hear only real transitions; since
                // the flag starts true, setting true first raises nothing.
                if (value == _isConnected) return;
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
            // In an unchecked context the byte cast keeps the low 8 bits, so peer_id 300 is sent
            // as 44.
            msg.peer_id = (byte)PeerID;

            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            // Passes the given app to rpc, not this instance.
            rpc.OnDisconnected(app);
        }

        public event EventHandler<bool> ConnectionChanged;
    }

}
