// Written from its callers (UIHelperShared, list rows, headers): a copy of a Vector2 with one
// component replaced, e.g. rt.offsetMin = rt.offsetMin.SetX(left).
using UnityEngine;

public static class Vector2Extensions
{
    public static Vector2 SetX(this Vector2 source, float x) => new Vector2(x, source.y);

    public static Vector2 SetY(this Vector2 source, float y) => new Vector2(source.x, y);
}
