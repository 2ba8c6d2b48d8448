/*
 * Models one peer app: a connection flag that raises ConnectionChanged only when its value
 * actually changes, and Post, which stamps each message with this peer's id before handing it to
 * the shared ServiceClient router.
 */
using System;

namespace DorviLin
{
	public class AppClient : AppCommon
	{
		private bool _isConnected = true;

		public int peer_id;

		public event EventHandler<bool> ConnectionChanged;

		public bool isConnected
		{
			get
			{
				return _isConnected;
			}
			set
			{
				if (value == _isConnected)
					return;

				_isConnected = value;
				ConnectionChanged?.Invoke(this, _isConnected);
			}
		}

		public override int PeerID { get { return peer_id; } }
		public override bool IsConnected { get { return isConnected; } }

		public override AppCommon AppMaster { get { return ServiceClient.Singleton.appMaster; } }

		public AppClient(int peer_id, AppConfig config)
			: base(config)
		{
			this.peer_id = peer_id;
		}

		public override void Post(Router.Msg msg)
		{
			// The cast keeps only the low 8 bits, so peer id 300 goes out as 44.
			msg.peer_id = (byte)PeerID;
			ServiceClient.Singleton.router.write(msg);
		}

		public virtual void OnDisconnected(AppClient app) 
		{
			rpc.OnDisconnected(app);
		}
	}


} // DorviLin
