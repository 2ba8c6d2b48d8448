// Written from its callers (ResultPanelController, ClashTestPanelController): the part of a clash
// panel that took a drag start (the header builder or the rows' drag and drop) and now follows the
// drag until it finishes. Not Unity's EventSystems.IDragHandler.
using UnityEngine;

namespace ClashDetection
{
    public interface IDragHandler
    {
        void DragHandle(Vector2 pos, Vector2 delta);
        void DragFinishHandle();
    }
}
