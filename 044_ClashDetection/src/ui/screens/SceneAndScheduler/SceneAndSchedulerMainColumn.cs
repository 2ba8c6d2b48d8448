/*
 * Resizes a column by dragging its right border. A drag starts only when the pointer is inside
 * that border's rectangle, and it records the start X and the width at that moment. Each later
 * drag update sets the layout element's minimum width from the horizontal distance moved since the
 * start. EndDragging stops the updates, so ConsumeDragStart must succeed before ConsumeDrag has
 * any effect.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.SceneAndScheduler
{
    [Serializable]
    public class SceneAndSchedulerMainColumn
    {
        public LayoutElement LayoutElement;
        public RectTransform RightBorder;
        public bool MainColumn;

        float minWidth = 200;
        float maxWidth = 500;

        bool dragged = false;
        float startDragX;
        float widthOnStartDrag;
        public bool ConsumeDrag(Vector2 mouse , Vector2 delta)
        {
            if (dragged)
            {
                float mousePassedWayX = mouse.x - startDragX;
                // The width never drops below 200. For example, starting at width 300 and moving
                // the mouse 150 pixels left gives max(200, 150) = 200.
                LayoutElement.minWidth = Mathf.Max(minWidth, widthOnStartDrag + mousePassedWayX);
                if (MainColumn)
                {
                    // Only the main column is capped at 500; other columns can grow without limit.
                    LayoutElement.minWidth = Mathf.Min(LayoutElement.minWidth, maxWidth);
                }
            }
            return dragged;
        }
        public HoverTarget ConsumeDragStart(Vector2 mousePos, Vector2 delta)
        {
            bool isMouseOver = ConsumeHover(mousePos);
            HoverTarget result = HoverTarget.NONE;
            if (isMouseOver)
            {
                startDragX = mousePos.x;
                widthOnStartDrag = LayoutElement.minWidth;

                dragged = true;
                result = HoverTarget.BORDER;
            }

            return result;

        }
        public void EndDragging()
        {
            dragged = false;
        }
        public bool ConsumeHover(Vector2 mouse)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(RightBorder, mouse);
        }
    }
}
