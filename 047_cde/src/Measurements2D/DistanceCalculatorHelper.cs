/*
 * Shared geometry helpers for the sheet calculators: converting an edge chain to its vertex list
 * and testing that every point lies inside a rectangle.
 */
using UnityEngine;
using markup.create;

namespace Measurements2D
{
    internal static class DistanceCalculatorHelper
    {
        /// <summary>
        /// n edges give n+1 vertices: each edge's p1 in order, then the last edge's p2. The p2 of
        /// every other edge is ignored, so the edges are expected to form a connected chain. At
        /// least one edge is required.
        /// </summary>
        public static Vector2[] EdgesToVertices(Edge[] edges)
        {
            Vector2[] verts = new Vector2[edges.Length + 1];
            Vector2 lastEdgeVert = edges[edges.Length - 1].p2;
            verts[verts.Length - 1] = lastEdgeVert;
            int _i = 0;
            foreach (var edge in edges)
            {
                verts[_i] = (edge.p1);
                _i++;
            }
            return verts;
        }

        public static bool AreEdgesInRect(Edge[] edges, Rect rect)
        {
            Vector2[] verts = EdgesToVertices(edges);
            return AreVertsInRect(verts, rect);
        }

        /// <summary>
        /// An empty array counts as inside.
        /// </summary>
        public static bool AreVertsInRect(Vector2[] verts, Rect rect)
        {
            bool result = true;
            foreach (Vector2 vert in verts)
            {
                if (!rect.Contains(vert))
                {
                    result = false;
                    break;
                }
            }

            return result;
        }
    }
}
