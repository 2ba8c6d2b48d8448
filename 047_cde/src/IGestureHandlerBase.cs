/*
 * Pointer gesture calls shared by IGestureHandler and IGestureHandler2: mouse-down blocking,
 * clicks, hover, drag, wheel and zoom; all of them except Drag return a bool.
 */
using UnityEngine;

public interface IGestureHandlerBase
{
    bool BlockMouseDown(Vector2 mouse);
    
    bool Click(Vector2 mouse);
    
    bool DoubleClick(Vector2 mouse);

    bool Hover(Vector2 mouse);

    bool DragStart(Vector2 mouseFrom, Vector2 delta);
    
    void Drag(Vector2 mouseFrom, Vector2 delta);
    
    bool Wheel(Vector2 center, float value);
    
    bool ZoomGesture(Vector2 center, float value);
}
