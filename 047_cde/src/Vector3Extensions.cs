/*
 * Swizzle helpers that build a Vector2 from an ordered pair of a Vector3's components, repeats
 * included, covering all nine combinations; for (1, 2, 3), XZ gives (1, 3) and ZX gives (3, 1).
 */
using UnityEngine;

public static class Vector3Extensions
{
    public static Vector2 XX(this Vector3 source) => new Vector2(source.x, source.x);
    public static Vector2 XY(this Vector3 source) => new Vector2(source.x, source.y);
    public static Vector2 XZ(this Vector3 source) => new Vector2(source.x, source.z);
    public static Vector2 YX(this Vector3 source) => new Vector2(source.y, source.x);
    public static Vector2 YY(this Vector3 source) => new Vector2(source.y, source.y);
    public static Vector2 YZ(this Vector3 source) => new Vector2(source.y, source.z);
    public static Vector2 ZX(this Vector3 source) => new Vector2(source.z, source.x);
    public static Vector2 ZY(this Vector3 source) => new Vector2(source.z, source.y);
    public static Vector2 ZZ(this Vector3 source) => new Vector2(source.z, source.z);
}
