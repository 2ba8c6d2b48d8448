/*
 * Implements a gesture handler that takes up input without acting on it: every query except
 * BlockMouseDown returns true, the drag callbacks do nothing, and hovering sets the simple cursor.
 */
using UnityEngine;

public class BlockerGestureHandler : IGestureHandler
{
    /// <summary>
    /// Mouse-down is the one query answered false, so it is not blocked here, while the click,
    /// press, drag, wheel and zoom queries that follow all return true.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) => false;

    public bool Click(Vector2 mouse) => true;
    public bool DoubleClick(Vector2 mouse) => true;

    public bool Press(Vector2 mouse) => true;

    public bool Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.Simple);
        return true;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta) => true;

    public void Drag(Vector2 mouseFrom, Vector2 delta) { }

    public void FinishDrag() { }

    public bool Wheel(Vector2 center, float value) => true;

    public bool ZoomGesture(Vector2 center, float value) => true;
}
