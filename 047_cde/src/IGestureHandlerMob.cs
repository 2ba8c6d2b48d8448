using UnityEngine;

/// <summary>
/// Touch gesture set for mobile devices.
/// </summary>
public interface IGestureHandlerMob
{
    bool BlockMouseDown(Vector2 lastMouseDownPos);
    
    bool Click(Vector2 mouse);
    
    bool DoubleClick(Vector2 mouse);
    
    /// <summary>
    /// Called when primary mouse button pressed. Useful for tools and bubble dragging.
    /// </summary>
    bool PressPrimary(Vector2 mouse);
    /// <summary>
    /// Called when primary mouse button is released after press.
    /// May call the method when the button is not pressed in case PressPrimary returned true though previously.
    /// </summary>
    void PressUpPrimary();
    
    /// <summary>
    /// Return true to take the drag, so Drag and FinishDrag follow.
    /// </summary>
    bool DragStart(Vector2 mouseFrom, Vector2 delta);
    
    void Drag(Vector2 mouseFrom, Vector2 delta);
    
    void FinishDrag(bool canceled);
    
    /// <summary>
    /// Return true to take the pan, so Pan and FinishPan follow.
    /// </summary>
    bool PanStart(Vector2 mouseFrom, Vector2 delta);
    
    void Pan(Vector2 mouseFrom, Vector2 delta);
    
    void FinishPan();
    
    bool ZoomGesture(Vector2 center, float value);
}
