/*
 * Stands for one peer application: it keeps the peer id and a connection flag whose setter raises
 * ConnectionChanged, and posts messages by stamping them with that id and writing them to the
 * ServiceClient singleton's router.
 */
using SharedGui;

namespace DorviLin
{
   public class AppClient : AppCommon
   {
      public int peer_id;

      private bool _isConnected = true;
      public bool isConnected
      {
         get => _isConnected;
         set
         {
            if (value == _isConnected) return;
            _isConnected = value;
            ConnectionChanged?.Invoke(this, _isConnected);
         }
      }

      public event System.EventHandler<bool> ConnectionChanged;

      public AppClient(int peer_id, AppConfig config) : base(config) { this.peer_id = peer_id; }

      public override int PeerID => peer_id;

      public override bool IsConnected => isConnected;

      public override AppCommon AppMaster => ServiceClient.Singleton.appMaster;

      public override void Post(Router.Msg msg)
      {
         // The byte cast keeps only the low 8 bits, so peer_id 257 is sent as 1.
         msg.peer_id = (byte)PeerID;
         ServiceClient.Singleton.router.write(msg);
      }

      public virtual void OnDisconnected(AppClient app)
      {
         rpc.OnDisconnected(app);
      }
   }
}
