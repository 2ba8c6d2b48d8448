/*
 * Finds the point a ray should pick in the 3D scene, preferring snaps to grid points, triangle
 * features and the edges where two triangles meet. RaycastWithSnap hits a polygon first and weighs
 * MapGrid3d grid snaps against triangle snaps. SnapToTriangleOrToTrianglesIntersection makes the
 * triangle snap and reuses the last one while the hit barely moves.
 * TryImproveSnapWithNearbyRaycast casts one extra ray in a narrow cone to find a neighbouring
 * triangle whose intersection edge may give a closer or point snap. The previous hit and snap are
 * kept between calls and cleared whenever a grid snap or a miss wins.
 */
using UnityEngine;

namespace RulerSystem {
  public sealed class RaycastSnapImprover {
    /// <summary>
    /// Scratch objects for the triangle–triangle clip test in TryImproveSnapWithNearbyRaycast,
    /// created once per instance and reused on every probe ray.
    /// </summary>
    private readonly REV_GIM_TRIANGLE_CONTACT contacts = new REV_GIM_TRIANGLE_CONTACT();
    private readonly cdPrimitiveTriangle triangle1 = new cdPrimitiveTriangle();
    private readonly cdPrimitiveTriangle triangle2 = new cdPrimitiveTriangle();
    private readonly Vector3[] clipped_points = new Vector3[9];

    public readonly struct HitData {
      public readonly Vector3? normal;
      public readonly SnappingTo3DHelper.SnapData? snap;

      private readonly Vector3 pos;
      /// <summary>
      /// The snapped position when a snap exists, otherwise the raw hit point.
      /// </summary>
      public Vector3 result => this.snap?.pos ?? this.pos;

      public HitData(RaycastHit hit, SnappingTo3DHelper.SnapData? snap = null) {
        this.pos = hit.point;
        this.normal = hit.normal;
        this.snap = snap;
      }

      public HitData(Vector3 point, Vector3? normal = null, SnappingTo3DHelper.SnapData? snap = null) {
        this.pos = point;
        this.normal = normal;
        this.snap = snap;
      }
    }

    /// <summary>
    /// Hit point and snap from the last triangle snap; they are set together and cleared together
    /// by ResetPreviousSnapData.
    /// </summary>
    private Vector3? previousHitPosition;
    private SnappingTo3DHelper.SnapData? previousSnapData;

    private static bool IgnoreTransparentOnClick => SettingsServiceBase.ignoreTransparentOnClick;

    private float randomRaycastAngleDeg;
    /// <summary>
    /// Phase step per call: the angle goes 0, 100, 200, 300, then 40 after the modulo, so
    /// successive probes circle the ray at different angles.
    /// </summary>
    private float randomRaycastAngleDeltaDeg = 100;

    public HitData? RaycastWithSnap(Ray ray) {
      var map_grid_3d = MapGrid3d.Instance;
      var ignore_transparent = SettingsServiceBase.ignoreTransparentOnClick;

      // ----

      if (Clicks3DHelperShared.RaycastPolygon(
            ray,
            ignore_transparent,
            out var unity_hit,
            out var v1,
            out var v2,
            out var v3)) {
        var hit = Clicks3DHelperShared.Convert(unity_hit);

        // A grid snap to a point beats everything; otherwise the triangle snap wins only if it is
        // not a line snap, so a line on the triangle yields to the grid.
        if (map_grid_3d.SnapToGrids(ray, v1, v2, v3) is {} hit_grid_snap) {
          if (hit_grid_snap.IsSnappedToAPoint) {
            this.ResetPreviousSnapData();
            return new HitData(hit, new SnappingTo3DHelper.SnapData(hit_grid_snap));
          }

          var triangle_hit = this.SnapToTriangleOrToTrianglesIntersection(
            ray.direction,
            hit,
            v1,
            v2,
            v3);

          if (triangle_hit.snap is {} triangle_snap && !triangle_snap.IsSnappedToLine)
            return triangle_hit;

          // Clears the state SnapToTriangleOrToTrianglesIntersection just stored, because the grid
          // snap is returned instead.
          this.ResetPreviousSnapData();
          return new HitData(hit, new SnappingTo3DHelper.SnapData(hit_grid_snap));
        }

        return this.SnapToTriangleOrToTrianglesIntersection(
          ray.direction,
          hit,
          v1,
          v2,
          v3);
      } else if (map_grid_3d.SnapToGrids(ray) is {} grid_snap) {
        // No polygon was hit, but the ray alone may still snap to a grid; the returned position is
        // the snap position.
        this.ResetPreviousSnapData();
        var snap = new SnappingTo3DHelper.SnapData(grid_snap);
        return new HitData(snap.pos, snap: snap);
      }

      this.ResetPreviousSnapData();
      return null;
    }

    void ResetPreviousSnapData() {
      this.previousSnapData = null;
      this.previousHitPosition = null;
    }

    HitData SnapToTriangleOrToTrianglesIntersection(
      Vector3 rayDirection,
      RaycastHit hit,
      Vector3 v1,
      Vector3 v2,
      Vector3 v3) {
      // -----

      SnappingTo3DHelper.SnapData? snap;

      // If the hit moved less than 2e-3 units since the last call, the previous snap is reused,
      // keeping the result steady while the cursor barely moves; squared lengths are compared on
      // both sides.
      if (this.previousHitPosition is {} prevPos
          && (hit.point - prevPos).sqrMagnitude < 2e-3f * 2e-3f
          && this.previousSnapData is { } prevData) {
        snap = previousSnapData;
      } else
        snap = SnappingTo3DHelper.SnapToTriangle(
          hit.point,
          hit.distance,
          v1,
          v2,
          v3);

      // ---

      this.randomRaycastAngleDeg += this.randomRaycastAngleDeltaDeg;
      this.randomRaycastAngleDeg %= 360;

      // The probe may replace the snap, and its result is what gets stored as the previous snap
      // below.
      snap = this.TryImproveSnapWithNearbyRaycast(
        hit.point,
        rayDirection,
        hit.distance,
        this.randomRaycastAngleDeg,
        snap,
        new Triangle(v1, v2, v3));

      // ---

      this.previousSnapData = snap;
      this.previousHitPosition = hit.point;
      return new HitData(hit, snap);
    }

    SnappingTo3DHelper.SnapData? TryImproveSnapWithNearbyRaycast(
      Vector3 hitPoint,
      Vector3 rayDirection,
      float hitDistance,
      float phaseAngleDeg,
      SnappingTo3DHelper.SnapData? currentBestSnap,
      Triangle currentTriangle) {
      // One ray in an 8-degree cone, starting one unit back along the ray direction so it can
      // reach surfaces around the hit point.
      var rays = SceneBinding.EnumerateRaysInCone(
        hitPoint - rayDirection.normalized,
        rayDirection,
        raysCount: 1,
        apexAngleDeg: 8f,
        phaseAngleDeg: phaseAngleDeg);

      // Every branch of the body returns, so only the first ray is ever tested.
      foreach (var ray in rays) {
        if (Clicks3DHelperShared.RaycastPolygon(
              ray,
              RaycastSnapImprover.IgnoreTransparentOnClick,
              out var unity_hit,
              out var v1,
              out var v2,
              out var v3))
        {
          this.contacts.Clear();

          this.triangle1.Refresh(
            currentTriangle.v1,
            currentTriangle.v2,
            currentTriangle.v3);

          this.triangle2.Refresh(v1, v2, v3);

          var isColliding = this.triangle1.find_triangle_collision_clip_method(
            this.clipped_points,
            this.triangle2,
            this.contacts);

          // Exactly two contact points form the segment where the hit triangle crosses the
          // neighbouring one; any other count keeps the current snap.
          if (isColliding && this.contacts.m_point_count == 2) {
            var c1 = this.contacts.m_points[0];
            var c2 = this.contacts.m_points[1];
            // Without a current snap, the edge snap is taken as is, even if it is null.
            if (currentBestSnap is null) {
              return SnappingTo3DHelper.SnapToEdge(
                hitPoint,
                hitDistance,
                c1,
                c2,
                preferCloserToLineEnds: true);
            } else if (currentBestSnap.Value.IsSnappedToLine) {
              // if currentBestSnap is line, we prefer snap to its point (for example, we snap to
              // a VoxelGrid3d edge: we prefer snapping to one of its points).

              var snap = SnappingTo3DHelper.SnapToEdge(
                hitPoint,
                hitDistance,
                c1,
                c2,
                preferCloserToLineEnds: true);

              // A point on the intersection edge always wins over a line snap; a line snap on the
              // edge wins only if it lies closer to the hit point.
              if (snap is { } s) {
                if (s.IsSnappedToPoint) {
                  return s;
                } else if ((hitPoint - s.pos).sqrMagnitude
                           < (hitPoint - currentBestSnap.Value.pos).sqrMagnitude) {
                  return s;
                } else
                  return currentBestSnap;
              } else
                return currentBestSnap;
            } else {
              // The current snap is not a line, so the edge snap, made without end preference,
              // replaces it only when closer to the hit point.
              var snap = SnappingTo3DHelper.SnapToEdge(
                hitPoint,
                hitDistance,
                c1,
                c2,
                preferCloserToLineEnds: false);

              if (snap is { } s) {
                if ((hitPoint - s.pos).sqrMagnitude
                    < (hitPoint - currentBestSnap.Value.pos).sqrMagnitude) {
                  return s;
                } else
                  return currentBestSnap;
              } else
                return currentBestSnap;
            }
          } else
            return currentBestSnap;
        } else
          return currentBestSnap;
      }

      return currentBestSnap;
    }

    /// <summary>
    /// The three vertices of the triangle hit by the main ray, passed to the probe for the
    /// intersection test.
    /// </summary>
    readonly struct Triangle {
      public readonly Vector3 v1, v2, v3;

      public Triangle(Vector3 v1, Vector3 v2, Vector3 v3) {
        this.v1 = v1;
        this.v2 = v2;
        this.v3 = v3;
      }
    }
  }
}
