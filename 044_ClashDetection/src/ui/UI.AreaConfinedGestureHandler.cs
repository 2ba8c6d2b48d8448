/*
 * Wraps an IGestureHandler, adding area checks for Press and drag tracking on top of the base
 * wrapper. A drag continues only while its pointer stays inside the area, and the drag is ended as
 * soon as it leaves. The wheel is accepted only when the last Hover call was inside the area.
 */
using aux;
using UnityEngine;

namespace UI
{
    public class AreaConfinedGestureHandler : AreaConfinedGestureHandlerBase<IGestureHandler>, IGestureHandler
    {
        /// <summary>
        /// True from a DragStart that the wrapped handler accepted until FinishDrag resets it.
        /// </summary>
        private bool isDragged;

        public AreaConfinedGestureHandler(IGestureHandler gestureHandler, RectTransform area) : base(gestureHandler, area) { }


        public bool Press(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.Press(mouse);
        }

        public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // False when the start point is outside the area or the wrapped handler rejects the
            // drag; later Drag calls are then ignored.
            isDragged = base.DragStart(mouseFrom, delta);
            return isDragged;
        }


        public override void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (!isDragged)
            {
                return;
            }

            if (!CheckIsGestureInAllowedArea(mouseFrom))
            {
                // Leaving the area ends the drag, and FinishDrag clears isDragged, so any further
                // moves of this drag are dropped.
                FinishDrag();
                TypeHelperShared.LogTask("REV-23913");
                return;
            }

            base.Drag(mouseFrom, delta);
        }

        public void FinishDrag()
        {
            // Does nothing without an active drag, so the wrapped FinishDrag runs at most once per
            // drag.
            if (!isDragged)
            {
                return;
            }

            isDragged = false;
            gestureHandler.FinishDrag();
        }

        public override bool Wheel(Vector2 center, float value)
        {
            // reject wheel unless we are hovering
            if (!isHovered)
            {
                // The base Wheel still checks that the wheel's center point is inside the area.
                return false;
            }

            return base.Wheel(center, value);
        }
    }
}
