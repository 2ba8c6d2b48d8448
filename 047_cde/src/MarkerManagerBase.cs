// Written from its only users, MarkerManager and MarkerKeywordManager (MarkerManager.cs): a marker manager is
// started (Start answers whether it runs), knows whether it was started before, and drops the search results it
// keeps (CleanCache) when the loaded project changes.
using System.Collections.Generic;

namespace amazon.lib
{
    public class MarkerManagerBase
    {
        protected bool isStarted;
        protected readonly Dictionary<string, List<vim.Marker>> cache = new Dictionary<string, List<vim.Marker>>();

        public bool Start()
        {
            isStarted = true;
            return true;
        }

        protected void CleanCache() => cache.Clear();
    }
}

/// <summary>
/// Written from its caller, TiledDocumentRenderer: the tile zoom level for a relative zoom (the power of two that
/// covers it) and the distance that orders tiles by closeness to the viewport centre.
/// </summary>
public static class MathHelpersShared
{
    /// <summary> The smallest k with 2^k >= value (0 for 0 and 1). </summary>
    public static uint CeilLog2(ulong value)
    {
        uint k = 0;
        while (k < 64 && (1UL << (int)k) < value)
            k++;
        return k;
    }

    public static float GetManhattanDistance(UnityEngine.Vector2 a, UnityEngine.Vector2 b) =>
        UnityEngine.Mathf.Abs(a.x - b.x) + UnityEngine.Mathf.Abs(a.y - b.y);
}

/// <summary>
/// Written from its caller, SceneBuilder.Fragment.Buf.load (Fragment.CombineMemAndPointCloud.cs): the argument block handed (pinned) to the
/// native point-cloud fragment reader, which fills vertices and colors from the mapped file; the node's box minimum,
/// the tree's scale and the point attributes say how the stored integers turn into positions and colours.
/// </summary>
public class Load_PC_FragmentArgs
{
    public UnityEngine.Vector3[] vertices;
    public UnityEngine.Color32[] colors;
    public int vertices_count;
    public float aabb_min_x, aabb_min_y, aabb_min_z;
    public double scale;
    public byte[] attribs;
}
