/*
 * Wraps an IGestureHandler2 so that it only gets gestures that begin inside a RectTransform area.
 * RightClick, PressPrimary, PanStart and DragStartSecondary return false without reaching the
 * wrapped handler when their point is outside. PressUpPrimary, Pan, FinishPan, FinishDrag,
 * DragSecondary and FinishDragSecondary are forwarded without a check, so a gesture that began
 * inside can move and end outside. The shared gestures come from the base class.
 */
using aux;
using UnityEngine;

namespace UI
{
    public class AreaConfinedGesture2Handler : AreaConfinedGestureHandlerBase<IGestureHandler2>, IGestureHandler2
    {
        public AreaConfinedGesture2Handler(IGestureHandler2 gestureHandler, RectTransform area) : base(gestureHandler, area) { }


        public bool RightClick(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.RightClick(mouse);
        }

        public bool PressPrimary(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.PressPrimary(mouse);
        }

        /// <summary>
        /// The release is never filtered, so a press that started inside always reaches its end in
        /// the wrapped handler.
        /// </summary>
        public void PressUpPrimary()
        {
            gestureHandler.PressUpPrimary();
        }


        public bool PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!CheckIsGestureInAllowedArea(mouseFrom))
            {
                return false;
            }

            return gestureHandler.PanStart(mouseFrom, delta);
        }
        /// <summary>
        /// Only PanStart is checked; once a pan has begun, it follows the pointer anywhere.
        /// </summary>
        public void Pan(Vector2 mouseFrom, Vector2 delta)
        {
            gestureHandler.Pan(mouseFrom, delta);
        }
        public void FinishPan()
        {
            gestureHandler.FinishPan();
        }

        /// <summary>
        /// Forwarded as-is; unlike AreaConfinedGestureHandler, this wrapper keeps no drag state.
        /// </summary>
        public void FinishDrag(bool canceled)
        {
            gestureHandler.FinishDrag(canceled);
        }

        public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            if (!CheckIsGestureInAllowedArea(mouseFrom))
            {
                return false;
            }

            return gestureHandler.DragStartSecondary(mouseFrom, delta);
        }

        /// <summary>
        /// Only DragStartSecondary is area-checked; the moves and the finish always pass through.
        /// </summary>
        public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            gestureHandler.DragSecondary(mouseFrom, delta);
        }

        public void FinishDragSecondary(bool canceled)
        {
            gestureHandler.FinishDragSecondary(canceled);
        }
    }
}
