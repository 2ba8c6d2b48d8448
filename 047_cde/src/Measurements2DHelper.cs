/*
 * Geometry helpers that place labels beside a measurement edge: the offset direction is taken from
 * the edge and turned so its y is not negative, and level stacks several labels further out.
 */
using aux;
using UnityEngine;
using markup.create;

public static class Measurements2DHelper
{
    public static Vector2 GetPointUnderLine(Edge edge, float tSize, int level = 0)
    {
        Vector2 point;
        Vector2 localUpDir;

        GetEdgePosAndDir(edge, tSize, out point, out localUpDir, level);

        return point + localUpDir;
    }

    /// <summary>
    /// edgePos is the midpoint; dir has length tSize*(0.8 + 1.1*level) along the up vector, e.g.
    /// tSize 10 and level 1 give 19, and is negated when p2.x is not greater than p1.x.
    /// </summary>
    public static void GetEdgePosAndDir(Edge edge, float tSize, out Vector2 edgePos, out Vector2 dir, int level = 0)
    {
        Vector2 localUpDir = GetEdgeVectorUp(edge);

        Vector2 p1 = edge.p1;
        Vector2 p2 = edge.p2;
        edgePos = (p2 + p1) / 2;

        bool direction = (p2.x - p1.x > 0);

        dir = direction ? localUpDir * tSize * 0.8f : -localUpDir * tSize * 0.8f;
        dir += direction ? localUpDir * tSize * 1.1f * level : -localUpDir * tSize * 1.1f * level;
    }

    public static float GetEdgeUpVectorAnle(Edge edge)
    {
        Vector2 localUpDir = GetEdgeVectorUp(edge);
        return MarkupHelper.Math2d.SignedAngleRad(Vector2.up, localUpDir) * Mathf.Rad2Deg;
    }


    static Vector2 GetEdgeVectorUp(Edge edge)
    {
        Vector2 direction = MarkupHelper.Math2d.MakeLeft((edge.p1 - edge.p2).normalized);

        if (direction.y < 0)
            direction = -direction;

        return direction;
    }

    /// <summary>
    /// Snaps each component lying in [-2, 2] to zero independently, e.g. (1.5, 3) becomes (0, 3).
    /// </summary>
    public static void CheckPositionForSmallVaules(ref Vector2 pos)
    {
        if (pos.x >= -2 && pos.x <= 2)
            pos.x = 0.0f;

        if (pos.y >= -2 && pos.y <= 2)
            pos.y = 0.0f;
    }
}
