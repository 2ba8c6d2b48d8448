/*
 * Editor master that remembers its linked viewer mirror: onLink stores it, onUnlink clears it, and
 * onCancelLink changes nothing.
 */
namespace DorviLin
{
    public class AppEditorMasterClient : AppMasterClient
    {
        public AppViewerMirrorClient appViewer = null;

        public virtual void onLink(AppViewerMirrorClient appViewer) { this.appViewer = appViewer; }
        public virtual void onCancelLink() { }
        public virtual void onUnlink() { appViewer = null; }

        public AppEditorMasterClient(AppConfig config) : base(config) { }
    }
}
