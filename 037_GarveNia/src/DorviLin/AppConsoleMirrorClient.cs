using System.Collections.Generic;

namespace DorviLin
{
	public class AppConsoleMirrorClient : AppMirrorClient
	{
		public AppConsoleMirrorClient( int peer_id, AppConfig config ) : base( peer_id, config ) { }

		/// <summary>
		/// Forwards each new log line as a single-item list so the receiver handles history and
		/// live lines alike.
		/// </summary>
		private void OnMsg( string logMsg )
		{
			MsgStrings ss = new MsgStrings() { list = new List<string>() { logMsg } };
			rpc.action( "rpcOnLog", MsgStrings.SerializeToBytes( ss ) );
		}

		public override void OnStart()
		{
			SLog.OnMsg += OnMsg;
			// Sends the existing log after subscribing, so lines logged in between may arrive
			// twice but none are lost.
			MsgStrings ss = new MsgStrings() { list = SLog.GetLog() };
			rpc.action( "rpcOnLog", MsgStrings.SerializeToBytes( ss ) );
		}
		public override void OnEnd()
		{
			SLog.OnMsg -= OnMsg;
		}
	}
}
