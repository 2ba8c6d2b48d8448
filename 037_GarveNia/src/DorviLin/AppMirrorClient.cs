using static DorviLin.AppCommon;

namespace DorviLin
{
	/// <summary>
	/// Base for clients that stand for a remote peer; start and end hooks do nothing by default.
	/// </summary>
	public class AppMirrorClient : AppClient
	{
		public virtual void OnStart()
		{
		}
		public virtual void OnEnd()
		{
		}

		public AppMirrorClient( int peer_id, AppConfig config ) : base( peer_id, config ) { }
	}
}
