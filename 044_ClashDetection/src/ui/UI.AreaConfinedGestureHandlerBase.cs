/*
 * Generic base for the area-confined gesture wrappers. It holds the wrapped handler and the area,
 * and forwards the shared gestures only when their point lies inside the area; otherwise it
 * returns false without calling the handler. Hover also records whether the pointer is inside, for
 * the derived classes to use. DragStart, Drag and Wheel are virtual so that subclasses can add
 * state around them.
 */
using aux;
using UnityEngine;

namespace UI
{
    public class AreaConfinedGestureHandlerBase<HANDLER> where HANDLER : IGestureHandlerBase
    {
        /// <summary>
        /// Protected so that derived wrappers can forward their own extra gestures to it.
        /// </summary>
        protected readonly HANDLER gestureHandler;
        private readonly RectTransform area;

        /// <summary>
        /// Set by every Hover call and kept until the next one, so it reflects the last hovered
        /// position.
        /// </summary>
        protected bool isHovered;

        public AreaConfinedGestureHandlerBase(HANDLER gestureHandler, RectTransform area)
        {
            this.gestureHandler = gestureHandler;
            this.area = area;
        }


        public bool BlockMouseDown(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.BlockMouseDown(mouse);
        }

        public bool Click(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.Click(mouse);
        }

        public bool DoubleClick(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                return false;
            }

            return gestureHandler.DoubleClick(mouse);
        }

        public bool Hover(Vector2 mouse)
        {
            if (!CheckIsGestureInAllowedArea(mouse))
            {
                // The flag is cleared before returning, so the derived Wheel rejects input while
                // the pointer is outside.
                isHovered = false;
                return false;
            }

            isHovered = true;
            return gestureHandler.Hover(mouse);
        }

        public virtual bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!CheckIsGestureInAllowedArea(mouseFrom))
            {
                return false;
            }

            return gestureHandler.DragStart(mouseFrom, delta);
        }


        /// <summary>
        /// Drag is not area-checked here, so a drag that began inside can continue anywhere unless
        /// a subclass overrides this.
        /// </summary>
        public virtual void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            gestureHandler.Drag(mouseFrom, delta);
        }

        public virtual bool Wheel(Vector2 center, float value)
        {
            if (!CheckIsGestureInAllowedArea(center))
            {
                return false;
            }

            return gestureHandler.Wheel(center, value);
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            if (!CheckIsGestureInAllowedArea(center))
            {
                return false;
            }

            return gestureHandler.ZoomGesture(center, value);
        }

        /// <summary>
        /// The single containment test behind every check in the wrappers, done with
        /// UnityHelpersShared.RectangleContainsUIPoint on the area.
        /// </summary>
        protected bool CheckIsGestureInAllowedArea(Vector2 mouse)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(area, mouse);
        }
    }
}
