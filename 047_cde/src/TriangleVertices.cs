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

    // Corner by index 0..2, as the callers index it.
    public Vector3 this[int i]
    {
        get { switch (i) { case 0: return v0; case 1: return v1; case 2: return v2; default: throw new System.IndexOutOfRangeException(); } }
        set { switch (i) { case 0: v0 = value; break; case 1: v1 = value; break; case 2: v2 = value; break; default: throw new System.IndexOutOfRangeException(); } }
    }
}
