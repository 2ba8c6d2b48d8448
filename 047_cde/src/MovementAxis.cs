/*
 * Payload classes that each carry one two-dimensional axis for movement or look input, with
 * separate gamepad variants. ToString prints the class name and axis, except in LookAxisGamepad,
 * which keeps the default object text.
 */
using UnityEngine;

public class MovementAxis : EventBase<MovementAxis>
{
    public override string ToString()
    {
        return string.Format("MovementAxis, {0}", axis);
    }

    public Vector2 axis;
}
public class MovementAxisGamepad : EventBase<MovementAxisGamepad>
{
    public override string ToString()
    {
        return string.Format("MovementAxisGamepad, {0}", axis);
    }

    public Vector2 axis;
}
public class LookAxis : EventBase<LookAxis>
{
    public override string ToString()
    {
        return string.Format("LookAxis, {0}", axis);
    }

    public Vector2 axis;
}
public class LookAxisGamepad : EventBase<LookAxisGamepad>
{
    public Vector2 axis;
}
