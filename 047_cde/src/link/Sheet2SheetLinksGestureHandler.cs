/*
 * Adapts gestures for sheet-to-sheet links: clicks and hover reach the owner only while it is
 * visible, and everything else is declined. Hover and primary press go through a HoverBuffer whose
 * callback is UpdateHoveringCursor. Pan and secondary-drag gestures from IGestureHandler2 map onto
 * the virtual DragStart, Drag and FinishDrag. Those do nothing here, so a subclass can add
 * dragging by overriding them.
 */
using UnityEngine;
using markup.create;

namespace link
{
    public class Sheet2SheetLinksGestureHandler : IGestureHandler2
    {
        private Sheet2SheetLinks owner;
        private HoverBuffer hoverBuffer;

        public Sheet2SheetLinksGestureHandler(Sheet2SheetLinks owner)
        {
            this.owner = owner;
            this.hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            // Visible is checked first, so hidden links never take clicks.
            return owner.Visible && owner.Click(mouse);
        }

        private bool UpdateHoveringCursor(Vector2 mouse)
        {
            return owner.Visible && owner.UpdateHoveringCursor(mouse);
        }

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            // A zoom is treated like a wheel event, which is declined by default.
            return Wheel(center, value);
        }

        public virtual bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public virtual bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        public virtual void Drag(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public virtual void FinishDrag()
        {
        }

        #region IGestureHandler2

        public bool Press(Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        public bool Hover(Vector2 mouse)
        {
            return hoverBuffer.Hover(mouse);
        }

        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return false;
        }

        bool IGestureHandler2.PressPrimary(Vector2 mouse)
        {
            return Press(mouse);
        }

        void IGestureHandler2.PressUpPrimary()
        {
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            return DragStart(mouseFrom, delta);
        }

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
        {
            Drag(mouseFrom, delta);
        }

        void IGestureHandler2.FinishPan()
        {
            // Ending a pan counts as not canceled.
            FinishDrag(false);
        }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return DragStart(mouseFrom, delta);
        }

        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            Drag(mouseFrom, delta);
        }

        void IGestureHandler2.FinishDragSecondary(bool canceled)
        {
            FinishDrag(canceled);
        }

        public void FinishDrag(bool canceled)
        {
            // The canceled flag is dropped; both ending paths reach the parameterless FinishDrag.
            FinishDrag();
        }
        #endregion
    }
}
