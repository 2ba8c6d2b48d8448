/*
 * Adapter that lets an IGestureHandler2 be used where an IAdvancedGestureHandler is expected by
 * forwarding each call to the wrapped handler. Most members pass straight through. Press maps to
 * PressPrimary and PressUp to PressUpPrimary. FinishDrag becomes FinishDrag(false), because this
 * interface has no cancel flag. The wrapped handler's pan and secondary-drag members are never
 * called through this adapter.
 */
using UnityEngine;

public class GestureHandler2ToAdvanced : IAdvancedGestureHandler
{
    private readonly IGestureHandler2 gestureHandler2;

    public GestureHandler2ToAdvanced(IGestureHandler2 gestureHandler2)
    {
        this.gestureHandler2 = gestureHandler2;
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return gestureHandler2.BlockMouseDown(mouse);
    }

    public bool Click(Vector2 mouse)
    {
        return gestureHandler2.Click(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return gestureHandler2.DoubleClick(mouse);
    }

    public bool Press(Vector2 mouse)
    {
        return gestureHandler2.PressPrimary(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
        return gestureHandler2.Hover(mouse);
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return gestureHandler2.DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        gestureHandler2.Drag(mouseFrom, delta);
    }

    /// <summary>
    /// Drags ended through this adapter always report as not canceled.
    /// </summary>
    public void FinishDrag()
    {
        gestureHandler2.FinishDrag(false);
    }

    public bool Wheel(Vector2 center, float value)
    {
        return gestureHandler2.Wheel(center, value);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return gestureHandler2.ZoomGesture(center, value);
    }

    public void PressUp()
    {
        gestureHandler2.PressUpPrimary();
    }

    public bool RightClick(Vector2 mouse)
    {
        return gestureHandler2.RightClick(mouse);
    }
}
