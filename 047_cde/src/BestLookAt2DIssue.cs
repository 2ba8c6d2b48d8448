/*
 * Chooses a camera position for viewing a point on a sheet by casting a fan of rays around the
 * point and scoring where each ray ends. GetBestViewPos sweeps nine arcs about sheetUp. RaysInArc
 * casts nine rays in each arc and records each end point with its free distance. Both methods add
 * the distances of neighbouring rays into surroudDistanceValue, and ViewValue then ranks every
 * candidate. The search runs once, in the constructor, and its result is stored in pos.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

public class BestLookAt2DIssue
{
    // set on constructor
    public Vector3 pos;

    public BestLookAt2DIssue(Vector3 point, Vector3 sheetNorm, Vector3 sheetUp)
    {
        this.pos = GetBestViewPos(point, sheetNorm, sheetUp);
    }

    private Vector3 GetBestViewPos(Vector3 point, Vector3 sheetNorm, Vector3 sheetUp)
	{
		Vector3 dir = sheetNorm;
		// Sideways axis of the sheet, used only by ViewValue to lower the score of candidates that
		// lie far to the side.
		Vector3 dirRight = Vector3.Cross(sheetNorm, sheetUp).normalized;
		float optimalDist = 10f;

		int rCount = 9;
		float startAngle = 70;
		Quaternion startRot = Quaternion.AngleAxis(startAngle, sheetUp);
		// The step between arcs is -2*70/9 ≈ -15.56°, so the nine arcs sit at 70°, 54.4°, and so
		// on down to about -54.4° around sheetUp.
		Quaternion rot = Quaternion.AngleAxis(-2 * startAngle / rCount, sheetUp);
		Vector3 rdir = startRot * dir;
		// This axis is perpendicular to both sheetUp and the arc direction, and it rotates
		// together with rdir. RaysInArc tilts rays about it, so each arc fans out in the plane of
		// rdir and sheetUp.
		Vector3 rUp = Vector3.Cross(sheetUp, rdir).normalized;

		var list = new List<ViewPosData>();
		// Four rays on each side plus the centre ray give 9 rays per arc and 81 candidates in
		// total, so list[0] below always exists.
		int halfRaysCount = 4;
		for (int i = 0; i < rCount; ++i)
		{
			list.AddRange(RaysInArc(point, rdir, rUp, halfRaysCount, 160f, optimalDist));
			rdir = rot * rdir;
			rUp = rot * rUp;
		}
		// update surround data
		int hlf_box_x_border = 2 * halfRaysCount + 1;
		// The stride of 9 equals the number of rays per arc, so list[i±9] is the same ray in the
		// neighbouring arc; the first and last arcs add their own distance instead. Each
		// surroudDistanceValue ends as the sum of five distances.
		for (int i = 0; i < list.Count; ++i)
		{
			int li = i - hlf_box_x_border;
			ViewPosData vpd = list[i];
			if (li >= 0)
				vpd.surroudDistanceValue += list[li].distance;
			else
				vpd.surroudDistanceValue += vpd.distance;

			int ri = i + hlf_box_x_border;
			if (ri < list.Count)
				vpd.surroudDistanceValue += list[ri].distance;
			else
				vpd.surroudDistanceValue += vpd.distance;
		}
		// Sorts in descending order of score, because b is compared to a; ViewValue is recomputed
		// on every comparison.
		list.Sort((ViewPosData a, ViewPosData b) => ViewValue(point, optimalDist, sheetNorm, dirRight, b).CompareTo(ViewValue(point, optimalDist, sheetNorm, dirRight, a)));

		return (list[0].pos);
	}

    /// <summary>
    /// The score is a product of five factors: facing along the sheet normal, the square root of
    /// distance over 10, 1-0.6|look.y| against steep world-vertical views, the square root of
    /// surroudDistanceValue, and 1-0.2|sideways|. For example, a miss straight along a horizontal
    /// normal with all five summed distances at 10 scores 1·1·1·√50·1 ≈ 7.07. Positions behind the
    /// sheet score negative.
    /// </summary>
    private static float ViewValue(Vector3 orig, float optimalDist, Vector3 norm, Vector3 sheetRight, ViewPosData lookFrom)
    {
        float distN = (lookFrom.pos - orig).magnitude;
        Vector3 look = (lookFrom.pos - orig) / distN;
        return (Vector3.Dot(look, norm) * Mathf.Sqrt(distN / optimalDist) *
                (1f - 0.6f * Mathf.Abs(look.y)) * Mathf.Sqrt(lookFrom.surroudDistanceValue) *
                (1f - 0.2f * Mathf.Abs((Vector3.Dot(look, sheetRight)))));
    }

    private List<ViewPosData> RaysInArc(Vector3 origin, Vector3 dir, Vector3 dirRight, int halfRaysCount, float angleDeg, float optimalDist)
    {
		List<ViewPosData> list = new List<ViewPosData>();
        Action<Vector3> rayAdd = (Vector3 direction) =>
        {
            Ray ray = new Ray(origin, direction);
            if (UnityHelpersShared.Raycast(ray, out var inter, optimalDist, Clicks3DHelperShared.maskOnlyScene))
            {
                list.Add(new ViewPosData(inter, (ray.origin - inter).magnitude));
            }
			else
			{				
				// On a miss the position is optimalDist along the ray and the distance is
				// optimalDist.
				list.Add(new ViewPosData(ray.origin + optimalDist * ray.direction, optimalDist));
			}
		};

		// Rays are 160/9 ≈ 17.8° apart, so the outermost rays sit at about ±71° from dir.
		int rayPerSide = 1 + halfRaysCount * 2;
        rayAdd(dir);
        Quaternion startRot = Quaternion.AngleAxis(angleDeg / rayPerSide, dirRight);
        Vector3 rDir = dir;
        int i;
        for (i = 0; i < halfRaysCount; ++i)
        {
            rDir = startRot * rDir;
            rayAdd(rDir);
        }

        Quaternion sideRot = Quaternion.AngleAxis(angleDeg / rayPerSide, -dirRight);
        Vector3 sideDir = dir;
        for (i = 0; i < halfRaysCount; ++i)
        {
            sideDir = sideRot * sideDir;
            rayAdd(sideDir);
        }

        // update surround data
        for (i = 0; i < list.Count; ++i)
        {
            // The list order is the centre ray, then four tilted one way, then four tilted the
            // other. Each end of the list repeats its own distance; for example, distances 10, 4,
            // 10 give the middle entry 24.
            ViewPosData vpd = list[i];
            if (i >= 1)
                vpd.surroudDistanceValue += list[i - 1].distance;
            else
                vpd.surroudDistanceValue += vpd.distance;

            if (i < list.Count - 1)
                vpd.surroudDistanceValue += list[i + 1].distance;
            else
                vpd.surroudDistanceValue += vpd.distance;
        }
        return list;
    }

    /// <summary>
    /// Holds a candidate position and its ray's free distance; the surround sum starts at that
    /// distance and grows as neighbours are added.
    /// </summary>
    private class ViewPosData
    {
        public Vector3 pos;
        public float distance;
        public float surroudDistanceValue;

        public ViewPosData(Vector3 pos, float distance)
        {
            this.pos = pos;
            this.distance = distance;
            this.surroudDistanceValue = distance;
        }
    }

    public class LookTransform
    {
        public Vector3 bestPos;
        public Vector3 forward;
        public Vector3 up;
    }
}
