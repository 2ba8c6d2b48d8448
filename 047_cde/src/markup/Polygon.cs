// Written from its callers (markup shapes): a closed outline of vertices with its edges, bounding box and inside test.
using UnityEngine;
using markup.create;

namespace markup
{
    public class Polygon
    {
        public Vector2[] vertices;
        public Edge[] edges;
        public int vcount => vertices.Length;
        public Rect AABB;

        public Polygon(Vector2[] vertices)
        {
            this.vertices = vertices;
            edges = new Edge[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
                edges[i] = new Edge(vertices[i], vertices[(i + 1) % vertices.Length]);
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            foreach (var v in vertices)
            {
                xMin = Mathf.Min(xMin, v.x); yMin = Mathf.Min(yMin, v.y);
                xMax = Mathf.Max(xMax, v.x); yMax = Mathf.Max(yMax, v.y);
            }
            AABB = vertices.Length == 0 ? new Rect() : Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        // Even-odd ray crossing test.
        public bool IsPointInside(Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++)
            {
                var a = vertices[i]; var b = vertices[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
