/*
 * Provides SceneBuilder's geometry and rendering helpers: a polling wait for scene streaming,
 * pixel flipping, quaternion-to-matrix conversion, point-in-plane and point-in-triangle tests, ray
 * hits on triangles and spheres, and closest-point and distance queries among points, lines,
 * segments and triangles. The line-triangle distance solves a 2×2 system in a basis from
 * GenerateComplementBasis and falls back to DistSquaredLine3Segment3 on each edge. The
 * segment-triangle variants clamp that line result and fall back to nearestPointInTriangle.
 * makePlanesForShadows builds sun-extruded clipping planes through intersectPlanes and
 * PlanePlaneIntersection, reusing the makePlanes_ buffers on every call. nearestSegment3Triangle3
 * reads its segment and triangle from cur_ fields that must be set first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

using vim;
using UnityEngine.UI;
using Unity.Mathematics;
using static SceneBuilder;

using amazon.lib;
using static ralveto.Project.Props5;

using System.Threading.Tasks;
using System.Threading;
using System.Collections.ObjectModel;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder {
    /// <summary>
    /// Polls SceneStreamingInProgress until it turns false, the waitForScreenshotInSec timeout
    /// passes (a warning is logged) or cancellation is requested, and returns the elapsed
    /// milliseconds in every case. Cancellation ends the loop quietly rather than throwing.
    /// renderDisableScreenshotRequest(true) is called once, before polling begins.
    /// </summary>
    public async Task<long> WaitForSceneStreamingEnd(CancellationToken cancellationToken, int waitForScreenshotInSec) {
        System.Diagnostics.Stopwatch watchScr = System.Diagnostics.Stopwatch.StartNew();

        var waitTimeout = TimeSpan.FromSeconds(waitForScreenshotInSec);

        renderDisableScreenshotRequest(true);

        while (!cancellationToken.IsCancellationRequested) {
            if (!SceneStreamingInProgress) {
                break;
            }

            if (watchScr.Elapsed > waitTimeout) {
                Log.Warning($"Skip wait {nameof(SceneStreamingInProgress)} for stamp after {waitForScreenshotInSec} sec");
                break;
            }

            // Yielding between checks hands control back to the caller's context so other work can
            // run; without it the loop would spin on the same thread.
            await Task.Yield();
        }

        watchScr.Stop();
        return watchScr.ElapsedMilliseconds;
    }

    /// <summary>
    /// Swaps the pixel at column x, row y of the lower half with the pixel at column width-1-x, row
    /// height-1-y, so the image is turned both vertically and horizontally. For a 4×2 texture,
    /// index 0 swaps with index 7 (1*4+3). Only the returned array changes; the texture stays
    /// untouched until SetPixels32.
    /// </summary>
    public static Color32[] FlipPixels(Texture2D source) {
        Color32[] pixels = source.GetPixels32();
        for (int x = 0;
             x < source.width;
             x++) {
            // y stops before height/2 so each pair is swapped once; running over all rows would
            // swap every pair back.
            for (int y = 0;
                 y < source.height / 2;
                 y++) {
                int i = y * source.width + x;
                int j = (source.height - y - 1) * source.width + (source.width - x - 1);

                Color32 temp = pixels[j];
                Color32 tempH = pixels[i];
                pixels[j] = tempH;
                pixels[i] = temp;
            }
        }
        return pixels;
    }

    /// <summary>
    /// Writes the flipped pixels into the same texture and uploads them with Apply, so the returned
    /// object is the input instance, not a copy. The texture must allow GetPixels32 and
    /// SetPixels32.
    /// </summary>
    public static Texture2D FlipTexture(Texture2D source) {
        var temp = FlipPixels(source);
        source.SetPixels32(temp);
        source.Apply();
        return source;
    }



    //--------------------------------------------------------------------------------------------------------------------
    // METHODS

    private Matrix4x4 Matrix4x4FromQuat(Quaternion q) {
        // num2 = 2/|q|² scales the products so that a non-unit quaternion still gives a pure
        // rotation. A zero quaternion makes every product zero, so the result is the identity
        // matrix.
        var num = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        var num2 = num > 0.0 ? 2f / num : 0.0f;
        var num3 = q.x * num2;
        var num4 = q.y * num2;
        var num5 = q.z * num2;
        var num6 = q.w * num3;
        var num7 = q.w * num4;
        var num8 = q.w * num5;
        var num9 = q.x * num3;
        var num10 = q.x * num4;
        var num11 = q.x * num5;
        var num12 = q.y * num4;
        var num13 = q.y * num5;
        var num14 = q.z * num5;
        return new Matrix4x4 {
            m00 = 1f - (num12 + num14),
            m01 = num10 - num8,
            m02 = num11 + num7,
            m03 = 0f,
            m10 = num10 + num8,
            m11 = 1f - (num9 + num14),
            m12 = num13 - num6,
            m13 = 0f,
            m20 = num11 - num7,
            m21 = num13 + num6,
            m22 = 1f - (num9 + num12),
            m23 = 0f,
            m30 = 0f,
            m31 = 0f,
            m32 = 0f,
            m33 = 1f
        };
    }

    /// <summary>
    /// Negates m01, m02, m10 and m20 and keeps the rest, which equals S·M·S with S = diag(1, -1,
    /// -1) on the 3×3 part. Each element is multiplied by the signs of its row and column; for
    /// example, m12 gets (-1)(-1) = +1. The translation column and the last row are not touched.
    /// </summary>
    private Matrix4x4 Matrix4x4ChangeSign(Matrix4x4 m) {
        m.m00 = m.m00 * 1f;
        m.m01 = m.m01 * -1f;
        m.m02 = m.m02 * -1f;
        m.m10 = m.m10 * -1f;
        m.m11 = m.m11 * 1f;
        m.m12 = m.m12 * 1f;
        m.m20 = m.m20 * -1f;
        m.m21 = m.m21 * 1f;
        m.m22 = m.m22 * 1f;
        return m;
    }

    /// <summary>
    /// A point counts as contained when it is on the positive side of every plane or lies on it,
    /// and an empty array yields true. With inward normals, such as those
    /// GenerateBoxPlanesAroundPoint builds, this is a convex-volume test.
    /// </summary>
    public static bool ArePlanesContainPoint(Plane[] planes, Vector3 point) {
        foreach (var plane in planes) {
            if (IsOnNegativeSide(plane, point)) {
                return false;
            }
        }
        return true;
    }

    public static bool IsTriangleContainsPoint(TriangleVertices tr, Vector3 point) {
        return AreOrientedVerticesContainPoint(tr.v0, tr.v1, tr.v2, point);
    }

    /// <summary>
    /// Each cross product gives the turn of the point against one edge, and the point is inside
    /// when they share a direction, checked through two consecutive dot products. A point on an
    /// edge gives a zero cross product and a zero dot, so edges and vertices count as inside.
    /// </summary>
    public static bool AreOrientedVerticesContainPoint(Vector3 a, Vector3 b, Vector3 c, Vector3 point) {
        Vector3 c0 = Vector3.Cross(point - a, b - a);
        Vector3 c1 = Vector3.Cross(point - b, c - b);
        Vector3 c2 = Vector3.Cross(point - c, a - c);
        float dot0 = Vector3.Dot(c0, c1);
        float dot1 = Vector3.Dot(c1, c2);
        bool res = (dot0 >= 0.0f) && (dot1 >= 0.0f);
        return res;
    }

    /// <summary>
    /// Uses the signed distance, so a point exactly on the plane is not on the negative side;
    /// IsOnPositiveSideOrIntersect is the exact complement.
    /// </summary>
    public static bool IsOnNegativeSide(Plane plane, Vector3 point) {
        return plane.GetDistanceToPoint(point) < 0.0;
    }

    public static bool IsOnPositiveSideOrIntersect(Plane plane, Vector3 point) {
        return plane.GetDistanceToPoint(point) >= 0.0;
    }

    /// transform planes using matrix inverse of transposition matrix
    public static void TransformPlanes(Matrix4x4 ittrans, Plane[] from, Plane[] to) {
        // Each plane is treated as the 4-vector (normal, distance) and multiplied by the transpose
        // of ittrans, reading its columns. from and to may be the same array because each element
        // is read before it is written; to must be at least as long as from.
        for (int i = 0; i < from.Length; ++i) {
            var plane = from[i];

            float ax = plane.normal.x;
            float ay = plane.normal.y;
            float az = plane.normal.z;
            float ad = plane.distance;

            var x = (ittrans.m00 * ax) + (ittrans.m10 * ay) + (ittrans.m20 * az) + (ittrans.m30 * ad);
            var y = (ittrans.m01 * ax) + (ittrans.m11 * ay) + (ittrans.m21 * az) + (ittrans.m31 * ad);
            var z = (ittrans.m02 * ax) + (ittrans.m12 * ay) + (ittrans.m22 * az) + (ittrans.m32 * ad);
            var w = (ittrans.m03 * ax) + (ittrans.m13 * ay) + (ittrans.m23 * az) + (ittrans.m33 * ad);

            var vec = new Vector3(x, y, z);
            // Dividing w by the normal's length keeps the plane equation equivalent once the
            // normal is normalized; for example, (0,2,0,4) becomes normal (0,1,0) with distance 2.
            var offset = w / vec.magnitude;

            to[i] = new Plane(vec.normalized, offset);
        }
    }

    /// <summary>
    /// u and v are the barycentric weights of v1 and v2, found with a single reciprocal of det, and
    /// t is the hit distance in units of the ray direction. A det within ±Epsilon means the ray is
    /// parallel to the triangle. t and backface are written whenever the barycentric tests pass,
    /// even if the final t &gt; 0 check then returns false.
    /// </summary>
    private static bool intersectRayTriangle(ref Ray ray, ref Vector3 v0, ref Vector3 v1, ref Vector3 v2, ref float t, ref bool backface) {
        var e1 = v1 - v0;
        var e2 = v2 - v0;

        var p = Vector3.Cross(ray.direction, e2);

        var det = Vector3.Dot(e1, p);

        if (det > -Mathf.Epsilon && det < Mathf.Epsilon) {
            return false;
        }

        var invDet = 1f / det;

        var tv = ray.origin - v0;

        float u = Vector3.Dot(tv, p) * invDet;

        if (u < 0f || u > 1f) {
            return false;
        }

        var q = Vector3.Cross(tv, e1);
        float v = Vector3.Dot(ray.direction, q) * invDet;

        if (v < 0f || u + v > 1f) {
            return false;
        }

        t = Vector3.Dot(e2, q) * invDet;
        // det already lies outside (-Epsilon, Epsilon), so this is true only for negative det,
        // that is, when the ray direction has a positive dot with cross(v1 - v0, v2 - v0).
        backface = det < Mathf.Epsilon;
        return t > 0f;
    }

    /// <summary>
    /// Intersects the ray with the triangle's plane first, then checks the hit point R with
    /// barycentric weights built from dot products. dist changes only on a hit, and a hit at t = 0
    /// (origin on the triangle) counts. Zero-area triangles and rays parallel to the plane return
    /// false.
    /// </summary>
    static bool IntersectRayTriangle(Ray ray,
                                 Vector3 p0, Vector3 p1, Vector3 p2,
                                 ref float dist) {
        // Find vectors for two edges sharing V1
        Vector3 e1 = p1 - p0;
        Vector3 e2 = p2 - p0;

        Vector3 normal = Vector3.Cross(e1, e2);
        if (normal.sqrMagnitude <= Mathf.Epsilon)
            return false;
        normal.Normalize();

        Vector3 negRayD = ray.origin - p0;
        float num = -Vector3.Dot(normal, negRayD);

        float den = Vector3.Dot(normal, ray.direction);

        // if den == 0 then the plane parallel to the ray
        if (Mathf.Abs(den) <= Mathf.Epsilon)
            return false;

        // found intersection between the ray and the plane
        float t = num / den;

        // intersection outside the ray
        if (t < 0.0f)
            return false;

        Vector3 R = ray.origin + t * ray.direction;

        float d00 = Vector3.Dot(e1, e1);
        float d01 = Vector3.Dot(e1, e2);
        float d11 = Vector3.Dot(e2, e2);

        Vector3 v2 = R - p0;
        float d20 = Vector3.Dot(v2, e1);
        float d21 = Vector3.Dot(v2, e2);

        // det is the negated Gram determinant and both numerators are negated as well, so the
        // signs cancel: alpha is the weight of e1 and beta the weight of e2 in R - p0 = alpha·e1 +
        // beta·e2.
        float det = d01 * d01 - d00 * d11;

        float alpha = (d01 * d21 - d11 * d20) / det;
        if (alpha < 0 || alpha > 1)
            return false;

        float beta = (d01 * d20 - d00 * d21) / det;
        if (beta < 0 || (alpha + beta) > 1)
            return false;

        dist = t;

        return true;
    }

    /// <summary>
    /// Solves |origin + t·dir - center|² = r² as a·t² + b·t + c = 0 and writes t only on a hit. q
    /// takes the sign of -b so that no two nearly equal values are subtracted, and the two roots
    /// are q/a and c/q.
    /// </summary>
    static bool intersectRaySphere(Ray ray, Vector3 center, float radius, ref float t) {
        float a = Vector3.Dot(ray.direction, ray.direction);
        var e = ray.origin - center;
        var b = 2 * Vector3.Dot(ray.direction, e);
        var c = Vector3.Dot(e, e) - radius * radius;

        var d = b * b - 4 * a * c;

        if (d < 0.0f) {
            return false;
        }

        var sD = Mathf.Sqrt(d);

        float q;

        if (b < 0) {
            q = (-b - sD) * 0.5f;
        } else {
            q = (-b + sD) * 0.5f;
        }

        // Example: origin at zero, direction +z, center (0,0,5) and radius 1 give b = -10, c = 24,
        // d = 4 and q = 6. The roots are 6/1 and 24/6, which the swap orders as 4 and 6, so t = 4.
        var t0 = q / a;
        var t1 = c / q;

        // ensure t0 <= t1
        if (t0 > t1) {
            var temp = t0;
            t0 = t1;
            t1 = temp;
        }

        // if t1 < 0, sphere is behind ray so no intersection
        if (t1 < 0.0f)
            return false;

        // if t0 < 0, the ray starts inside the sphere
        if (t0 < 0.0f) {
            t = 0.0f;
            return true;
        } else {
            t = t0;
            return true;
        }
    }



    //--------------------------------------------------------------------------------------------------------------------

    public static Vector3 nearestPointInLineSegment(in Vector3 point, in Vector3 line0, in Vector3 line1) {
        // Projects the point onto the segment's line and clamps the parameter to [0,1]. For the
        // segment (0,0,0)-(2,0,0) and the point (3,1,0), t = 6/4 = 1.5 clamps to 1, giving
        // (2,0,0). A zero-length segment returns line0 instead of dividing by zero.
        Vector3 nearestPoint = new Vector3();
        var dir = line1 - line0;

        if ((dir.x == 0) && (dir.y == 0) && (dir.z == 0)) {
            nearestPoint = line0;
        } else {
            float t = Vector3.Dot(point - line0, dir) / (Vector3.Dot(dir, dir));
            if (t < 0.0f) {
                t = 0.0f;
            } else if (t > 1.0f) {
                t = 1.0f;
            }
            nearestPoint = line0 + dir * t;
        }
        return nearestPoint;
    }

    /// <summary>
    /// Same projection without clamping, so the result can fall outside line0..line1; the point
    /// (3,1,0) gives (3,0,0) here. Coincident line0 and line1 return line0.
    /// </summary>
    public static Vector3 nearestPointInLine(in Vector3 point, in Vector3 line0, in Vector3 line1) {
        Vector3 nearestPoint = new Vector3();
        var dir = line1 - line0;

        if ((dir.x == 0) && (dir.y == 0) && (dir.z == 0)) {
            nearestPoint = line0;
        } else {
            float t = Vector3.Dot(point - line0, dir) / (Vector3.Dot(dir, dir));
            nearestPoint = line0 + dir * t;
        }
        return nearestPoint;
    }

    /// <summary>
    /// Collapsed triangles are handled as segments. Otherwise, each edge the point lies beyond
    /// offers its nearest segment point and the closest of those wins. If no edge is crossed, the
    /// point is projected onto the triangle's plane.
    /// </summary>
    public static Vector3 nearestPointInTriangle(in Vector3 point, in Vector3 triangle0, in Vector3 triangle1, in Vector3 triangle2) {
        Vector3 nearestPoint = new Vector3();

        Vector3 L0 = triangle1 - triangle0;
        Vector3 L2 = triangle2 - triangle0;

        // If triangle1 or triangle2 coincides with triangle0, what remains is the segment
        // triangle1–triangle2. L0 == L2 means triangle1 equals triangle2, which leaves
        // triangle0–triangle1.
        if (((L0.x == 0) && (L0.y == 0) && (L0.z == 0)) || ((L2.x == 0) && (L2.y == 0) && (L2.z == 0))) {
            nearestPoint = nearestPointInLineSegment(in point, in triangle1, in triangle2);
        } else if(L0 == L2) {//degenerache triangle as segment (line)
            nearestPoint = nearestPointInLineSegment(in point, in triangle0, in triangle1);
        } else {
            // Each nl is the foot of the perpendicular from one vertex to the line through the
            // opposite edge.
            Vector3 nl0 = nearestPointInLine(in triangle0, in triangle1, in triangle2);
            Vector3 nl1 = nearestPointInLine(in triangle1, in triangle0, in triangle2);
            Vector3 nl2 = nearestPointInLine(in triangle2, in triangle0, in triangle1);

            // A negative dot means the point is on the far side of that edge from its vertex.
            // Because vertex-minus-foot lies in the triangle's plane, the point's offset along the
            // normal does not change the sign.
            float dot0 = Vector3.Dot(triangle0 - nl0, point - nl0);
            float dot1 = Vector3.Dot(triangle1 - nl1, point - nl1);
            float dot2 = Vector3.Dot(triangle2 - nl2, point - nl2);

            // isInside also means "no candidate yet", so the first crossed edge is always taken
            // and later edges replace it only when closer.
            bool isInside = true;
            float nearestPointDistanceSq = 0.0f;
            if (dot0 < 0.0f) {
                var nearestVerteX = nearestPointInLineSegment(in point, in triangle1, in triangle2);
                var distSqr = (point - nearestVerteX).sqrMagnitude;
                if (isInside || (nearestPointDistanceSq > distSqr)) {
                    isInside = false;
                    nearestPointDistanceSq = distSqr;
                    nearestPoint = nearestVerteX;
                }
            }

            if (dot1 < 0.0f) {
                var nearestVerteX = nearestPointInLineSegment(in point, in triangle0, in triangle2);
                var distSqr = (point - nearestVerteX).sqrMagnitude;
                if (isInside || (nearestPointDistanceSq > distSqr)) {
                    isInside = false;
                    nearestPointDistanceSq = distSqr;
                    nearestPoint = nearestVerteX;
                }
            }

            if (dot2 < 0.0f) {
                var nearestVerteX = nearestPointInLineSegment(in point, in triangle0, in triangle1);
                var distSqr = (point - nearestVerteX).sqrMagnitude;
                if (isInside || (nearestPointDistanceSq > distSqr)) {
                    isInside = false;
                    nearestPointDistanceSq = distSqr;
                    nearestPoint = nearestVerteX;
                }
            }

            //all distance inside triangle, find nearest
            if (isInside) {
                // n is not normalized, but dividing by n·n gives the same projection, removing
                // only the component of point - triangle0 along n.
                Vector3 n = Vector3.Cross(L0, L2);

                Vector3 d0 = point - triangle0;

                float l = Vector3.Dot(n, d0) / Vector3.Dot(n, n);
                nearestPoint = point - n * l;
            }
        }

        return nearestPoint;
    }

    /// <summary>
    /// Computes the closest points between an infinite line and a segment, both in center,
    /// unit-direction and extent form. The line parameter s0 is unbounded, while the segment
    /// parameter s1 stays within ±Extent. Returns the squared distance and writes both points and
    /// both parameters.
    /// </summary>
    private static float DistSquaredLine3Segment3(in Segment3 mLine, in Segment3 mSegment,
    out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter, out float mSegmentParameter) {
        var diff = mLine.Center - mSegment.Center;
        float a01 = -Vector3.Dot(mLine.Direction, mSegment.Direction);
        float b0 = Vector3.Dot(diff, mLine.Direction);
        float c = diff.sqrMagnitude;
        // a01 is minus the cosine between the unit directions, so det equals the squared sine, and
        // below ZERO_TOLERANCE the two are treated as parallel. Comparing s1 with ±Extent·det
        // before dividing avoids a division in the clamped cases.
        float det = Mathf.Abs(1.0f - a01 * a01);
        float b1, s0, s1, sqrDist;

        if (det >= ZERO_TOLERANCE) {
            // The line and segment are not parallel
            b1 = -Vector3.Dot(diff, mSegment.Direction);
            s1 = a01 * b0 - b1;
            float extDet = mSegment.Extent * det;

            if (s1 >= -extDet) {
                if (s1 <= extDet) {
                    // The two closest points are on the interior of the
                    // line and segment.
                    float invDet = 1.0f / det;
                    s0 = (a01 * b1 - b0) * invDet;
                    s1 *= invDet;
                    sqrDist = s0 * (s0 + a01 * s1 + 2.0f * b0) + s1 * (a01 * s0 + s1 + 2.0f *
                    b1) + c;
                } else {
                    // The two closest points are on the interior of the line,
                    // but the segment endpoint is closest.
                    s1 = mSegment.Extent;
                    s0 = -(a01 * s1 + b0);
                    sqrDist = -s0 * s0 + s1 * (s1 + 2.0f * b1) + c;
                }
            } else    // (s1 < -e1)
            {
                // The two closest points are on the interior of the line, but
                // the segment endpoint is closest.
                s1 = -mSegment.Extent;
                s0 = -(a01 * s1 + b0);
                sqrDist = -s0 * s0 + s1 * (s1 + 2.0f * b1) + c;
            }
        } else {
            // The line and segment are parallel.  Choose the closest pair so that
            // one point is at segment origin.
            s1 = 0.0f;
            // With parallel directions any segment point is equally close, so s1 = 0 takes the
            // segment center and s0 projects it onto the line.
            s0 = -b0;
            sqrDist = b0 * s0 + c;
        }

        mClosestPoint0 = mLine.Center + s0 * mLine.Direction;
        mClosestPoint1 = mSegment.Center + s1 * mSegment.Direction;
        mLineParameter = s0;
        mSegmentParameter = s1;

        // Rounding in the expanded formulas can push sqrDist slightly below zero, so it is
        // clamped.
        if (sqrDist < 0.0f)
            sqrDist = 0.0f;

        return sqrDist;
    }

    /// <summary>
    /// Returns 0 instead of infinity for a zero input, so a zero w in GenerateComplementBasis
    /// yields zero u and v.
    /// </summary>
    static float InvSqrt(float value) {
        if (value != 0.0f) {
            return 1.0f / Mathf.Sqrt(value);
        }
        else {
            return 0.0f;
        }
    }

    /// <summary>
    /// u drops one component (y in the first branch, x in the second) and has unit length, and v =
    /// w × u, which is unit length only when w is. Comparing |x| with |y| keeps the larger of the
    /// two under the square root. For example, w = (0,0,1) takes the first branch and gives u =
    /// (-1,0,0) and v = (0,-1,0).
    /// </summary>
    static void GenerateComplementBasis(out Vector3 _u, out Vector3 _v, in Vector3 w) {
        float invLength;
        Vector3 u = new Vector3();
        Vector3 v = new Vector3();

        if (Mathf.Abs(w.x) >= Mathf.Abs(w.y)) {
            // W.x or W.z is the largest magnitude component, swap them
            invLength = InvSqrt(w.x * w.x + w.z * w.z);
            u.x = -w.z * invLength;
            u.y = 0.0f;
            u.z = +w.x * invLength;
            v.x = w.y * u.z;
            v.y = w.z * u.x - w.x * u.z;
            v.z = -w.y * u.x;
        } else {
            // W.y or W.z is the largest magnitude component, swap them
            invLength = InvSqrt(w.y * w.y + w.z * w.z);
            u.x = 0.0f;
            u.y = +w.z * invLength;
            u.z = -w.y * invLength;
            v.x = w.y * u.z - w.z * u.y;
            v.y = -w.x * u.z;
            v.z = +w.x * u.y;
        }

        _u = u;
        _v = v;
    }

    #region Line vs. Triangle
    /// <summary>
    /// Derives the edges from vertex 0 and the unit normal, then delegates; callers that already
    /// hold these values can call the other overload directly.
    /// </summary>
    private static float DistSquaredLine3Triangle3(in Segment3 mLine, in TriangleVertices mTriangle,
    out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter) {
        Vector3 edge0 = mTriangle[1] - mTriangle[0];
        Vector3 edge1 = mTriangle[2] - mTriangle[0];

        Vector3 normal = Vector3.Cross(edge0, edge1);
        normal.Normalize();

        return DistSquaredLine3Triangle3(in mLine, in mTriangle, in edge0, in edge1, in normal,
            out mClosestPoint0, out mClosestPoint1, out mLineParameter);
    }

    /// <summary>
    /// If the line is not parallel to the plane, it is intersected with the plane first, and a hit
    /// inside the triangle gives distance 0. Otherwise the line is measured against the three edges
    /// as segments and the closest wins. mLine.Direction must be unit length for the parameter
    /// formulas.
    /// </summary>
    private static float DistSquaredLine3Triangle3(in Segment3 mLine, in TriangleVertices mTriangle,
    in Vector3 edge0, in Vector3 edge1, in Vector3 normal,
    out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter) {
        if (Mathf.Abs(Vector3.Dot(normal, mLine.Direction)) > ZERO_TOLERANCE) {
            Vector3 origin = mLine.Center;
            var diff = origin - mTriangle[0];

            Vector3 basisU, basisV;
            // Dotting with u and v, both perpendicular to the line, removes t from origin + t·dir
            // = tri0 + bu·edge0 + bv·edge1. That leaves a 2×2 system solved by Cramer's rule,
            // where det holds the reciprocal of the determinant.
            GenerateComplementBasis(out basisU, out basisV, in mLine.Direction);

            var a00 = Vector3.Dot(basisU, edge0);
            var a01 = Vector3.Dot(basisU, edge1);
            var a02 = Vector3.Dot(basisU, diff);
            var a11 = Vector3.Dot(basisV, edge0);
            var a12 = Vector3.Dot(basisV, edge1);
            var a22 = Vector3.Dot(basisV, diff);

            var det = 1.0f / (a00 * a12 - a01 * a11);
            var bu = (a12 * a02 - a01 * a22) * det;
            var bv = (a00 * a22 - a11 * a02) * det;
            var bw = 1.0f - bu - bv;

            // Non-negative bu, bv and bw mean the line pierces the triangle. The line parameter is
            // then recovered by projecting bu·edge0 + bv·edge1 - diff onto the unit direction.
            if ((bu >= 0.0f) && (bw >= 0.0f) && (bv >= 0.0f)) {
                var rhsDir = Vector3.Dot(mLine.Direction, edge0);
                var rhsDir1 = Vector3.Dot(mLine.Direction, edge1);
                var rhsDiff = Vector3.Dot(mLine.Direction, diff);

                mLineParameter = bu * rhsDir + bv * rhsDir1 - rhsDiff;
                mClosestPoint0 = mLine.Center + mLineParameter * mLine.Direction;
                mClosestPoint1 = mTriangle[0] + bu * edge0 + bv * edge1;
                return 0.0f;
            }
        }

        // 1e10 is a sentinel so that the first edge always replaces it.
        float sqrDist = 1e10f;
        mClosestPoint0 = new Vector3();
        mClosestPoint1 = new Vector3();
        mLineParameter = 0.0f;

        // V0 trails V1, so the loop visits edges (2,0), (0,1) and (1,2). Each edge gets its
        // center, unit direction and half-length before ComputeEndPoints is called.
        var V0 = 2;
        for (int V1 = 0; V1 < 3; ++V1) {
            var segment = new Segment3 {
                Center = 0.5f * (mTriangle[V0] + mTriangle[V1]),
                Direction = mTriangle[V1] - mTriangle[V0]
            };
            segment.Extent = 0.5f * segment.Direction.magnitude;
            segment.Direction.Normalize();
            segment.ComputeEndPoints();
            Vector3 t1, t2;
            float t3, t4;
            var sqrDistTmp = DistSquaredLine3Segment3(in mLine, in segment, out t1, out t2, out t3, out t4);
            if (sqrDistTmp < sqrDist) {
                mClosestPoint0 = t1;
                mClosestPoint1 = t2;
                sqrDist = sqrDistTmp;
                mLineParameter = t3;
            }
            V0 = V1;
        }

        return sqrDist;
    }
    #endregion

    #region Segment3 vs. Triangle3

    /// <summary>
    /// Works on cur_segment_for_nearestSegment and cur_triangle_for_nearestSegment, which must be
    /// set before the call. edge0, edge1 and normal must come from that same triangle. Returns the
    /// triangle point and writes the segment point to mClosestPoint.
    /// </summary>
    private static Vector3 nearestSegment3Triangle3(in Vector3 edge0, in Vector3 edge1, in Vector3 normal, out Vector3 mClosestPoint) {
        Vector3 t1, t2;
        float t3;

        DistSquaredLine3Triangle3(cur_segment_for_nearestSegment, cur_triangle_for_nearestSegment,
            in edge0, in edge1, in normal, out t1, out t2, out t3);

        // The segment is handled as a full line first. If the line parameter lies within ±Extent
        // that answer stands; otherwise the segment is clamped to P1 (past +Extent) or P0 (below
        // -Extent), and the triangle point nearest that endpoint is used.
        if (t3 >= -cur_segment_for_nearestSegment.Extent) {
            if (t3 <= cur_segment_for_nearestSegment.Extent) {
                mClosestPoint = t1;
                return t2;
            }

            mClosestPoint = cur_segment_for_nearestSegment.P1;
            return nearestPointInTriangle(in mClosestPoint, cur_triangle_for_nearestSegment[0], cur_triangle_for_nearestSegment[1], cur_triangle_for_nearestSegment[2]);
        }

        mClosestPoint = cur_segment_for_nearestSegment.P0;
        return nearestPointInTriangle(in mClosestPoint, cur_triangle_for_nearestSegment[0], cur_triangle_for_nearestSegment[1], cur_triangle_for_nearestSegment[2]);
    }

    /// <summary>
    /// Same result as nearestSegment3Triangle3, but the segment and triangle come as arguments and
    /// the edges and normal are derived here, so no shared fields are read.
    /// </summary>
    public static Vector3 nearestSegment3Triangle3_NO_STATIC_PARAMS(in Segment3 segment, in TriangleVertices triangle, out Vector3 mClosestPoint) {
        Vector3 t1, t2;
        float t3;

        Vector3 edge0 = triangle[1] - triangle[0];
        Vector3 edge1 = triangle[2] - triangle[0];
        Vector3 normal = Vector3.Cross(edge0, edge1).normalized;

        DistSquaredLine3Triangle3(in segment, in triangle, in edge0, in edge1, in normal, out t1, out t2, out t3);

        if (t3 >= -segment.Extent) {
            if (t3 <= segment.Extent) {
                mClosestPoint = t1;
                return t2;
            } else {
                mClosestPoint = segment.P1;
                return nearestPointInTriangle(in mClosestPoint, triangle[0], triangle[1], triangle[2]);
            }
        } else {
            mClosestPoint = segment.P0;
            return nearestPointInTriangle(in mClosestPoint, triangle[0], triangle[1], triangle[2]);
        }
    }

    #endregion

    #region Plane interestion calcs 

    /// <summary>
    /// Returns false, with linePoint left at zero, when the planes are too close to parallel.
    /// Otherwise linePoint lies on both planes and lineVec is their unnormalized cross product.
    /// </summary>
    bool PlanePlaneIntersection(out Vector3 linePoint, out Vector3 lineVec, Vector3 plane1Normal, Vector3 plane1Position, Vector3 plane2Normal, Vector3 plane2Position) {
        linePoint = Vector3.zero;
        lineVec = Vector3.zero;

        //We can get the direction of the line of intersection of the two planes by calculating the 
        //cross product of the normals of the two planes. Note that this is just a direction and the line
        //is not fixed in space yet.
        lineVec = Vector3.Cross(plane1Normal, plane2Normal);

        //Next is to calculate a point on the line to fix it's position. This is done by finding a vector from
        //the plane2 location, moving parallel to it's plane, and intersecting plane1. To prevent rounding
        //errors, this vector also has to be perpendicular to lineDirection. To get this vector, calculate
        //the cross product of the normal of plane2 and the lineDirection.		
        Vector3 ldir = Vector3.Cross(plane2Normal, lineVec);

        // For unit normals this divisor equals the squared sine of the angle between the planes,
        // so the 0.006 limit corresponds to about 4.4°.
        float divisor = Vector3.Dot(plane1Normal, ldir);

        //Prevent divide by zero and rounding errors by requiring about 5 degrees angle between the planes.
        if (Mathf.Abs(divisor) > 0.006f) {

            Vector3 plane1ToPlane2 = plane1Position - plane2Position;
            // t solves n1·(p2 + t·ldir - p1) = 0, which puts linePoint on plane1 while ldir keeps
            // it on plane2.
            float t = Vector3.Dot(plane1Normal, plane1ToPlane2) / divisor;
            linePoint = plane2Position + t * ldir;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds each plane's point nearest the origin by raycasting from the origin along the normal,
    /// or along the reversed normal when the first cast fails. It then intersects the two planes,
    /// normalizing the direction only on success.
    /// </summary>
    private bool intersectPlanes(Plane plane0, Plane plane1, ref Ray line) {
        var l0 = new Ray(Vector3.zero, plane0.normal);
        float d;
        if (!plane0.Raycast(l0, out d)) {
            l0 = new Ray(Vector3.zero, -plane0.normal);
            plane0.Raycast(l0, out d);
        }
        Vector3 p0 = l0.GetPoint(d);

        var l1 = new Ray(Vector3.zero, plane1.normal);
        if (!plane1.Raycast(l1, out d)) {
            l1 = new Ray(Vector3.zero, -plane1.normal);
            plane1.Raycast(l1, out d);
        }
        Vector3 p1 = l1.GetPoint(d);

        Vector3 point, dir;
        var res = PlanePlaneIntersection(out point, out dir, plane0.normal, p0, plane1.normal, p1);

        if (res) {
            dir.Normalize();
        }

        line = new Ray(point, dir);

        return res;
    }
    /// <summary>
    /// Planes not facing along fromSun are kept as they are. For each plane that does face it, the
    /// edges it shares with kept planes are extruded along fromSun into new planes. ToArray copies
    /// the result, but the list and arrays used while building are fields reused by every call.
    /// </summary>
    private Plane[] makePlanesForShadows(Plane[] frustumPlanes, float minDistance, float shadowDistance, Vector3 camPos, Vector3 fromSun) {

        var res = makePlanes_res; res.Clear();

        Plane[] orderedFrustumPlanes = makePlanes_frustum;
        // The reordering places opposite planes three slots apart: slots 0 and 3 hold inputs 4 and
        // 5, slots 1 and 4 hold 3 and 2, and slots 2 and 5 hold 1 and 0. The (i + 3) % 6 below
        // depends on this layout.
        orderedFrustumPlanes[0] = frustumPlanes[4];
        orderedFrustumPlanes[1] = frustumPlanes[3];
        orderedFrustumPlanes[2] = frustumPlanes[1];
        orderedFrustumPlanes[3] = frustumPlanes[5];
        orderedFrustumPlanes[4] = frustumPlanes[2];
        orderedFrustumPlanes[5] = frustumPlanes[0];

        // Slot 0's normal from camPos gives the depth axis. The slot 3 plane is moved to the point
        // at shadowDistance, and centrePoint, midway between minDistance and shadowDistance, later
        // decides each new plane's orientation.
        var ray = new Ray(camPos, orderedFrustumPlanes[0].normal);
        var shodowPlanePoint = ray.GetPoint(shadowDistance);
        var centrePoint = ray.GetPoint((minDistance + shadowDistance) * 0.5f);

        var exactNear = new Plane(orderedFrustumPlanes[3].normal, shodowPlanePoint);
        orderedFrustumPlanes[3] = exactNear;

        var changingPlanes = makePlanes_change;

        for (int i = 0; i < 6; ++i) {
            // A dot above ZERO_TOLERANCE marks the plane as facing along fromSun; such planes are
            // replaced, and the rest go straight into the result.
            float d = Vector3.Dot(orderedFrustumPlanes[i].normal, fromSun);
            changingPlanes[i] = d > ZERO_TOLERANCE;
            if (!changingPlanes[i]) {
                res.Add(orderedFrustumPlanes[i]);
            }
        }

        for (int i = 0; i < 6; ++i) {
            if (changingPlanes[i]) {
                int opposite = (i + 3) % 6;
                // Pairs plane i only with kept planes other than itself and its opposite slot.
                for (int k = 0; k < 6; ++k) {
                    if (k != i && k != opposite && changingPlanes[k] == false) {

                        Ray l = new Ray();

                        var intersected = intersectPlanes(orderedFrustumPlanes[i], orderedFrustumPlanes[k], ref l);

                        // The new plane passes through the intersection line and its shift along
                        // fromSun, so a line almost parallel to fromSun is skipped, because its
                        // three points would be collinear.
                        if (intersected && Mathf.Abs(Vector3.Dot(l.direction, fromSun)) < 1 - 1e-6f) {
                            var plane = new Plane(
                                    l.origin,
                                    l.GetPoint(1),
                                    l.origin + fromSun);

                            //протестируем, что не ровно на том-же самом луче
                            if (Mathf.Abs(Vector3.Dot(plane.normal, orderedFrustumPlanes[k].normal)) < 1 - 1e-6f) {

                                // Flipping keeps centrePoint on the positive side, the side
                                // ArePlanesContainPoint treats as inside.
                                if (!plane.GetSide(centrePoint)) {
                                    plane = new Plane(-plane.normal, -plane.distance);
                                }
                                res.Add(plane);
                            }
                        }


                    }
                }
            }
        }

        return res.ToArray();
    }

    /// <summary>
    /// SEGMENT means the segment was cut and p0/p1 shortened, NO_CLIP means it is kept whole, and
    /// EMPTY means nothing remains.
    /// </summary>
    private enum ClippingSegmentPlaneType {
        SEGMENT, //part or entire
        NO_CLIP,
        EMPTY
    }

    /// <summary>
    /// Keeps the part of s0–s1 that lies on the negative side of the plane or on it. Distances
    /// within ZERO_TOLERANCE snap to zero, so nearly touching endpoints count as on the plane. p0
    /// and p1 start as the input endpoints and stay valid whatever the result.
    /// </summary>
    private ClippingSegmentPlaneType clippingSegmentPlane(Vector3 s0, Vector3 s1, Plane plane, out Vector3 p0, out Vector3 p1) {
        p0 = s0;
        p1 = s1;

        var d0 = Vector3.Dot(plane.normal, s0) + plane.distance;
        var d1 = Vector3.Dot(plane.normal, s1) + plane.distance;

        //from docs if the result is positive, the point is on the side of the positive normal. 
        //If it is negative, the point is on the other side. 0 means it is on the plane.
        if (Mathf.Abs(d0) < ZERO_TOLERANCE) {
            d0 = 0;
        }
        if (Mathf.Abs(d1) < ZERO_TOLERANCE) {
            d1 = 0;
        }

        float d = d0 * d1;

        if (d < 0) {
            // The lerp factor |d0|/(|d0|+|d1|) marks where the signed distance crosses zero. For
            // d0 = -1 and d1 = 3 it is 0.25, and since d0 < 0, p1 moves to a quarter of the way
            // from s0.
            var closestPointOnPlane = Vector3.Lerp(s0, s1, Mathf.Abs(d0) / (Mathf.Abs(d0) + Mathf.Abs(d1)));

            if (d0 < 0) {
                p1 = closestPointOnPlane;
            } else {
                p0 = closestPointOnPlane;
            }
            return ClippingSegmentPlaneType.SEGMENT;
        } else if (d > 0) {
            if (d0 > 0) {
                return ClippingSegmentPlaneType.EMPTY;
            } else {
                return ClippingSegmentPlaneType.NO_CLIP;
            }
        } else {
            // A zero product means at least one endpoint lies on the plane. The segment is dropped
            // if the other endpoint is on the positive side and kept whole otherwise, including
            // when both lie on the plane.
            if (d0 > 0 || d1 > 0) {
                return ClippingSegmentPlaneType.EMPTY;
            } else {
                return ClippingSegmentPlaneType.NO_CLIP;
            }
        }
    }

    /// <summary>
    /// Fills result[0..5] with the faces of an axis-aligned cube of half-size distance around
    /// position; result needs at least six slots. With Unity's three-point constructor, whose
    /// normal is cross(b - a, c - a), every face normal points into the cube; for example,
    /// result[0] gets +y, so ArePlanesContainPoint is true inside.
    /// </summary>
    private void GenerateBoxPlanesAroundPoint(ref Vector3 position, float distance, ref Plane[] result) {
        var luf = new Vector3(position.x - distance, position.y - distance, position.z + distance);
        var ruf = new Vector3(position.x + distance, position.y - distance, position.z + distance);
        var rub = new Vector3(position.x + distance, position.y - distance, position.z - distance);
        var lub = new Vector3(position.x - distance, position.y - distance, position.z - distance);
        var lbf = new Vector3(position.x - distance, position.y + distance, position.z + distance);
        var rbf = new Vector3(position.x + distance, position.y + distance, position.z + distance);
        var rbb = new Vector3(position.x + distance, position.y + distance, position.z - distance);
        var lbb = new Vector3(position.x - distance, position.y + distance, position.z - distance);

        result[0] = new Plane(luf, ruf, rub); // bottom side is ccw from right
        result[1] = new Plane(ruf, luf, lbf);
        result[2] = new Plane(rbb, rub, ruf);
        result[3] = new Plane(rub, rbb, lbb);
        result[4] = new Plane(luf, lub, lbb);
        result[5] = new Plane(lbb, rbf, lbf); // top side is cw from bottom
    }

    /// <summary>
    /// Ensures result holds exactly six planes: null becomes a new array and any other length is
    /// resized, keeping existing elements up to six.
    /// </summary>
    static void PreparePlanesArray(ref Plane[] result) {
        if (result == null) {
            result = new Plane[6];
        } else {
            if (result.Length != 6) {
                Array.Resize(ref result, 6);
            }
        }
    }
    #endregion

    /// <summary>
    /// Returns the first level of the link with a matching id, or null when the link is absent from
    /// linkToLevelsMap or no level matches.
    /// </summary>
    private LevelMem levelById(EntityID link, string id) {
        System.Collections.ObjectModel.ReadOnlyCollection<LevelMem> arr;
        if (linkToLevelsMap.TryGetValue(link, out arr)) {
            return arr.FirstOrDefault(x => x.id == id);
        }
        return null;
    }

    /// <summary>
    /// Exposes the backing collections through read-only interfaces without copying them.
    /// </summary>
    public IReadOnlyList<LevelMem> Levels { get { return levels; } }
    public IReadOnlyList<GridMem> Grids { get { return grids; } }

    public IReadOnlyDictionary<EntityID, ReadOnlyCollection<LevelMem>> LinkToLevelsMap { get { return linkToLevelsMap; } }
    public IReadOnlyDictionary<EntityID, ReadOnlyCollection<GridMem>> LinkToGridsMap { get { return linkToGridsMap; } }
}
