using UnityEngine;



/// <summary>
/// Sheet view gestures; Pan and the secondary drag are kept apart from the primary drag.
/// </summary>
public interface IGestureHandler2 : IGestureHandlerBase
{
    bool RightClick(Vector2 mouse);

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
    /// Return true to take the pan; only then do Pan and FinishPan follow.
    /// </summary>
    bool PanStart(Vector2 mouseFrom, Vector2 delta);
    
    void Pan(Vector2 mouseFrom, Vector2 delta);
    
    void FinishPan();

    /// <summary>
    /// canceled is true when the drag ended without being completed.
    /// </summary>
    void FinishDrag(bool canceled);
    
    bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta);
    
    void DragSecondary(Vector2 mouseFrom, Vector2 delta);
    
    void FinishDragSecondary(bool canceled);
}
