/*
 * Adds to the empty handler a PressUp that does nothing and a RightClick that never claims the
 * click.
 */
using UnityEngine;

public class EmptyAdvancedGestureHandler : EmptyGestureHandler, IAdvancedGestureHandler
{
    public virtual void PressUp()
    {
    }

    public virtual bool RightClick(Vector2 mouse)
    {
        return false;
    }
}
