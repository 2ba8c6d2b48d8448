namespace DorviLin
{
	/// <summary>
	/// Adds no behaviour to the mirror base.
	/// </summary>
	public class AppEditorMirrorClient : AppMirrorClient
	{
		public AppEditorMirrorClient( int peer_id, AppConfig config ) : base( peer_id, config ) { }
	}
}
