/*
 * Adds a press at a mouse position and drag finishing to the base gestures.
 */
using UnityEngine;

public interface IGestureHandler : IGestureHandlerBase
{
    bool Press(Vector2 mouse);
    void FinishDrag();
}
