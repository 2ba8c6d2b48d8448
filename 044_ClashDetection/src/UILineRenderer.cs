/*
 * A UI Graphic that stores a line thickness and points. Its helpers build a four-vertex quad
 * tinted with the graphic's color and rotate a point about a pivot by Euler angles.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class UILineRenderer : Graphic
{
    public float LineThickness = 2.0f;
    public Vector2[] Points;

    UIVertex[] SetVbo(Vector2[] vertices, Vector2[] uvs)
    {
        // The array has four slots, so vertices and uvs must be the same length and no longer than
        // four.
        UIVertex[] vbo = new UIVertex[4];
        for (int i = 0; i < vertices.Length; i++)
        {
            var vert = UIVertex.simpleVert;
            vert.color = color;
            vert.position = vertices[i];
            vert.uv0 = uvs[i];
            vbo[i] = vert;
        }
        return vbo;
    }

    Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Vector3 angles)
    {
        Vector3 dir = point - pivot; // get point direction relative to pivot
        dir = Quaternion.Euler(angles) * dir; // rotate it
        point = dir + pivot; // calculate rotated point
        return point; // return it
    }
}
