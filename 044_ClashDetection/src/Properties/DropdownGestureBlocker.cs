/*
 * Gesture handler that claims pointer input over any open dropdown: a click, press, wheel or zoom
 * landing on a visible dropdown's blocker rectangle is reported as handled. Every claiming method
 * comes down to one hit test against the dropdowns given at construction. With none given, nothing
 * is ever claimed.
 */
using aux;
using iGUI;

namespace Properties
{
	public class DropdownGestureBlocker : IGestureHandler
    {
        private ui6.IDropdownWithRectBlocker[] dropdownsArray;

        public DropdownGestureBlocker(params ui6.IDropdownWithRectBlocker[] dropdowns)
        {
            dropdownsArray = dropdowns;
        }
        
        public bool BlockMouseDown(UnityEngine.Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        public bool Click(UnityEngine.Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        public bool DoubleClick(UnityEngine.Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        /// <summary>
        /// Drags are claimed or passed on at DragStart by their starting point, so the later drag
        /// steps have nothing to decide.
        /// </summary>
        public void Drag(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
        {
            
        }

        public bool DragStart(UnityEngine.Vector2 mouseFrom, UnityEngine.Vector2 delta)
        {
            return IsConsumeBySomething(mouseFrom);
        }

        public void FinishDrag()
        {
            
        }

        public bool Hover(UnityEngine.Vector2 mouse)
        {
            var consume = IsConsumeBySomething(mouse);
            if (consume)
            {
                // Forces the default cursor while the pointer is over an open dropdown.
                CursorManager.SetCursor(CursorManager.CURSOR.CURSOR_DEFAULT);
            }
            
            return consume;
        }

        public bool Press(UnityEngine.Vector2 mouse)
        {
            return IsConsumeBySomething(mouse);
        }

        public bool Wheel(UnityEngine.Vector2 center, float value)
        {
            return IsConsumeBySomething(center);
        }

        public bool ZoomGesture(UnityEngine.Vector2 center, float value)
        {
            return IsConsumeBySomething(center);
        }

        private bool IsConsumeBySomething(UnityEngine.Vector2 mouse)
        {
            // Input points arrive in UI coordinates and are converted to screen space before they
            // are compared with the blocker rectangles; the first visible match wins.
            mouse = UnityHelpersShared.AdoptUIToScreen(mouse);
            
            foreach (var dropdown in dropdownsArray)
            {
                if (dropdown.IsVisible && UnityHelpersShared.RectangleContainsScreenPoint(dropdown.BlockerRt, mouse))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
