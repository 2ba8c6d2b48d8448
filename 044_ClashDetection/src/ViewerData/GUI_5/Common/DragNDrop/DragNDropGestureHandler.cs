/*
 * Lets the user reorder the items of a ScrollRect list by dragging them. The input system drives
 * it through Hover, DragStart, Drag and FinishDrag. DragStart picks the item under the pointer.
 * Drag moves the drag phantom by the pointer delta and shows the drop phantom over the item the
 * pointer is on. FinishDrag raises OnMoveItemByDragRequested with the dragged item, the target and
 * whether to place it below. Incoming positions are in UI space and are converted with
 * AdoptUIToScreen before every screen-space hit test. Losing application focus ends a drag as if
 * it were released.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ViewerData.GUI_5.Common.DragNDrop
{
    public abstract class DragNDropGestureHandler
    {
        /// <summary>
        /// Parts the handler reads once in its constructor: the two phantom views and the
        /// ScrollRect whose viewport and content bound every drop test.
        /// </summary>
        public class Context
        {
            public IDragPhantom dragPhantom = null!;
            public IDropPhantom dropPhantom = null!;
            public ScrollRect mainScroll = null!;
        }
    }

    public class DragNDropGestureHandler<TItem> : DragNDropGestureHandler, IAdvancedGestureHandler where TItem : class, IDragNDropItem
    {
        /// <summary>
        /// isPreferBelow is true when the item should land below target and false when it should
        /// land above it.
        /// </summary>
        public delegate void MoveItemDelegate(TItem item, TItem target, bool isPreferBelowTarget);

        public event MoveItemDelegate? OnMoveItemByDragRequested;

        private const int ScrollOnBorderSpeed = 60;

        private readonly IDragPhantom dragPhantom;
        private readonly IDropPhantom dropPhantom;
        private readonly ScrollRect scroll;
        private readonly SelInspector.ScrollOnBorder scrollOnBorder;
        /// <summary>
        /// Enumerated afresh on every hit test, so items added or removed mid-drag are seen on the
        /// next pointer move.
        /// </summary>
        private readonly IEnumerable<TItem> itemsGetter;

        /// <summary>
        /// Null whenever no drag is in progress; Hover, FinishDrag and the focus handler all branch
        /// on it.
        /// </summary>
        private TItem? draggingItem;
        /// <summary>
        /// Screen-space position from the latest Drag; FinishDrag receives no position and reuses
        /// this one for the final drop test.
        /// </summary>
        private Vector2 lastMouseScreenPos;

        public DragNDropGestureHandler(IEnumerable<TItem> itemsGetter, Context dragNDropContext)
        {
            // Lets a drag end when the window loses focus, in case the release would otherwise
            // never be delivered.
            Application.focusChanged += HandleFocusChange;
            this.itemsGetter = itemsGetter;
            dragPhantom = dragNDropContext.dragPhantom;
            dropPhantom = dragNDropContext.dropPhantom;
            scroll = dragNDropContext.mainScroll;
            scrollOnBorder = new SelInspector.ScrollOnBorder(scroll, scroll.viewport, 0.1f, false, true, ScrollOnBorderSpeed, false, false);
        }

        /// <param name="mouseFrom">начальная позиция курсора</param>
        /// <param name="delta">смещение cразу после начального клика</param>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // The out argument writes the hit item straight into the field, so a successful test
            // also starts the drag state.
            if (!CheckIsMouseOverDragable(mouseFrom.AdoptUIToScreen(), out draggingItem))
            {
                return false;
            }

            if (draggingItem != null)
            {
                dragPhantom.HandleStartDrag(draggingItem);
                // One Drag step places both phantoms at once. The end-drag event with the left
                // button then makes the ScrollRect stop any drag of its own begun by the same
                // press.
                Drag(mouseFrom, delta);
                scroll.OnEndDrag(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left});
            }

            return draggingItem != null;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // The border scroller gets the raw UI-space position, while the drop test below uses
            // the converted screen point.
            scrollOnBorder.OnMouseHover(mouseFrom);
            dragPhantom.HandleDrag(delta);
            var point = mouseFrom.AdoptUIToScreen();

            if (CheckIsMouseInValidDropArea(draggingItem, point, out var resultItem, out var isPreferBelow))
            {
                ProcessMouseInDropArea(dropPhantom, resultItem, isPreferBelow);
            }
            else
            {
                dropPhantom.Hide();
            }

            // Stored already converted to screen space, matching what CheckIsMouseInValidDropArea
            // expects in FinishDrag.
            lastMouseScreenPos = point;
        }

        protected virtual void ProcessMouseInDropArea(IDropPhantom dropPhantom, TItem targetItem, bool isPreferBelow)
        {
            // A target without an active drop rect gets no marker, so the phantom is hidden
            // instead of left at an old spot.
            var rt = targetItem.GetActiveDropTargetRT();
            if (rt == null)
            {
                dropPhantom.Hide();
                return;
            }

            var dropAreaScreenRect = GetDropAreaScreenRect(rt);
            dropPhantom.TryShow(dropAreaScreenRect, isPreferBelow);
        }

        public void FinishDrag()
        {
            // Both phantoms are cleared before the null check, so they hide even when no item was
            // being dragged.
            dragPhantom.HandleStopDrag();
            dropPhantom.Hide();

            if (draggingItem == null)
            {
                return;
            }
            
            // The drop is judged at the last Drag position; if it lies outside every valid area,
            // no move is requested and the drag just ends.
            if (CheckIsMouseInValidDropArea(draggingItem, lastMouseScreenPos, out var resultItem, out var isPreferBelow))
            {
                OnMoveItemByDragRequested?.Invoke(draggingItem, resultItem, isPreferBelow);
            }

            // Clearing the item lets Hover show the hand cursor again and lets the next DragStart
            // begin fresh.
            draggingItem = null;
        }

        public bool Hover(Vector2 mouse)
        {
            if (draggingItem == null)
            {
                mouse = mouse.AdoptUIToScreen();

                // The hand cursor is set only while nothing is being dragged and the pointer is
                // over an item's drag handle.
                if (CheckIsMouseOverDragable(mouse, out var _))
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.HAND_INTERACT);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first item, in enumeration order, whose active drag rect contains the point.
        /// The item already being dragged is skipped.
        /// </summary>
        private bool CheckIsMouseOverDragable(Vector2 mouseScreenPos, out TItem? resultItem)
        {
            foreach (var item in itemsGetter)
            {
                if (!item.Equals(draggingItem))
                {
                    var rt = item.GetActiveDragableRT();
                    if (rt != null && rt.RectangleContainsScreenPoint(mouseScreenPos))
                    {
                        resultItem = item;
                        return true;
                    }
                }
            }

            resultItem = null;
            return false;
        }

        /// <summary>
        /// A drop counts only inside the scroll viewport. Inside the content rect, the pointer must
        /// hit another item's drop rect. In viewport space outside the content, a point under the
        /// content's top edge targets the last item from below; otherwise it targets the first item
        /// from above.
        /// </summary>
        protected virtual bool CheckIsMouseInValidDropArea(TItem draggingItem, Vector2 mouseScreenPos,  out TItem? resultItem, out bool isPreferBelow)
        {
            resultItem = null;
            isPreferBelow = false;

            if (GetDropAreaScreenRect(scroll.viewport).Contains(mouseScreenPos))
            {
                var contentDropArea = GetDropAreaScreenRect(scroll.content);
                if (contentDropArea.Contains(mouseScreenPos))
                {
                    foreach (var item in itemsGetter)
                    {
                        if (!item.Equals(draggingItem))
                        {
                            var rt = item.GetActiveDropTargetRT();
                            if (rt is {})
                            {
                                var dropAreaScreenRect = GetDropAreaScreenRect(rt);
                                if (dropAreaScreenRect.Contains(mouseScreenPos))
                                {
                                    var areaCenter = dropAreaScreenRect.center;
                                    // Screen y grows upward, so the lower half means below: for a
                                    // rect spanning y 100 to 140, the center is 120, and a pointer
                                    // at 110 gives true.
                                    isPreferBelow = mouseScreenPos.y < areaCenter.y;

                                    resultItem = item;
                                    return true;
                                }
                            }
                        }
                    }
                }
                else if (mouseScreenPos.y < contentDropArea.yMax)
                {
                    var item = itemsGetter.LastOrDefault();
                    if (item != null && !item.Equals(draggingItem))
                    {
                        isPreferBelow = true;
                        resultItem = item;
                        return true;
                    }
                }
                else if (mouseScreenPos.y > contentDropArea.yMin)
                {
                    var item = itemsGetter.FirstOrDefault();
                    if (item != null && !item.Equals(draggingItem))
                    {
                        isPreferBelow = false;
                        resultItem = item;
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Maps the rect's local min and max corners to world space, then to screen pixels through
        /// the UI camera, and builds a rect from them.
        /// </summary>
        private Rect GetDropAreaScreenRect(RectTransform dropArea)
        {
            var pointMin = dropArea.TransformPoint(dropArea.rect.min);
            var pointMax = dropArea.TransformPoint(dropArea.rect.max);

            var screenPointMin = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, pointMin);
            var screenPointMax = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, pointMax);
            return Rect.MinMaxRect(screenPointMin.x, screenPointMin.y, screenPointMax.x, screenPointMax.y);
        }

        private void HandleFocusChange(bool isFocused)
        {
            // Only an active drag is finished, so focus changes between drags do nothing.
            if (!isFocused && draggingItem != null)
            {
                FinishDrag();
            }
        }

        /// <summary>
        /// This handler acts only on hover and drag gestures; the remaining input callbacks do
        /// nothing and return false.
        /// </summary>
        public void PressUp()
        {
        }

        public bool RightClick(Vector2 mouse)
        {
            return false;
        }

        public bool Press(Vector2 mouse)
        {
            return false;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }
    }

}
