/*
 * Master-side app that holds at most one linked viewer mirror. onLink stores the viewer and
 * onUnlink clears it, while onCancelLink does nothing, and subclasses can override all three.
 */
using vim;

namespace DorviLin
{
    // Represents app on master side
    public class AppEditorMasterClient : AppMasterClient
    {
        public AppViewerMirrorClient appViewer;

        public AppEditorMasterClient(AppConfig config) : base(config)
        {
        }

        public virtual void onLink(AppViewerMirrorClient appViewer)
        {
            this.appViewer = appViewer;
        }

        public virtual void onCancelLink()
        {
            
        }

        public virtual void onUnlink()
        {
            appViewer = null;
        }
    }
}
