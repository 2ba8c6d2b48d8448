/*
 * Adds a press release and a right-click at a mouse position to IGestureHandler.
 */
using UnityEngine;



public interface IAdvancedGestureHandler : IGestureHandler
{
    void PressUp();
    bool RightClick(Vector2 mouse);
}
