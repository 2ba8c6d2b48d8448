/*
 * Lets the user resize the left panel by dragging a handle. The width lives in the LayoutElement's
 * preferredWidth and is clamped between the element's minWidth and a cap. The cap is 90% of the
 * container width, minus the right panel's width when that panel is active. The width is read from
 * PlayerPrefs on construction and written back when a drag finishes. Tick polls the container
 * width so the cap is recomputed on resize, and OnRightPanelActiveChanged does the same when the
 * right panel is shown or hidden. Every gesture other than hover and primary drag is declined with
 * false or ignored.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2
{
    internal class DocumentsGalleryGesturesHandler : IGestureHandler2
    {
        /// <summary>
        /// Fraction of the free width the left panel may take. Example: a 1000-wide container with
        /// an active 300-wide right panel gives (1000 − 300) × 0.9 = 630.
        /// </summary>
        private const float maxLeftPanelRelativeWidth = 0.9f;

        /// <summary>
        /// PlayerPrefs key that holds the left panel's preferred width across sessions.
        /// </summary>
        private const string documentGalleryGestureSaveKey = "DocumentsGallery2_PanelsSizeState";

        public bool IsDragging { get; private set; }

        private RectTransform container;
        private LayoutElement leftPanelLayoutElement;
        private RectTransform dragHandler;
        private RectTransform rightPanel;

        private float maxLeftPanelWidth;

        private float lastContainerWidth;
        private float startDragWidth;
        private float startDragAtX;

        public DocumentsGalleryGesturesHandler(
            RectTransform container,
            LayoutElement leftPanelLayoutElement, 
            RectTransform dragHandler,
            RectTransform rightContainer)
        {
            this.container = container;
            this.leftPanelLayoutElement = leftPanelLayoutElement;
            this.dragHandler = dragHandler;
            this.rightPanel = rightContainer;
            leftPanelLayoutElement.preferredWidth = leftPanelLayoutElement.minWidth;

            // The saved width is loaded first and then capped. A width saved on a wider screen
            // therefore shrinks to fit the current container.
            LoadState();
            RefreshLeftPanelSize();
        }

        public void Tick()
        {
            float containerWidth = container.rect.width;
            // The 0.1 tolerance ignores float jitter in the layout. lastContainerWidth starts at
            // 0, so the first Tick with a non-zero width always refreshes the cap.
            if (Math.Abs(containerWidth - lastContainerWidth) > 0.1f)
            {
                lastContainerWidth = containerWidth;
                RefreshLeftPanelSize();
            }
        }

        public void OnRightPanelActiveChanged()
        {
            RefreshLeftPanelSize();
        }

        private void RefreshLeftPanelSize()
        {
            maxLeftPanelWidth = GetLeftContainerMaxSize();
            // A zero cap means the layout has no width yet. Skipping here keeps the panel from
            // being squeezed to nothing before layout runs.
            if (maxLeftPanelWidth == 0) return;

            // Mathf.Min only lowers the width. When the container grows again, the panel keeps its
            // current width until the user drags it.
            leftPanelLayoutElement.preferredWidth = Mathf.Min(maxLeftPanelWidth, leftPanelLayoutElement.preferredWidth);
        }

        private float GetLeftContainerMaxSize()
        {
            float containersWidth = container.rect.width;
            bool rightPanelIsActive = rightPanel.gameObject.activeSelf;
            if (rightPanelIsActive) containersWidth -= rightPanel.rect.width;
            containersWidth *= maxLeftPanelRelativeWidth;
            return containersWidth;
        }

        public bool Hover(Vector2 mouse)
        {
            // Gesture positions come in UI coordinates and are converted to screen space, which
            // RectangleContainsScreenPoint expects.
            Vector2 mouseScreenPos = UnityHelpersShared.AdoptUIToScreen(mouse);
            bool mouseOverDragHandler = MouseOverDragHandler(mouseScreenPos);
            if (mouseOverDragHandler)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.Default_LeftRight);
            }

            return mouseOverDragHandler;
        }

        /// <summary>
        /// Returning true claims the drag for this handler. The start x and start width are
        /// recorded so Drag can work from an absolute offset instead of summing deltas.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            Vector2 mouseScreenPos = UnityHelpersShared.AdoptUIToScreen(mouseFrom);
            bool mouseOverDragHandler = MouseOverDragHandler(mouseScreenPos);

            if (mouseOverDragHandler)
            {
                startDragAtX = mouseFrom.x;
                startDragWidth = leftPanelLayoutElement.preferredWidth;
                IsDragging = true;
            }

            return mouseOverDragHandler;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // Example: the drag starts at x = 500 with width 300, and the mouse is now at x = 560.
            // The new width is 360, then clamped to [minWidth, maxLeftPanelWidth].
            float deltaX = (mouseFrom.x - startDragAtX);
            float newWidth = startDragWidth + deltaX;
            leftPanelLayoutElement.preferredWidth = Mathf.Clamp(newWidth, leftPanelLayoutElement.minWidth, maxLeftPanelWidth);
        }

        /// <summary>
        /// The width is saved even when the drag is canceled, so the last dragged size persists.
        /// </summary>
        public void FinishDrag(bool canceled)
        {
            SaveState();
            IsDragging = false;
        }

        private bool MouseOverDragHandler(Vector2 mouseScreenPos)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(dragHandler, mouseScreenPos);
        }

        private void SaveState()
        {
            PlayerPrefs.SetFloat(documentGalleryGestureSaveKey, leftPanelLayoutElement.preferredWidth);
        }

        private void LoadState()
        {
            leftPanelLayoutElement.preferredWidth = PlayerPrefs.GetFloat(documentGalleryGestureSaveKey, leftPanelLayoutElement.minWidth);
        }

        /// <summary>
        /// Each remaining gesture is declined (false) or ignored, which leaves those inputs to
        /// other handlers.
        /// </summary>
        public bool BlockMouseDown(Vector2 lastMouseDownPos)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        public bool RightClick(Vector2 mouse)
        {
            return false;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        public bool PressPrimary(Vector2 mouse)
        {
            return false;
        }

        public void PressUpPrimary()
        {
        }

        public bool PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        public void Pan(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public void FinishPan()
        {
        }

        public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public void FinishDragSecondary(bool canceled)
        {
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }
    }
}
