// Written from its callers: the three corners of one triangle (as built from a mesh's vertices and indices).
using UnityEngine;

public struct TriangleVertices
{
    public Vector3 v0;
    public Vector3 v1;
    public Vector3 v2;

    public TriangleVertices(Vector3 v0, Vector3 v1, Vector3 v2)
    {
        this.v0 = v0;
        this.v1 = v1;
        this.v2 = v2;
    }
}
