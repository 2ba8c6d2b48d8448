/*
 * Adapter that presents an IGestureHandlerMob as an IGestureHandler2, the reverse of
 * GestureHandler2ToMob. Shared members forward directly, while input with no counterpart is mapped
 * or dropped. RightClick and Hover always return false. A secondary drag becomes a pan:
 * DragStartSecondary goes to PanStart, DragSecondary to Pan, and FinishDragSecondary to FinishPan,
 * which discards the cancel flag. A wheel step becomes a zoom gesture with a fixed factor.
 */
using UnityEngine;

public class GestureHandlerMobTo2 : IGestureHandler2
{
    IGestureHandlerMob mobGestureH;

    /// <summary>
    /// Zoom factor per wheel step: a positive wheel value zooms by 1.2, and any other value zooms
    /// by 1/1.2, about 0.833.
    /// </summary>
    const float zoomKf = 1.2f;

    public GestureHandlerMobTo2(IGestureHandlerMob mobGestureH)
    {
        this.mobGestureH = mobGestureH;
    }

    public bool BlockMouseDown(Vector2 lastMouseDownPos)
    {
        return mobGestureH.BlockMouseDown(lastMouseDownPos);
    }

    public bool Click(Vector2 mouse)
    {
        return mobGestureH.Click(mouse);
    }

    public bool RightClick(Vector2 mouse)
    {
        return false;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return mobGestureH.DoubleClick(mouse);
    }

    public bool PressPrimary(Vector2 mouse)
    {
        return mobGestureH.PressPrimary(mouse);
    }

    public void PressUpPrimary()
    {
        mobGestureH.PressUpPrimary();
    }

    public bool Hover(Vector2 mouse)
    {
        return false;
    }

    public bool PanStart(Vector2 mouseFrom, Vector2 delta)
    {
        return mobGestureH.PanStart(mouseFrom, delta);
    }

    public void Pan(Vector2 mouseFrom, Vector2 delta)
    {
        mobGestureH.Pan(mouseFrom, delta);
    }

    public void FinishPan()
    {
        mobGestureH.FinishPan();
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return mobGestureH.DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        mobGestureH.Drag(mouseFrom, delta);
    }

    public void FinishDrag(bool canceled)
    {
        mobGestureH.FinishDrag(canceled);
    }

    public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        return mobGestureH.PanStart(mouseFrom, delta);
    }

    public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        mobGestureH.Pan(mouseFrom, delta);
    }

    public void FinishDragSecondary(bool canceled)
    {
        mobGestureH.FinishPan();
    }

    public bool Wheel(Vector2 center, float value)
    {
        // Only the sign of the wheel value counts, and zero falls to the second branch. A value of
        // 0 or -3 gives ZoomGesture(center, 0.833...), while 0.5 or 5 gives ZoomGesture(center,
        // 1.2).
        if (value > 0)
        {
            return ZoomGesture(center, zoomKf);
        }
        return ZoomGesture(center, 1f / zoomKf);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return mobGestureH.ZoomGesture(center, value);
    }
}
