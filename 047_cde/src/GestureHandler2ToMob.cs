/*
 * Adapter that exposes an IGestureHandler2 through IGestureHandlerMob, the interface that
 * GestureHandlerMobTo2 converts back from. Each member forwards one-to-one with the same name and
 * arguments, including FinishDrag's cancel flag. The wrapped handler's Hover, Wheel, RightClick
 * and secondary-drag members are never called through it.
 */
using UnityEngine;

public class GestureHandler2ToMob : IGestureHandlerMob
{
    /// <summary>
    /// The wrapped handler, set only by the constructor and used by every member.
    /// </summary>
    IGestureHandler2 gestureHandler2;

    public GestureHandler2ToMob(IGestureHandler2 gestureHandler2)
    {
        this.gestureHandler2 = gestureHandler2;
    }

    /// <summary>
    /// The position is passed on unchanged as the wrapped handler's mouse argument.
    /// </summary>
    public bool BlockMouseDown(Vector2 lastMouseDownPos)
    {
        return gestureHandler2.BlockMouseDown(lastMouseDownPos);
    }

    public bool Click(Vector2 mouse)
    {
        return gestureHandler2.Click(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return gestureHandler2.DoubleClick(mouse);
    }

    public bool PressPrimary(Vector2 mouse)
    {
        return gestureHandler2.PressPrimary(mouse);
    }

    public void PressUpPrimary()
    {
        gestureHandler2.PressUpPrimary();
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return gestureHandler2.DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        gestureHandler2.Drag(mouseFrom, delta);
    }

    public void FinishDrag(bool canceled)
    {
        gestureHandler2.FinishDrag(canceled);
    }

    public bool PanStart(Vector2 mouseFrom, Vector2 delta)
    {
        return gestureHandler2.PanStart(mouseFrom, delta);
    }

    public void Pan(Vector2 mouseFrom, Vector2 delta)
    {
        gestureHandler2.Pan(mouseFrom, delta);
    }

    public void FinishPan()
    {
        gestureHandler2.FinishPan();
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return gestureHandler2.ZoomGesture(center, value);
    }
}
