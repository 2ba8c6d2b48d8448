/*
 * Raises OnClicked with the mouse position and claims the click only while IsActive is set; a
 * double-click follows the same path as a single click.
 */
using System;
using UnityEngine;

public class ClickGestureHandler : EmptyGestureHandler2
{
    public bool IsActive;
    public event Action<Vector2> OnClicked;

    public override bool Click(Vector2 mouse)
    {
        if (IsActive)
        {
            OnClicked?.Invoke(mouse);
            return true;
        }
        return false;
    }

    public override bool DoubleClick(Vector2 mouse)
    {
        return Click(mouse);
    }
}
