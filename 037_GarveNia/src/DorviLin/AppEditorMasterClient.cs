namespace DorviLin
{
	public class AppEditorMasterClient : AppMasterClient
	{
		public AppViewerMirrorClient appViewer;

		/// <summary>
		/// Keeps the linked viewer until onUnlink; onCancelLink leaves it unchanged.
		/// </summary>
		public virtual void onLink( AppViewerMirrorClient appViewer ) { this.appViewer = appViewer; }

		public virtual void onCancelLink() { }

		public virtual void onUnlink() { appViewer = null; }

		public AppEditorMasterClient( AppConfig config ) : base( config ) { }
	}
}
