/*
 * Snaps a 3D hit point to a triangle's vertices or edges, or to a segment's end points or body,
 * within a radius that grows with the hit distance. Vertex or end-point candidates are tested
 * first with the larger factor, and edge projections only when no vertex is in range. Each phase
 * fills a temporary struct passed by ref through Handle, which keeps the closest candidate inside
 * the radius. The result is a SnapData carrying the snapped position and, for edges, the edge
 * direction.
 */
using System.Runtime.InteropServices;
using UnityEngine;

public static class SnappingTo3DHelper
{
  public static void SnapToTriangle(Vector3 hitPoint, float hitDistance, Vector3 v1, Vector3 v2, Vector3 v3,
    out Vector3 result, out bool isSnapped)
  {
    // A null result means nothing was in range, so the caller gets the unchanged hit point and
    // isSnapped false.
    var snappedPosition = SnapToTriangle(hitPoint, hitDistance, v1, v2, v3);
    result = snappedPosition != null ? snappedPosition.Value.pos : hitPoint;
    isSnapped = snappedPosition != null;
  }
  
  public const float snapPointK = 0.01f;
  
  public static SnapData? SnapToTriangle(Vector3 hitPoint, float hitDistance, Vector3 v1, Vector3 v2, Vector3 v3)
  {
    // snap to vertices of the triangle
    {
      // The radius scales with hitDistance, so farther hits snap more loosely: hitDistance 100
      // gives a vertex radius of 1 (squared 1).
      var snapDist = hitDistance * snapPointK;
      var vz = new TempVariables3
      {
        hitPoint = hitPoint,
        snapDistanceSqr = snapDist * snapDist,
        minSqrDist = float.MaxValue,
        result = null,
      };
      
      Handle(v1, null, ref vz);
      Handle(v2, null, ref vz);
      Handle(v3, null, ref vz);
      // Vertices take priority, so a vertex in range wins even if an edge point is closer.
      if (vz.result != null)
      {
        return vz.result;
      }
    }
    
    // snap to edges of the triangle
    {
      // The edge radius is smaller: hitDistance 100 gives 0.8, squared 0.64.
      var snapDist = hitDistance * snapEdgeK;
      var vz = new TempVariables3
      {
        hitPoint = hitPoint,
        snapDistanceSqr = snapDist * snapDist,
        minSqrDist = float.MaxValue,
        result = null,
      };
      
      HandleEdge(v1, v2, ref vz);
      HandleEdge(v2, v3, ref vz);
      HandleEdge(v3, v1, ref vz);
      return vz.result;
    }
  }

  public const float snapEdgeK = 0.008f;

  /// <summary>
  /// Projects v onto the line through e1 and e2, and returns null when the projection falls outside
  /// the segment.
  /// </summary>
  public static Vector3? SnapToEdge(Vector3 v, Vector3 e1, Vector3 e2, out Vector3 edgeDirNormalized)
  {
    var edgeDir = e2 - e1;
    float length = edgeDir.magnitude;
    edgeDirNormalized = edgeDir / length;
    var projL = Vector3.Dot(edgeDirNormalized, v - e1);
    // For a zero-length edge the division yields a non-finite projection that fails this range
    // test, so null is returned.
    if (!(projL >= 0 && projL <= length))
      return null;
    return e1 + edgeDirNormalized * projL;
  }

  public static SnapData? SnapToEdge(Vector3 hitPoint, float hitDistance, Vector3 v1, Vector3 v2, bool snapToEdgeToo = true, bool preferCloserToLineEnds = true)
  {
    // Without the preference for the line ends the segment is snapped to as a line only.
    if (preferCloserToLineEnds)
    {
      var snapDist = hitDistance * snapPointK;
      var vz = new TempVariables
      {
        hitPoint = hitPoint,
        snapDistanceSqr = snapDist * snapDist,
        minSqrDist = float.MaxValue,
        result = null,
      };
      
      Handle(v1, null, ref vz);
      Handle(v2, null, ref vz);
      // With snapToEdgeToo false, only the end points are tried, and null is returned if neither
      // is in range.
      if (vz.result != null || !snapToEdgeToo)
      {
        return vz.result;
      }
    }
    
    var newSnapDist = hitDistance * snapEdgeK;
    var tempVz = new TempVariables
    {
      hitPoint = hitPoint,
      snapDistanceSqr = newSnapDist * newSnapDist,
      minSqrDist = float.MaxValue,
      result = null,
    };
    HandleEdge(v1, v2, ref tempVz);
    return tempVz.result;
  }
  
  public readonly struct SnapData
  {
    public readonly Vector3 pos; // snapped position
    /// <summary>
    /// Null for point snaps, and set to the unit direction of the edge or grid line for line snaps.
    /// </summary>
    public readonly Vector3? snapLineDirectionNormalized;
    public readonly string snapText;
    public readonly bool IsSnappedToGridIntersection;
    public bool IsSnappedToLine => snapLineDirectionNormalized != null;
    public bool IsSnappedToPoint => snapLineDirectionNormalized == null;

    public SnapData(Vector3 pos, Vector3? snapLineDirectionNormalized)
    {
      this.pos = pos;
      this.snapLineDirectionNormalized = snapLineDirectionNormalized;
      IsSnappedToGridIntersection = false;
      snapText = null;
    }

    public SnapData(GridSnapData gridSnapData)
    {
      pos = gridSnapData.Pos;
      snapText = gridSnapData.GetSnapText();
      IsSnappedToGridIntersection = gridSnapData.IsGridIntersection;
      // Point snaps to the grid carry no direction, and line snaps take GridDir1.
      snapLineDirectionNormalized = gridSnapData.IsSnappedToAPoint ? null : gridSnapData.GridDir1;
    }
  }
  
  [StructLayout(LayoutKind.Auto)]
  private struct TempVariables3
  {
    public Vector3 hitPoint;
    public float snapDistanceSqr;
    /// <summary>
    /// Starts at float.MaxValue so the first in-range candidate is always accepted.
    /// </summary>
    public float minSqrDist;
    public SnapData? result;
  }

  private static void Handle(Vector3 testPosition, Vector3? edgeDirNorm, ref TempVariables3 data)
  {
    var dist = (data.hitPoint - testPosition).sqrMagnitude;
    // The strict comparisons mean that on a tie the earlier candidate is kept, so v1 beats v2 at
    // equal distance.
    if (dist < data.snapDistanceSqr && dist < data.minSqrDist)
    {
      data.minSqrDist = dist;
      data.result = new SnapData(testPosition, edgeDirNorm);
    }
  }

  private static void HandleEdge(Vector3 edgeV1, Vector3 edgeV2, ref TempVariables3 data)
  {
    var snappedToSegment = SnapToEdge(data.hitPoint, edgeV1, edgeV2, out var edgeDirNormalized);
    // Points whose projection lies outside the segment are never considered.
    if (snappedToSegment != null) Handle(snappedToSegment.Value, edgeDirNormalized, ref data);
  }
  
  [StructLayout(LayoutKind.Auto)]
  private struct TempVariables
  {
    public Vector3 hitPoint;
    public float snapDistanceSqr;
    public float minSqrDist;
    public SnapData? result;
  }

  /// <summary>
  /// Same closest-within-radius selection as the TempVariables3 overload, used by the segment snap.
  /// </summary>
  private static void Handle(Vector3 testPosition, Vector3? edgeDirNorm, ref TempVariables data)
  {
    var dist = (data.hitPoint - testPosition).sqrMagnitude;
    if (dist < data.snapDistanceSqr && dist < data.minSqrDist)
    {
      data.minSqrDist = dist;
      data.result = new SnapData(testPosition, edgeDirNorm);
    }
  }

  private static void HandleEdge(Vector3 edgeV1, Vector3 edgeV2, ref TempVariables data)
  {
    var snappedToSegment = SnapToEdge(data.hitPoint, edgeV1, edgeV2, out var edgeDirNormalized);
    if (snappedToSegment != null) Handle(snappedToSegment.Value, edgeDirNormalized, ref data);
  }
}
