/*
 * Works out axis-aligned bounding boxes for what the scene currently shows and moves the camera so
 * those boxes are framed. Visible bounds start from the tree model's not-hidden box and are
 * narrowed by the clipping box or the clipping plane. For the box, its six planes are solved into
 * eight corners. For the plane, the eight box corners are clipped and the edge crossings are
 * added. Selection bounds are then intersected with the result when they overlap it. The zoom,
 * centre and Front/Right/Top view methods turn a box into a destination, direction and up vector
 * for the fly camera or the fit helper. The class keeps no fields, and every scene state it reads
 * comes from the SceneBuilder singleton and the current settings.
 */
using UnityEngine;
using ralveto;
using static ralveto.Utils;
using aux;
using System.Linq;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.Collections.Generic;
using System;

public static class CameraHelper
{
    #region AABB helpers

    /// <summary>
    /// Takes the per-axis minimum and maximum over all points. With fewer than two points it
    /// returns false and leaves both outputs at zero. It also returns false when the box is flat on
    /// any axis, but min and max are still filled in. For example, (0,0,0) and (1,0,3) share y, so
    /// the result is false.
    /// </summary>
    public static bool CalculateAabb(this IList<Vector3> points, out Vector3 min, out Vector3 max)
    {
        min = Vector3.zero;
        max = Vector3.zero;

        if (points == null || points.Count < 2)
        {
            return false;
        }

        min = points[0];
        max = min;

        for (int i = 1; i < points.Count; i++)
        {
            max = Vector3.Max(max, points[i]);
            min = Vector3.Min(min, points[i]);
        }

        return !IsCubeEmpty(min, max);
    }

    /// <summary>
    /// Each axis overlap is the larger of the two mins up to the smaller of the two maxes. For
    /// example, x ranges [0,4] and [2,6] give [2,4]. Disjoint or touching boxes give min &gt;= max
    /// on some axis, so the result is false while rMin/rMax still hold the inverted values.
    /// </summary>
    public static bool IntersectAabb(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax, out Vector3 rMin, out Vector3 rMax)
    {
        rMin.x = Mathf.Max(aMin.x, bMin.x);
        rMax.x = Mathf.Min(aMax.x, bMax.x);

        rMin.y = Mathf.Max(aMin.y, bMin.y);
        rMax.y = Mathf.Min(aMax.y, bMax.y);

        rMin.z = Mathf.Max(aMin.z, bMin.z);
        rMax.z = Mathf.Min(aMax.z, bMax.z);

        return !IsCubeEmpty(rMin, rMax);
    }

    /// <summary>
    /// Casts a ray from start toward end and accepts the hit only if it lies no farther than end,
    /// comparing squared lengths. For example, start (0,0,0), end (0,4,0) and plane y=1 give
    /// p=(0,1,0) with 1 &lt;= 16, so true. A plane at y=5 gives 25 &gt; 16, so false.
    /// </summary>
    public static bool IntersectLineSegment(Plane plane, Vector3 start, Vector3 end, out Vector3 p)
	{
		p = Vector3.zero;
		Vector3 direction = (end - start).normalized;
		Ray ray = new Ray(start, direction);

		if (plane.Raycast(ray, out float distance))
		{
			p = start + (direction * distance);
			return ((end - start).sqrMagnitude >= (p - start).sqrMagnitude);
		}
		return false;
	}

    /// <summary>
    /// Treats a box as empty when any axis has zero extent within Mathf.Approximately or negative
    /// extent. For example, min.z = max.z = 2 counts as empty.
    /// </summary>
    public static bool IsCubeEmpty(Vector3 min, Vector3 max)
    {
        return Mathf.Approximately(min.x, max.x) || Mathf.Approximately(min.y, max.y) || Mathf.Approximately(min.z, max.z)
            || min.x >= max.x || min.y >= max.y || min.z >= max.z;
    }

    /// <summary>
    /// Uses Cramer's rule on n·x = -d for the three planes, which is Unity's plane form dot(normal,
    /// point) + distance = 0. The 4x4 with last row (0,0,0,1) has the same determinant as the 3x3
    /// of normals. A near-zero determinant means two planes are parallel or all three share a line,
    /// so it returns false with a zero point.
    /// </summary>
    public static bool GetPlanesIntersection(Plane p1, Plane p2, Plane p3, out Vector3 intersection)
    {
        intersection = Vector3.zero;

        Vector4 v = new Vector4(0, 0, 0, 1);

        Matrix4x4 m = new Matrix4x4();
        m.SetRow(0, p1.normal);
        m.SetRow(1, p2.normal);
        m.SetRow(2, p3.normal);
        m.SetRow(3, v);

        float det = m.determinant;

        if (!Mathf.Approximately(det, 0))
        {
            // These are the right-hand sides, and n1..n3 are the columns of the transposed normal
            // matrix, whose determinant equals det. Putting dist into column k and dividing by det
            // yields coordinate k.
            Vector3 dist = new Vector3(-p1.distance, -p2.distance, -p3.distance);
            Vector3 n1 = new Vector3(p1.normal.x, p2.normal.x, p3.normal.x);
            Vector3 n2 = new Vector3(p1.normal.y, p2.normal.y, p3.normal.y);
            Vector3 n3 = new Vector3(p1.normal.z, p2.normal.z, p3.normal.z);

            Matrix4x4 m1 = new Matrix4x4();
            m1.SetColumn(0, dist);
            m1.SetColumn(1, n2);
            m1.SetColumn(2, n3);
            m1.SetColumn(3, v);

            Matrix4x4 m2 = new Matrix4x4();
            m2.SetColumn(0, n1);
            m2.SetColumn(1, dist);
            m2.SetColumn(2, n3);
            m2.SetColumn(3, v);

            Matrix4x4 m3 = new Matrix4x4();
            m3.SetColumn(0, n1);
            m3.SetColumn(1, n2);
            m3.SetColumn(2, dist);
            m3.SetColumn(3, v);

            var x = m1.determinant / det;
            var y = m2.determinant / det;
            var z = m3.determinant / det;

            intersection = new Vector3(x, y, z);

            return true;
        }
        return false;
    }

    #endregion

    /// <summary>
    /// Appends the corner only when the three planes meet in a single point.
    /// </summary>
    private static bool AddVertexIfExist(List<Vector3> points, Plane p1, Plane p2, Plane p3)
	{
		bool exist = GetPlanesIntersection(p1, p2, p3, out var vertex);
		if (exist)
		{
			points.Add(vertex);
		}
		return exist;
	}

	/// <summary>
	/// Expects six planes where (0,1), (2,3) and (4,5) are opposite faces, so each corner picks one
	/// plane from each pair, giving eight combinations. The &amp;&amp; chain stops at the first
	/// failed corner, so on false the list can hold fewer than eight points.
	/// </summary>
	private static bool TryFindCubeVerteces(List<Plane> planes, out List<Vector3> verteces)
	{
		verteces = new List<Vector3>();
		if (planes?.Count != 6)
		{
			return false;
		}

		return AddVertexIfExist(verteces, planes[0], planes[2], planes[4]) &&
			   AddVertexIfExist(verteces, planes[0], planes[2], planes[5]) &&
			   AddVertexIfExist(verteces, planes[0], planes[3], planes[4]) &&
			   AddVertexIfExist(verteces, planes[0], planes[3], planes[5]) &&
			   AddVertexIfExist(verteces, planes[1], planes[2], planes[4]) &&
			   AddVertexIfExist(verteces, planes[1], planes[2], planes[5]) &&
			   AddVertexIfExist(verteces, planes[1], planes[3], planes[4]) &&
			   AddVertexIfExist(verteces, planes[1], planes[3], planes[5]);
	}

	/// <summary>
	/// Gives the clipping box's own bounds, used when the visible bounds are empty. It is true only
	/// while clipping, section clipping and cube mode are all on and the box has a non-flat AABB.
	/// </summary>
	private static bool TryGetClippingBoxAabbInternal(out Vector3 min, out Vector3 max)
	{
		min = Vector3.zero;
		max = Vector3.zero;

		return SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping && SceneBuilder.Instance.IsClippingCube &&
			   (TryFindCubeVerteces(SceneBuilder.Instance.clippingBoxPlanes, out var verteces) && CalculateAabb(verteces, out min, out max));
	}

	/// <summary>
	/// Expects the eight corners in the order produced by GetCubeVerticesFromAabb: 0 min, 1 +x, 2
	/// +y, 3 +z, 4 +x+y, 5 +x+z, 6 +y+z, 7 max. Each listed pair is one of the twelve box edges.
	/// For a box [0,2]^3 and plane Plane(Vector3.up, -1), corners 0, 1, 3 and 5 are kept and edges
	/// 0-2, 1-4, 3-6 and 5-7 add y=1 points, so the final bounds are [0,2]x[0,1]x[0,2].
	/// </summary>
	private static List<Vector3> GetClippedVertices(List<Vector3> vertices, Plane clippingPlane)
	{
        void AddIntersectionIfExist(List<Vector3> points, Plane plane, Vector3 start, Vector3 end)
		{
			if (IntersectLineSegment(plane, start, end, out var vertex))
			{
				points.Add(vertex);
			}
		}

		var result = new List<Vector3>();
		for (int i = 0; i < vertices.Count; i++)
		{
			// GetSide is true on the normal's side, so corners on the other side are kept, and
			// corners lying exactly on the plane are kept too.
			if (!clippingPlane.GetSide(vertices[i]))
			{
				result.Add(vertices[i]);
			}
		}

        // Edges parallel to the plane or with both ends on one side produce no hit. An edge is
        // only tested from its lower-index end toward the higher one.
        AddIntersectionIfExist(result, clippingPlane, vertices[0], vertices[1]);
		AddIntersectionIfExist(result, clippingPlane, vertices[0], vertices[2]);
		AddIntersectionIfExist(result, clippingPlane, vertices[0], vertices[3]);
		AddIntersectionIfExist(result, clippingPlane, vertices[1], vertices[4]);
		AddIntersectionIfExist(result, clippingPlane, vertices[1], vertices[5]);
		AddIntersectionIfExist(result, clippingPlane, vertices[2], vertices[4]);
		AddIntersectionIfExist(result, clippingPlane, vertices[2], vertices[6]);
		AddIntersectionIfExist(result, clippingPlane, vertices[3], vertices[5]);
		AddIntersectionIfExist(result, clippingPlane, vertices[3], vertices[6]);
		AddIntersectionIfExist(result, clippingPlane, vertices[4], vertices[7]);
		AddIntersectionIfExist(result, clippingPlane, vertices[5], vertices[7]);
		AddIntersectionIfExist(result, clippingPlane, vertices[6], vertices[7]);

		return result;
	}

	private static bool GetVisibleObjectsAabbInternal(Vector3 notHiddenMin, Vector3 notHiddenMax, out Vector3 min, out Vector3 max)
	{
		// Builds the eight corners in the fixed order that GetClippedVertices indexes by.
		List<Vector3> GetCubeVerticesFromAabb(Vector3 cubeMin, Vector3 cubeMax)
		{
            var v = cubeMax - cubeMin;
			var r = new List<Vector3>
			{
				cubeMin, cubeMin + (Vector3.right * v.x),
				cubeMin + (Vector3.up * v.y), cubeMin + (Vector3.forward * v.z),
				cubeMin + (Vector3.right * v.x) + (Vector3.up * v.y), cubeMin + (Vector3.right * v.x) + (Vector3.forward * v.z),
				cubeMin + (Vector3.up * v.y) + (Vector3.forward * v.z), cubeMax
			};
			return r;
		}

        // With clipping or section clipping off, the not-hidden bounds are returned unchanged and
        // always succeed.
        if (SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping)
        {
            if (SceneBuilder.Instance.IsClippingCube)
            {
				// The box planes need not be axis-aligned, so the AABB of their eight corners is
				// intersected with the visible bounds.
				if (TryFindCubeVerteces(SceneBuilder.Instance.clippingBoxPlanes, out var verteces) && CalculateAabb(verteces, out var clippingMin, out var clippingMax))
				{
                    // find intersection with clipping box
                    return IntersectAabb(clippingMin, clippingMax, notHiddenMin, notHiddenMax, out min, out max);
                }
				else
				{
					// If the box cannot be built, the method fails rather than falling back to the
					// unclipped bounds.
					min = Vector3.zero;
					max = Vector3.zero;
					return false;
				}
			}
            else
            {
                // complex geometry for clipping plane
				return CalculateAabb(GetClippedVertices(GetCubeVerticesFromAabb(notHiddenMin, notHiddenMax), SceneBuilder.Instance.ClippingPlane), out min, out max);
            }
        }
        else
        {
            min = notHiddenMin;
            max = notHiddenMax;
            return true;
        }
    }

    /// <summary>
    /// Might return not intersected bounds of visible objects and clipping box 
    /// </summary>
    public static bool GetVisibleObjectsAABB(out Vector3 min, out Vector3 max, (Vector3, Vector3)? notHidden = null)
    {
        // Without a tree model there is nothing to measure, so it returns false with zero bounds.
        if (SceneBuilder.Instance?.TreeModel == null)
        {
            min = Vector3.zero;
            max = Vector3.zero;
            return false;
        }

        Vector3 notHiddenMin, notHiddenMax;

        // Bounds supplied by the caller replace the tree model's not-hidden box.
        if (notHidden.HasValue)
        {
            notHiddenMin = notHidden.Value.Item1;
            notHiddenMax = notHidden.Value.Item2;
        }
        else
        {
            SceneBuilder.Instance.TreeModel.GetNotHiddenAABB(out notHiddenMin, out notHiddenMax);
        }

        // When nothing unhidden has volume, only the clipping box, if one is active, can give
        // bounds.
        if (IsCubeEmpty(notHiddenMin, notHiddenMax))
        {
            return TryGetClippingBoxAabbInternal(out min, out max);
        }
        else
        {
            // find intersection with clipping plane
            return GetVisibleObjectsAabbInternal(notHiddenMin, notHiddenMax, out min, out max);
        }
    }

    /// <summary>
    /// Tries to intersect visible and selected objects but if it fails will return visible aabb
    /// </summary>
    public static bool GetVisibleAndSelectedObjectsAABB(out Vector3 min, out Vector3 max)
    {
        // This path reaches GetVisibleObjectsAABB's own null check, so it returns false.
        if (SceneBuilder.Instance?.TreeModel == null)
        {
            return GetVisibleObjectsAABB(out min, out max);
        }

        SceneBuilder.Instance.TreeModel.GetIsSelectedAABB(out var selectedMin, out var selectedMax);

        var hasBounds = GetVisibleObjectsAABB(out var visibleMin, out var visibleMax);

        // Selection narrows the result only when it has volume and overlaps the visible box. For
        // example, selection x [0,1] against visible x [5,9] is disjoint, so the visible box is
        // returned with its original success flag.
        if (!IsCubeEmpty(selectedMin, selectedMax) && IntersectAabb(selectedMin, selectedMax, visibleMin, visibleMax, out min, out max))
        {
            return true;
        }

        min = visibleMin;
        max = visibleMax;

        return hasBounds;
    }

    /// <summary>
    /// Tries to fit either visible and selected or visible objects aabb
    /// </summary>
    public static void ZoomToFit(this AdvancedCameraShared camera, bool immediately = true)
	{
		var forwardDir = UnityHelpersShared.CameraTransform.forward;
		ZoomToFit(camera, forwardDir, immediately);
	}

	/// <summary>
	/// Normalizing lets callers pass any non-zero direction. If no bounds are found, the camera is
	/// left as it is.
	/// </summary>
	public static void ZoomToFit(this AdvancedCameraShared camera, Vector3 forward, bool immediately = true)
	{
		forward.Normalize();
		using (LogStopwatch.New(nameof(ZoomToFit)))
		{
			if (GetVisibleAndSelectedObjectsAABB(out var min, out var max))
			{
				AdvancedCameraHelper.FitCameraByAABB(forward, min, max, immediately);
			}
		}
	}

	public static void FlyToObject(List<SceneBuilder.ObjID> objsId)
    {
        // The footprint position is raised by the configured eye height before it becomes the
        // target.
        SceneBuilder.Instance.Obj_ComputeFootprintPosAndRadius(objsId, out var pos, out var radius_m);

        pos += new Vector3(0, Singleton<SettingsServiceBase>.Instance.CurrentSettings.EyeHeight, 0);

        FlyToPosition(pos);
    }

    public static void FlyToPosition(Vector3 targetPosition)
    {
        // Only the horizontal heading of the current view is used, so the approach is level even
        // if the camera looks up or down.
        var forward = UnityHelpersShared.Camera3d.transform.forward;

        forward = FlattenVectorByYAndNormalize(forward);

        float flyDist = 3f;

        // The start point sits three units back from the target along that heading.
        var destSourcePosition = targetPosition - (flyDist * forward);

        float liftTargetPosition = Singleton<SettingsServiceBase>.Instance.CurrentSettings.EyeHeight;

        Vector3? destPosition = null;

        SceneBuilder.RaycastHitObj hit;

        var ray = new Ray(destSourcePosition, Vector3.down);

        // A floor below the start point is accepted only if it lies less than twice the eye height
        // down. There must also be no surface above it, or the surface must be more than one eye
        // height higher. For example, with eye height 1.7, a floor 2.5 below passes (2.5 < 3.4),
        // and a ceiling 2.4 above the floor passes (2.4 > 1.7), so the camera lands 1.7 above the
        // floor.
        if (SceneBuilder.Instance.Raycast(ray, out hit))
        {
            if ((hit.point - destSourcePosition).magnitude < liftTargetPosition * 2)
            {
                // Starting the upward ray 0.1 above the hit keeps it from hitting the floor it
                // just found.
                var ray2 = new Ray(hit.point + (Vector3.up * 0.1f), Vector3.up);

                bool hasUpperHit = SceneBuilder.Instance.Raycast(ray2, out var hit2);

                if (!hasUpperHit ||
                    (hasUpperHit && (hit2.point - hit.point).magnitude > liftTargetPosition))
                {
                    destPosition = hit.point + (Vector3.up * liftTargetPosition);
                }
            }
        }

        // With no suitable floor, the raw start point is used and fly mode is switched on instead
        // of standing the camera on a surface.
        if (destPosition == null)
        {
            destPosition = destSourcePosition;
            RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;
        }

        var up = Scene3DHelperShared.CalculateUp(forward);

        FlyCameraShared.Instance.FlyCamera(destPosition.Value, forward, up);
    }

	/// <summary>
	/// Centres on visible bounds only, ignoring the selection, and records "no aabb" on the
	/// stopwatch when there are none.
	/// </summary>
	public static void MoveToCenter(this AdvancedCameraShared camera)
	{
		using (var logStopwatch = LogStopwatch.New(nameof(MoveToCenter)))
		{
			if (GetVisibleObjectsAABB(out var min, out var max))
			{
                camera.MoveToCenter(min, max);
            }
            else
            {
				logStopwatch.ExtInfo = "no aabb";
            }
        }
	}

	/// <summary>
	/// Derives horizontal FOV from vertical FOV: h = 2·atan(tan(v/2)·aspect). For example, v=60°
	/// and aspect 16/9 give tan30°·1.778 ≈ 1.026, so h ≈ 91.5°.
	/// </summary>
	static float GetCameraHorisontalFOV_RAD(Camera camera)
	{
		float horisontalFOV_RAD = (float)(2 * Math.Atan(Mathf.Tan((camera.fieldOfView * Mathf.Deg2Rad) / 2) * camera.aspect));
		return horisontalFOV_RAD;
	}

    /// <summary>
    /// Returns the largest of the three extents. It is used to keep the far side of the box inside
    /// the far clip distance.
    /// </summary>
    static float GetMaxSide(Vector3 min, Vector3 max)
    {
        var result = Mathf.Max(Mathf.Max((max.x - min.x), (max.y - min.y)), (max.z - min.z));
        return result;
    }

	/// <summary>
	/// Looks along +x at the centre of the min.x face. The distance is the larger of what fits the
	/// z extent in the horizontal FOV and the y extent in the vertical FOV. For example, a z extent
	/// of 10 at h=90° needs 5, and a y extent of 4 at v=60° needs about 3.46, so dist is 5. That
	/// value is capped at farClipPlane minus the largest side, and never goes below zero.
	/// </summary>
	public static void Camera2Front(Camera camera)
	{
		if (SceneBuilder.Instance == null)
		{
			return;
		}

        if (!GetVisibleObjectsAABB(out var min, out var max))
        {
            return;
        }

        float objectMaxSize_m = GetMaxSide(min, max);

		var objectCenter = new Vector3(min.x, (min.y + max.y) / 2.0f, (min.z + max.z) / 2.0f);
		var flyDir = Vector3.right;

		float camera_verticalFOV = camera.fieldOfView * Mathf.Deg2Rad;
		float camera_horisontalFOV = GetCameraHorisontalFOV_RAD(camera);

		float dist_horizontal = (max.z - min.z) / (2 * Mathf.Tan(camera_horisontalFOV * 0.5f));
		float dist_vertical = (max.y - min.y) / (2 * Mathf.Tan(camera_verticalFOV * 0.5f));
		float dist = Mathf.Min(Mathf.Max(dist_horizontal, dist_vertical), Mathf.Max(0, camera.farClipPlane - objectMaxSize_m));

        Debug.LogWarning(dist);

		var flyDest = objectCenter - (flyDir * dist);

		FlyCameraShared.Instance.FlyCamera(flyDest, flyDir, Vector3.up);
	}

	/// <summary>
	/// Looks along -z at the centre of the max.z face. Vertical FOV is read from
	/// UnityHelpersShared.Camera3d, while horizontal FOV comes from the camera passed in.
	/// </summary>
	public static void Camera2Right(Camera camera)
	{
		if (SceneBuilder.Instance == null)
		{
			return;
		}

        if (!GetVisibleObjectsAABB(out var min, out var max))
        {
            return;
        }

        float objectMaxSize_m = GetMaxSide(min, max);

        var objectCenter = new Vector3((min.x + max.x) / 2.0f, (min.y + max.y) / 2.0f, max.z);
        var flyDir = Vector3.back;

		float camera_verticalFOV_RAD = UnityHelpersShared.Camera3d.fieldOfView * Mathf.Deg2Rad;
		float camera_horisontalFOV_RAD = GetCameraHorisontalFOV_RAD(camera);

		// The horizontal view here spans the x extent, since the camera looks along -z.
		float distance_horizontal = (max.x - min.x) / (2f * Mathf.Tan(camera_horisontalFOV_RAD * .5f));
		float distance_vertical = (max.y - min.y) / (2f * Mathf.Tan(camera_verticalFOV_RAD * .5f));
		// Uses the same cap as Camera2Front, so the box's far side stays within the far clip
		// distance.
		float dist = Mathf.Min(Mathf.Max(distance_horizontal, distance_vertical), Mathf.Max(0, camera.farClipPlane - objectMaxSize_m));

		var flyDest = objectCenter - (flyDir * dist);

		FlyCameraShared.Instance.FlyCamera(flyDest, flyDir, Vector3.up);
	}

	/// <summary>
	/// Fits the largest side into the narrower of the two FOVs. The camera then looks down at the
	/// box centre from 60° above the horizontal, on the same side the camera currently occupies.
	/// </summary>
	public static void Camera2Top(Camera camera)
    {
        if (SceneBuilder.Instance == null)
        {
            return;
        }

        if (!GetVisibleObjectsAABB(out var min, out var max))
        {
            return;
        }

        float camera_verticalFOV_RAD = camera.fieldOfView * Mathf.Deg2Rad;
		float camera_horisontalFOV_RAD = GetCameraHorisontalFOV_RAD(camera);
		float minRaday_RAD = Mathf.Min(camera_verticalFOV_RAD, camera_horisontalFOV_RAD);

		float distance = GetMaxSide(min, max) / (2 * Mathf.Tan(minRaday_RAD * .5f));

        Debug.LogWarning(distance);

        var objectCenter = (max + min) / 2.0f;

        var tiltAngle_DEG = 60.0f;

        var flyDir = camera.transform.position - objectCenter;

        // Sets the horizontal part from centre toward the camera and y to tan 60° ≈ 1.732, then
        // negates it. For example, a camera on the +x side gives (-1,-1.732,0), which points down
        // 60° toward the centre. A camera straight above the centre falls back to the +x side.
        flyDir = FlattenVectorByYAndNormalize(flyDir);
        flyDir.y = Mathf.Tan(tiltAngle_DEG * Mathf.Deg2Rad);
		flyDir = -flyDir;

        // avoid camera clipping
        distance = Mathf.Min(distance, Mathf.Max(0, camera.farClipPlane - (max.y - min.y) / 2));

		var flyDest = objectCenter - (flyDir.normalized * distance);

        var up = Scene3DHelperShared.CalculateUp(flyDir);

        FlyCameraShared.Instance.FlyCamera(flyDest, flyDir, up);
    }

    /// <summary>
    /// Drops the vertical part and normalizes. A vector with no horizontal part becomes (1,0,0), so
    /// the result is never zero. For example, (3,7,4) gives (0.6,0,0.8) and (0,5,0) gives (1,0,0).
    /// </summary>
    public static Vector3 FlattenVectorByYAndNormalize(Vector3 vector)
    {
        vector.y = 0;

        if (Mathf.Approximately(vector.x, 0) && Mathf.Approximately(vector.z, 0))
        {
            vector.x = 1;
        }

        vector.Normalize();

        return vector;
    }

    #region Debug

    /// <summary>
    /// Editor-only visual markers. The Conditional attribute removes calls to these methods from
    /// builds where UNITY_EDITOR is not defined, and every marker is destroyed after 5 seconds.
    /// </summary>
    private static class DebugFocus
    {
        [Conditional("UNITY_EDITOR")]
        public static void ShowPoints(IEnumerable<Vector3> points)
        {
            foreach (var point in points)
            {
                // Each point gets a red sphere of scale 3 on the section layer.
                var cube = GameObject.CreatePrimitive(PrimitiveType.Sphere);

                cube.layer = Clicks3DHelperShared.layerSectionS;

                cube.transform.localScale = Vector3.one * 3;
                cube.transform.position = point;

                var material = cube.GetComponent<Renderer>().material;
                var color = Color.red;

                material.color = color;
                cube.GetComponent<Renderer>().material = material;

                GameObject.Destroy(cube, 5);
            }
        }

        /// <summary>
        /// Draws three boxes with 0.3 alpha: a in yellow, b in blue and c in red. Each box is
        /// scaled to its extent and centred at the midpoint of its min and max.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        public static void ShowCubes(Vector3 aMin, Vector3 aMax,
            Vector3 bMin, Vector3 bMax,
            Vector3 cMin, Vector3 cMax)
        {
            var aC = aMax - aMin;
            var bC = bMax - bMin;
            var cC = cMax - cMin;

            var sceneCubeA = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sceneCubeA.layer = Clicks3DHelperShared.layerSectionS;
            sceneCubeA.transform.localScale = new Vector3(aC.x, aC.y, aC.z);
            sceneCubeA.transform.position = (aMin + aMax) / 2f;
            var materialA = new Material(Shader.Find("Transparent/Diffuse"));
            var colorA = Color.yellow;
            colorA.a = .3f;
            materialA.color = colorA;
            sceneCubeA.GetComponent<Renderer>().material = materialA;
            GameObject.Destroy(sceneCubeA, 5);

            var sceneCubenotHidden = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sceneCubenotHidden.layer = Clicks3DHelperShared.layerSectionS;
            sceneCubenotHidden.transform.localScale = new Vector3(bC.x, bC.y, bC.z);
            sceneCubenotHidden.transform.position = (bMin + bMax) / 2f;
            var materialNotHidden = new Material(Shader.Find("Transparent/Diffuse"));
            var colorNotHidden = Color.blue;
            colorNotHidden.a = .3f;
            materialNotHidden.color = colorNotHidden;
            sceneCubenotHidden.GetComponent<Renderer>().material = materialNotHidden;
            GameObject.Destroy(sceneCubenotHidden, 5);

            var visibleCube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            visibleCube.layer = Clicks3DHelperShared.layerSectionS;
            visibleCube.transform.localScale = new Vector3(cC.x, cC.y, cC.z);
            visibleCube.transform.position = (cMin + cMax) / 2f;
            var materialVisible = new Material(Shader.Find("Transparent/Diffuse"));
            var colorVisible = Color.red;
            colorVisible.a = .3f;
            materialVisible.color = colorVisible;
            visibleCube.GetComponent<Renderer>().material = materialVisible;
            GameObject.Destroy(visibleCube, 5);
        }
    }

    #endregion

}
