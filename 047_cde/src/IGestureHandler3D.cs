using UnityEngine;

/// <summary>
/// 3D view gestures; afterDoubleTap marks a press that comes right after a double tap.
/// </summary>
public interface IGestureHandler3D
{
    /// <summary>
    /// Return true to block the default handling of mouse down.
    /// </summary>
    bool BlockMouseDown(Vector2 lastMouseDownPos);
    
    bool Click(Vector2 mouse);
    
    /// <summary>
    /// Called when primary mouse button pressed. Useful for tools and bubble dragging.
    /// </summary>
    bool PressPrimary(Vector2 mouse, bool afterDoubleTap);
    /// <summary>
    /// Called when primary mouse button is released after press.
    /// May call the method when the button is not pressed in case PressPrimary returned true though previously.
    /// </summary>
    void PressUpPrimary();
    
    bool DoubleClick(Vector2 mouse);

    /// <summary>
    /// Return true to take the drag, so Drag and FinishDrag calls follow.
    /// </summary>
    bool DragStart(Vector2 mouseFrom, Vector2 delta, bool afterDoubleTap);
    
    void Drag(Vector2 mouseFrom, Vector2 delta);
    
    void FinishDrag(bool canceled);
    
    bool PanStart(Vector2 mouseFrom, Vector2 delta);
    
    void Pan(Vector2 mouseFrom, Vector2 delta);

    void FinishPan();
    
    /// <summary>
    /// value is the pinch amount around the center point.
    /// </summary>
    bool ZoomGesture(Vector2 center, float value);
}
