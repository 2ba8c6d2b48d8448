/*
 * Orders scene hit results: fall-through hits sort ahead of solid ones, and within each group hits
 * sort by ascending distance.
 */
using System;
using UnityEngine;

public class Hit3D : IComparable<Hit3D>
{
    public Vector3 position;
    public float distance;
    public bool fallThrough;
    public Vector3 normal;
    public Color color;
    public Hit3DType hitType;
    public object sceneObj;
    public SceneBuilder.Obj clashObj;
    public SceneIssueBase issueObj;

    public int CompareTo(Hit3D other)
    {
        // When only one of the two hits falls through, that one sorts first, whatever the
        // distances.
        if (fallThrough != other.fallThrough)
        {
            return !fallThrough ? 1 : -1;
        }

        return distance.CompareTo(other.distance);
    }
}
