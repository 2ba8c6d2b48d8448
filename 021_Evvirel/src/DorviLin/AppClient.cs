/*
 * Represents a numbered remote peer: it tracks the peer's connection state and sends outgoing
 * messages through the shared router, stamped with the peer's id.
 */
using Translation;
using Geometry;
using System;
using System.Collections.Concurrent;
using Service.Common;
using SharedGui.Cads;
using static DorviLin.ServiceClient;
using Evvirel.Core.Geometry;
using TrackerUtility;

namespace DorviLin
{
    public class AppClient : AppCommon
    {
        public int peer_id = 0;

        /// <summary>
        /// Starts true, so a new client counts as connected and no event fires until it first goes
        /// false.
        /// </summary>
        private bool _isConnected = true;
        public event EventHandler<bool> ConnectionChanged;

        public bool isConnected 
        { 
            get => _isConnected;
            set
            {

                // Setting the same value again returns early, so ConnectionChanged fires only on
                // real transitions.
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

        public override void Post(Router.Msg msg)
        {
            // The cast keeps only the low byte, so peer id 300 is sent as 44.
            msg.peer_id = (byte)PeerID;
            Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }

    }
}
