
/*
 * A hidden sheet-viewer mode. It reports itself invisible, has no open data for the current sheet
 * or for sheet links, sets an arrow cursor and subscribes when created, and unsubscribes on Exit.
 */
namespace Split.SheetViewer
{
    public class MinimizedMode : ModeBase
    {
        public override bool IsVisible => false;


        public MinimizedMode(SheetViewerComponentLogic.SharedData shared) : base(shared)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.ARROW);
            Subscribe();
        }

        public override SheetViewerOpenData GetCurrentOpenData()
        {
            return null;
        }

        public override SheetViewerOpenData GetSheetLinkOpenData(Sheet2SheetLinks.SheetLinkOpenData linkOpenData)
        {
            return null;
        }

        public override void Exit()
        {
            Unsubscribe();
        }
    }
}
