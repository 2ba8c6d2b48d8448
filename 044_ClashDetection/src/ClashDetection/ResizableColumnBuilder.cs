/*
 * Resizes column headers by dragging their borders: one main header, plus the headers of a holder
 * laid out left to right from x = 0. Hover and drag-start tests check the main header first, then
 * the holder headers in index order, and the first border hit wins. A drag start records the
 * header, its width and the mouse position. Each ConsumeDrag sets the width from the total
 * horizontal offset, clamped to the header's limits, and ConsumeDragEnd clears the drag.
 * LinkHeaders must run before any other call, because every hit test dereferences mainHeader and
 * holder.
 */
using System;
using ClashDetection.ResultsPanel;
using UnityEngine;

namespace ClashDetection
{
    public class ResizableColumnBuilder
    {
        /// <summary>
        /// MaxWidth of zero or below is treated by ConsumeDrag as having no upper limit.
        /// </summary>
        public interface IHeader
        {
            float Width { get; }
            
            float MaxWidth { get; }
            
            float MinWidth { get; }
            
            eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos);
            
            void SetWidth(float w);

            void SetPosition(float x);
        }

        public interface IHeadersHolder
        {
            int Count { get; }
            
            IHeader Get(int index);
        }

        public event Action OnMainHeaderWidthChanged;
        public event Action OnHeaderWidthChanged;
        
        private IHeader mainHeader;
        private IHeader lastDraggedHeader;
        private IHeadersHolder holder;
        private Vector2 dragStartMousePosition;
        private float dragStartHeaderWidth;

        /// <summary>
        /// Lays out the holder headers first, then raises both events so listeners can sync to the
        /// initial widths.
        /// </summary>
        public void LinkHeaders(IHeader mainHeader, IHeadersHolder holder)
        {
            this.mainHeader = mainHeader;
            this.holder = holder;
            RefreshHeadersPosition();
            OnMainHeaderWidthChanged?.Invoke();
            OnHeaderWidthChanged?.Invoke();
        }

        public bool ConsumeHover(Vector2 mouse)
        {
            // Only a hit on the border counts as a hover; any other hover result of the main
            // header falls through to the holder headers.
            if (mainHeader.GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
            {
                return true;
            }
            for (int i = 0; i < holder.Count; i++)
            {
                if (holder.Get(i).GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
                {
                    return true;
                }
            }
            
            return false;
        }

        public bool ConsumeDragStart(Vector2 mouse)
        {
            // Cleared first, so a press that misses every border leaves no drag, and ConsumeDrag
            // then does nothing.
            lastDraggedHeader = null;
            if (mainHeader.GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
            {
                StartDragHeader(mainHeader, mouse);
                return true;
            }
            
            for (int i = 0; i < holder.Count; i++)
            {
                IHeader header = holder.Get(i);
                if (header.GetHoverHandler(mouse) == eHeaderGestureConsumer.HeaderBorder)
                {
                    StartDragHeader(header, mouse);
                    return true;
                }
            }

            return false;
        }

        private void StartDragHeader(IHeader header, Vector2 mouse)
        {
            lastDraggedHeader = header;
            dragStartHeaderWidth = header.Width;
            dragStartMousePosition = mouse;
        }

        public void ConsumeDrag(Vector2 mouse)
        {
            if (lastDraggedHeader != null)
            {
                // The offset is measured from the drag start, not the previous frame. Example:
                // start width 120 with the mouse moving from 300 to 260 gives 80, which becomes
                // 100 if MinWidth is 100.
                float delta = mouse.x - dragStartMousePosition.x;
                float width = Mathf.Clamp(dragStartHeaderWidth + delta, lastDraggedHeader.MinWidth, lastDraggedHeader.MaxWidth > 0 ? lastDraggedHeader.MaxWidth : float.MaxValue);
                
                lastDraggedHeader.SetWidth(width);

                // The main header is not part of the holder layout, so only its own event fires.
                // Any other header changes the x of every header after it, so all are
                // repositioned.
                if (ReferenceEquals(lastDraggedHeader, mainHeader))
                {
                    OnMainHeaderWidthChanged?.Invoke();
                }
                else
                {
                    RefreshHeadersPosition();
                    OnHeaderWidthChanged?.Invoke();
                }
            }
        }

        public void ConsumeDragEnd()
        {
            lastDraggedHeader = null;
        }
        
        /// <summary>
        /// Positions are running sums of the widths; widths 50, 80 and 30 give x positions 0, 50
        /// and 130.
        /// </summary>
        private void RefreshHeadersPosition()
        {
            float p = 0f;
            for (int i = 0; i < holder.Count; i++)
            {
                IHeader h = holder.Get(i);
                h.SetPosition(p);
                p += h.Width;
            }
        }
    }
}
