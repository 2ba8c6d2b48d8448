using System;

namespace DorviLin
{
	public class AppMasterClient : AppClient
	{
		public AppShareMirrorClient appShare;
		/// <summary>
		/// Reports the shared router state, not a per-client connection.
		/// </summary>
		public override bool IsConnected => ServiceClient.Singleton.router.IsConnected;

		public System.Action<AppClient> ActionOnConnected;
		public System.Action<AppClient> ActionOnDisconnected;

		/// <summary>
		/// Keeps a reference to the share mirror so other code can reach it while it stays
		/// connected.
		/// </summary>
		public virtual void OnConnected( AppClient app )
		{
			if( app is AppShareMirrorClient tmp )
			{
				appShare = tmp;
			}
			ActionOnConnected?.Invoke( app );
		}

		public override void OnDisconnected( AppClient app )
		{
			base.OnDisconnected( app );
			// Cleared on any share mirror disconnect, not only the one stored.
			if( app is AppShareMirrorClient )
			{
				appShare = null;
			}
			ActionOnDisconnected?.Invoke( app );
		}

		/// <summary>
		/// Peer id -1 marks the master side of the link.
		/// </summary>
		public AppMasterClient( AppConfig config ) : base( -1, config )
		{
			ralveto.ExceptionSubmit.InitSentry( config.type.ToString() );
		}
	}
}
