/*
 * Holds a point snapped to grid lines with one or two grid directions and names. A second
 * direction marks an intersection, and GetSnapText joins both names via BuildGridString or falls
 * back to whichever is set.
 */
using JetBrains.Annotations;
using UnityEngine;

public struct GridSnapData
{
    public Vector3 Pos;
    public Vector3 GridDir1;
    public Vector3? GridDir2;
    public bool IsSnappedToTriangleVsGridLinePoint;
    public string GridName1;
    [CanBeNull] public string GridName2;

    public bool IsGridIntersection => GridDir2.HasValue;

    public bool IsSnappedToAPoint => IsGridIntersection || IsSnappedToTriangleVsGridLinePoint;

    public string GetSnapText()
    {
        return GridName1 != null && GridName2 != null
            ? MarkersHelperShared.BuildGridString(GridName1, GridName2)
            : GridName1 ?? GridName2;
    }
}
