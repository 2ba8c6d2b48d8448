/*
 * Header cell view for one column. It reports whether the pointer is on its right border or its
 * body, resizes itself while its border is dragged, and answers position questions used to place a
 * moved column. ConsumeDragStart captures the border drag state, ConsumeDragRightBorder uses it,
 * and SetIsDragged(false) clears it. Width is read straight from the RectTransform, so it reflects
 * the clamp applied in SetWidth.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui.screens.SceneAndScheduler
{

    public class ColumnHeader : MonoBehaviour
    {
        [SerializeField] Text Name;
        [SerializeField] RectTransform rightBorder;
        public ColumnType columnType { get; private set; }

        public float width => rectTransform.rect.width;

        private RectTransform rectTransform;

        /// <summary>
        /// Mouse x and width at the moment a border drag started; the new width is always measured
        /// from these, not accumulated frame by frame.
        /// </summary>
        private float startDragX;
        private float startWidth;
        /// <summary>
        /// True while this header's right border is being dragged.
        /// </summary>
        private bool isDragged;

        public event Action OnChangeWidth;

        void Awake()
        {
            rectTransform = transform as RectTransform;
        }

        public void SetType(ColumnType type)
        {
            this.columnType = type;
        }

        public void SetName(string str)
        {
            Name.text = str;
        }

        /// <summary>
        /// Width is clamped to at least 70, so dragging a 100-wide header 50 units left gives 70,
        /// not 50.
        /// </summary>
        public void SetWidth(float w)
        {
            Vector2 sd = rectTransform.sizeDelta;
            sd.x = Mathf.Max(w, 70);
            rectTransform.sizeDelta = sd;
        }

        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }

        public HoverTarget ConsumeHover(Vector2 mouse)
        {
            return GetHoverTarget(mouse);
        }

        /// <summary>
        /// Only a border hit arms the resize; a DRAGAREA or NONE result leaves isDragged as it was.
        /// </summary>
        public HoverTarget ConsumeDragStart(Vector2 mousePos, Vector2 delta)
        {
            HoverTarget hover = GetHoverTarget(mousePos);
            if (hover == HoverTarget.BORDER)
            {
                startDragX = mousePos.x;
                startWidth = width;
                isDragged = true;
            }
            return hover;
        }

        /// <summary>
        /// The border is tested first, so where the border and main rect overlap, the border wins.
        /// </summary>
        private HoverTarget GetHoverTarget(Vector2 mousePos)
        {
            var target = HoverTarget.NONE;
            if (IsConsumedByRightBorder(mousePos))
            {
                target = HoverTarget.BORDER;
            }
            else if (IsConsumeByMain(mousePos))
            {
                target = HoverTarget.DRAGAREA;
            }
            return target;
        }

        /// <summary>
        /// Width follows the mouse relative to the drag start: a drag starting at x 400 with width
        /// 120 and a mouse now at 430 sets the width to 150.
        /// </summary>
        public void ConsumeDragRightBorder(Vector2 mouse)
        {
            if (isDragged)
            {
                float delta = mouse.x - startDragX;
                SetWidth(startWidth + delta);
                OnChangeWidth?.Invoke();
            }
        }

        /// <summary>
        /// When the mouse is within this header's horizontal span, returns its world left edge, or
        /// its right edge (width scaled by ui3Scale) if the mouse is in the right half.
        /// </summary>
        public DragResult ConsumeDrag(Vector2 mouse, Vector2 delta)
        {
            if (ConsumeByVerticalBorders(mouse))
            {
                float x = transform.position.x;

                if (MouseOnRightOfIt(mouse))
                {
                    x += rectTransform.rect.width * UnityHelpersShared.ui3Scale;
                }

                return new DragResult(true, HoverTarget.DRAGAREA, x);
            }
            return new DragResult(false, HoverTarget.NONE, 0);
        }

        /// <summary>
        /// Only x is tested, so any mouse height within the header's span counts. The mouse is
        /// converted from UI units to screen space and compared with the header's on-screen left
        /// edge and its screen-converted width.
        /// </summary>
        public bool ConsumeByVerticalBorders(Vector2 mouse)
        {
            mouse = UnityHelpersShared.AdoptUIToScreen(mouse);
            Vector2 minPoint = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, transform.position);
            var sizes = UnityHelpersShared.AdoptUIToScreen(new Vector2(rectTransform.rect.width, rectTransform.rect.height));
            float minX = minPoint.x;
            float maxX = minPoint.x + sizes.x;
            return mouse.x >= minX && mouse.x <= maxX;
        }

        /// <summary>
        /// Converts the header's left edge to UI units and tests whether the mouse is at or past
        /// the header's midpoint.
        /// </summary>
        public bool MouseOnRightOfIt(Vector2 mouse)
        {
            Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, transform.position);
            return mouse.x >= UnityHelpersShared.AdoptScreenToUI(screenPos).x + rectTransform.rect.width / 2;
        }

        public bool ConsumeDrop(Vector2 mouse)
        {
            return ConsumeByVerticalBorders(mouse);
        }

        public void SetIsDragged(bool value)
        {
            isDragged = value;
        }

        private bool IsConsumeByMain(Vector2 mouse)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(rectTransform, mouse);
        }

        private bool IsConsumedByRightBorder(Vector2 mouse)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(rightBorder, mouse);
        }
    }

}
