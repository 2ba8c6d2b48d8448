/*
 * Base IGestureHandler2 that leaves every gesture unhandled by default and folds the interface's
 * primary, pan and secondary-drag calls onto a few virtual methods. The explicit interface members
 * route PressPrimary to Press, PanStart and DragStartSecondary to DragStart, Pan and DragSecondary
 * to Drag, and FinishPan and FinishDragSecondary to FinishDrag. A subclass that overrides
 * DragStart, Drag and FinishDrag therefore handles pans and secondary drags with the same code.
 * RightClick and PressUpPrimary are explicit and not virtual, so a subclass cannot override them.
 */
using UnityEngine;

public class EmptyGestureHandler2 : IGestureHandler2
{
    //IGestureHandlerBase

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

    public virtual bool Hover(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Press(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return false;
    }

    //IGestureHandler2

    bool IGestureHandler2.RightClick(Vector2 mouse)
    {
        return false;
    }

    bool IGestureHandler2.PressPrimary(Vector2 mouse)
    {
        return Press(mouse);
    }

    void IGestureHandler2.PressUpPrimary()
    {
    }

    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
    {
        return DragStart(mouseFrom, delta);
    }

    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
    {
        Drag(mouseFrom, delta);
    }

    /// <summary>
    /// A pan carries no cancel flag, so ending one always reports it as not canceled.
    /// </summary>
    void IGestureHandler2.FinishPan()
    {
        FinishDrag(false);
    }

    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        return DragStart(mouseFrom, delta);
    }

    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        Drag(mouseFrom, delta);
    }

    void IGestureHandler2.FinishDragSecondary(bool canceled)
    {
        FinishDrag(canceled);
    }

    public virtual bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return false;
    }

    public virtual void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    public virtual void FinishDrag(bool canceled)
    {
    }
}
