/*
 * Base IGestureHandler that handles nothing. Each bool method returns false, which leaves the
 * gesture unclaimed, and the void drag callbacks have empty bodies. Subclasses override only the
 * gestures they respond to.
 */
using UnityEngine;

public class EmptyGestureHandler : IGestureHandler
{
    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Click(Vector2 mouse)
    {
        return false;
    }

    public virtual bool DoubleClick(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Press(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Hover(Vector2 mouse)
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

    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }


    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return false;
    }
}
