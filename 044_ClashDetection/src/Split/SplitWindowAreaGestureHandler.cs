/*
 * Wraps another gesture handler: press and right-click pass through only inside a RectTransform
 * area, and drag start and finish are reported to CurrentSheetGlobalContext.
 */
using UI;
using UnityEngine;

namespace Split
{
    public class SplitWindowAreaGestureHandler : AreaConfinedGestureHandlerBase<IAdvancedGestureHandler>, IAdvancedGestureHandler
    {
        public SplitWindowAreaGestureHandler(IAdvancedGestureHandler gestureHandler, RectTransform area) : base(gestureHandler, area)
        {
            aux.TypeHelperShared.LogTask("REV-23913");
        }

        public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            var a = base.DragStart(mouseFrom, delta);

            // The dragging state follows the base result, so a drag the base rejects sets it to
            // false.
            CurrentSheetGlobalContext.Instance.SetDraggingSheetState(a);
            return a;
        }

        public void FinishDrag()
        {
            // The dragging state is cleared before the wrapped handler finishes the drag.
            CurrentSheetGlobalContext.Instance.SetDraggingSheetState(false);
            gestureHandler.FinishDrag();
        }

        public bool Press(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.Press(mouse);
        }

        public void PressUp()
        {
            // No area check here, so a press that starts inside the area still gets its release
            // even when it ends outside.
            gestureHandler.PressUp();
        }

        public bool RightClick(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.RightClick(mouse);
        }
    }
}
