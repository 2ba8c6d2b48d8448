/*
 * Holds a chain of edges as an ordered vertex list with a bounding box. It is used to hit-test a
 * point against the edges and to snap to the nearest vertex.
 */
using UnityEngine;
using markup;
using markup.create;

public class Polyline {
    public UnityEngine.Rect AABB { get; private set; }
    public Vector2[] vertices;
    public Edge[] edges;

    public Polyline(Edge[] edges) {
        this.edges = edges;
        // The vertices are each edge's p1 followed by the last edge's p2, so consecutive edges are
        // taken to join end to start. At least one edge is needed, or the index edges.Length - 1
        // is out of range.
        vertices = new Vector2[edges.Length + 1];
        for (int i = 0; i < edges.Length; i++) {
            vertices[i] = edges[i].p1;
        }
        vertices[vertices.Length - 1] = edges[edges.Length - 1].p2;
        AABB = aux.MarkupHelper.Math2d.CalculateAABBCentered(vertices);
    }

    public bool Intersects(Vector2 pos, float lineThreshold) {
        for (int i = 0; i < edges.Length; i++) {
            if (aux.MarkupHelper.Math2d.IsPointNearLine(edges[i], pos, lineThreshold)) {
                return true;
            }
        }
        return false;
    }

    //return vertex
    public Vector2 FindNearestVertex(Vector2 pos) {
        int index = 0;
        float minDist = 1e10f;
        for (int i = 0; i < vertices.Length; i++) {
            float dist = (vertices[i] - pos).sqrMagnitude;
            if (dist < minDist) {
                minDist = dist;
                index = i;
            }
        }
        return vertices[index];
    }

    public Vector2 FindNearestVertexAndCallout(Vector2 pos, out Vector2 calloutDir) {
        int index = 0;
        float minDist = 1e10f;
        for (int i = 0; i < vertices.Length; i++) {
            var dif = vertices[i] - pos;
            var dist = dif.sqrMagnitude;

            if (dist < minDist) {
                minDist = dist;
                index = i;
            }
        }
        // Neighbours wrap modulo the vertex count minus one. With 5 vertices (count 4), index 0
        // takes vertex 3 as previous and vertex 1 as next. The callout direction is the normalized
        // sum of the unit vectors that point from both neighbours toward the chosen vertex.
        var count = vertices.Length - 1;
        var prevVert = vertices[(index - 1 + count) % count];
        var nextVert = vertices[(index + 1) % count];
        var norm1 = (vertices[index] - prevVert).normalized;

        calloutDir = (norm1 + (vertices[index] - nextVert).normalized).normalized;

        return vertices[index];
    }

}
