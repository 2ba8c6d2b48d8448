/*
 * Forwards each gesture callback to the handler of whichever layer is current in the context at
 * the moment of the call, so a call to context.RefreshCurrentLayer re-routes input without
 * re-registering this object. When there is no current layer, callbacks that return bool report
 * false (not handled) and void ones do nothing.
 */
using UnityEngine;
using UnityEngine.Pool;

namespace markup.create
{
    public class CurrentLayerGestureHandler : IGestureHandler2, IHaveInertia
    {
        /// <summary>
        /// Only the context is kept; the current layer is read again on every call instead of being
        /// cached.
        /// </summary>
        private IContext context;

        public CurrentLayerGestureHandler(IContext context)
        {
            this.context = context;
        }

        bool IGestureHandlerBase.BlockMouseDown(Vector2 mouse) // Click Without dragging Started
        {
            // The null-conditional applies to currentLayer, and ?? false turns a missing layer
            // into "not handled".
            return context.currentLayer?.handler.BlockMouseDown(mouse) ?? false;
        }

        bool IGestureHandlerBase.Click(Vector2 mouse) // single Click
        {
            return context.currentLayer?.handler.Click(mouse) ?? false;
        }

        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return context.currentLayer?.handler.RightClick(mouse) ?? false;
        }

        bool IGestureHandlerBase.DoubleClick(Vector2 mouse)
        {
            return context.currentLayer?.handler.DoubleClick(mouse) ?? false;
        }

        void IGestureHandlerBase.Drag(Vector2 mouseFrom, Vector2 delta) // While Dragging State
        {
            context.currentLayer?.handler.Drag(mouseFrom, delta);
        }

        /// <summary>
        /// Pan, primary drag and secondary drag each keep their own start, step and finish calls,
        /// and each is passed on separately so the layer handler sees the same sequence it would
        /// get directly.
        /// </summary>
        void IGestureHandler2.FinishPan()
        {
            context.currentLayer?.handler.FinishPan();
        }

        bool IGestureHandlerBase.DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return context.currentLayer?.handler.DragStart(mouseFrom, delta) ?? false;
        }

        void IGestureHandler2.FinishDrag(bool canceled) // endDrag or click if Not dragging
        {
            context.currentLayer?.handler.FinishDrag(canceled);
        }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return context.currentLayer?.handler.DragStartSecondary(mouseFrom, delta) ?? false;
        }

        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            context.currentLayer?.handler.DragSecondary(mouseFrom, delta);
        }

        void IGestureHandler2.FinishDragSecondary(bool canceled)
        {
            context.currentLayer?.handler.FinishDragSecondary(canceled);
        }

        /// <summary>
        /// Release of the primary press is forwarded even when no drag started, so the layer
        /// handler can pair it with PressPrimary.
        /// </summary>
        void IGestureHandler2.PressUpPrimary()
        {
            context.currentLayer?.handler.PressUpPrimary();
        }

        bool IGestureHandlerBase.Hover(Vector2 mouse)
        {
            return context.currentLayer?.handler.Hover(mouse) ?? false;
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            return context.currentLayer?.handler.PanStart(mouseFrom, delta) ?? false;
        }

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
        {
            context.currentLayer?.handler.Pan(mouseFrom, delta);
        }

        bool IGestureHandler2.PressPrimary(Vector2 mouse)
        {
            return context.currentLayer?.handler.PressPrimary(mouse) ?? false;
        }

        /// <summary>
        /// Zoom is forwarded on its own rather than turned into Wheel here; whether the two share
        /// logic is decided by the layer handler.
        /// </summary>
        bool IGestureHandlerBase.ZoomGesture(Vector2 center, float value)
        {
            return context.currentLayer?.handler.ZoomGesture(center, value) ?? false;
        }

        bool IGestureHandlerBase.Wheel(Vector2 center, float value)
        {
            return context.currentLayer?.handler.Wheel(center, value) ?? false;
        }
    }
}
