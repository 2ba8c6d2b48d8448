/*
 * Finds the shortest distance between the world-space mesh triangles of two measured objects, and
 * picks the pair of points that lie closest to the camera's line of sight when several pairs are
 * about equally close. GetTriangles flattens each object's meshes into a NativeArray of Triangle
 * records and tags tiny and collinear triangles. MeasureDistance then walks every triangle pair in
 * frame-sized slices with a Burst parallel job, folds the per-pair Output records into a
 * TotalOutput and yields progress after each slice. The triangle arrays and the output buffer are
 * held in static fields between yields, so only one measurement may run at a time. They are
 * released at the end of the enumeration or by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RulerSystem;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using static SceneBuilder;
using vim;
using static vim.Marker;
using CameraTransform = vim.Marker.CameraTransform;
using Vector3 = UnityEngine.Vector3;

public static class TrianglesHelper
{
    /// <summary>
    /// Per-pair result of the search. minSqr is the squared length of the best segment found so far
    /// and distance is that segment's distance to the camera target. The ReplaceIfCloser overloads
    /// mutate it in place, so callers keep it in a local or pass it by ref.
    /// </summary>
    private struct Output
    {
        public float minSqr;
        public float distance;
        public Vector3 minPoint1;
        public Vector3 minPoint2;
        
        /// <summary>
        /// Holds both boolean properties as bits 1 and 2 of one byte, which keeps the struct small
        /// inside the NativeArray the job writes.
        /// </summary>
        private byte _flags;

        private const byte GotResultFlag = 1;

        public bool gotResult
        {
            get { return (_flags & GotResultFlag) > 0; }
            set { _flags = (byte)(value ? _flags | GotResultFlag : _flags ^ GotResultFlag); }
        }
        
        private const byte DiscardedFlag = 2;

        public bool discarded
        {
            get { return (_flags & DiscardedFlag) > 0; }
            set { _flags = (byte)(value ? _flags | DiscardedFlag : _flags ^ DiscardedFlag); }
        }


        /// <summary>
        /// Starts minSqr and distance at float.MaxValue, so the first finite candidate always wins
        /// the strict comparison in ReplaceIfCloser.
        /// </summary>
        public static Output Default()
        {
            return new Output
            {
                minSqr = float.MaxValue,
                distance = float.MaxValue,
            };
        }

        /// <summary>
        /// Builds a result that is already marked as found from one point pair. It computes the
        /// target distance eagerly because the caller has no better candidate to compare against.
        /// </summary>
        public static Output FromPoints(Vector3 p1, Vector3 p2, CameraTarget target)
        {
            return new Output
            {
                minSqr = (p2 - p1).sqrMagnitude,
                distance = target.DistanceToTarget(p1, p2),
                minPoint1 = p1,
                minPoint2 = p2,
                gotResult = true,
            };
        }

        /// <summary>
        /// Compares the squared length only. On a tie it keeps the existing pair and ignores the
        /// camera target.
        /// </summary>
        [Obsolete("Prefer ReplaceIfBetter() which checks distance to target")]
        public Output ReplaceIfCloser(Vector3 p1, Vector3 p2)
        {
            var newSqr = (p2 - p1).sqrMagnitude;
            
            if (newSqr >= minSqr)
                return this;
            
            minSqr = newSqr;
            minPoint1 = p1;
            minPoint2 = p2;
            gotResult = true;
            return this;
        }
        
        /// <summary>
        /// The squared distance from p to the triangle's plane is a lower bound on its distance to
        /// any point of the triangle. When that bound already exceeds minSqr, the costlier
        /// nearest-point search is skipped.
        /// </summary>
        public void ReplaceIfCloser(Vector3 p, in Triangle tr, CameraTarget target)
        {
            // Copied from SceneBuilder.distancePointTriangle3 but removed unnecessary stuff
            var projection = p - tr.normal * Vector3.Dot(tr.normal, p - tr.verts[0]);
            if ((projection - p).sqrMagnitude > minSqr)
            {
                return;
            }

            ReplaceIfCloser(p, NearestPointInTriangle(p, projection, tr), target);
        }

        /// <summary>
        /// A strictly shorter pair always replaces the current one. A pair within
        /// BetterDistanceTolerance of minSqr replaces it only if it is no farther from the camera
        /// target, and minSqr keeps its old value then. An infinite squared distance fails both
        /// tests, so a positiveInfinity point is never stored here.
        /// </summary>
        public void ReplaceIfCloser(Vector3 p1, Vector3 p2, CameraTarget target)
        {
            var newSqr = (p2 - p1).sqrMagnitude;
            
            if (newSqr < minSqr)
            {
                distance = target.DistanceToTarget(p1, p2);
                minSqr = newSqr;
                minPoint1 = p1;
                minPoint2 = p2;
                gotResult = true;
            } else if (!(Math.Abs(newSqr - minSqr) > BetterDistanceTolerance))
            {
                // Example: minSqr 4.0000 and newSqr 4.0005 differ by 0.0005, which is under the
                // 0.001 tolerance, so the pair closer to the target wins.
                var d = target.DistanceToTarget(p1, p2);
                    
                // Equal target distances fall through, so the later pair replaces the earlier one.
                if (d > distance)
                    return;
                
                distance = d;
                minPoint1 = p1;
                minPoint2 = p2;
                gotResult = true;
            }
        }
        
        public void ReplaceIfCloser(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1, CameraTarget target)
        {
            // Copied but removed unnecessary stuff from:
            // https://stackoverflow.com/questions/2824478/shortest-distance-between-two-line-segments#answer-18994296
            // method distSegment_to_Segment
            
            var n = Vector3.Cross(a1 - a0, b1 - b0).normalized;
            // n is the unit normal shared by both segment directions, so the dot product is the
            // distance between the two infinite lines. Its square is a lower bound for the
            // segments. For parallel segments the cross product is zero, normalized returns zero,
            // and cd stays 0, so the test never prunes them.
            float cd = Vector3.Dot(a0 - b0, n);
            cd *= cd;
            if (minSqr < cd)
            {
                return;
            }

            // Passing this by ref lets the shared segment routine update this struct directly.
            SegmentToSegmentWithTarget(target, ref this, a0, a1, b0, b1);
        }
        
        public void ReplaceIfCloser(Vector3 p1,
            Vector3 p2, in TriangleVertices tr, CameraTarget target)
        {
            var segment3 = new Segment3(p1, p2);
        
            // The out point and the returned point are stored in the same order that
            // SegmentToTriangle returns them.
            var result = nearestSegment3Triangle3_NO_STATIC_PARAMS(in segment3, in tr, out var mci);
            ReplaceIfCloser(mci, result, target);
        }
    }
    
    /// <summary>
    /// The camera target is the segment from 30 to 3000 units ahead of the camera along its forward
    /// direction.
    /// </summary>
    private const float TargetDistance = 30f;
    private const float TargetFarDistance = 3000f;
    
    /// <summary>
    /// BetterDistanceTolerance is compared against squared lengths when results tie.
    /// DenominatorTolerance is the threshold on the segment solver's determinant below which two
    /// segments count as parallel.
    /// </summary>
    private const float BetterDistanceTolerance = 0.001f;
    private const float DenominatorTolerance = 0.001f;
    /// <summary>
    /// Maximum triangle pairs evaluated per enumeration step. VR uses a far smaller slice so each
    /// frame stays short.
    /// </summary>
    private const int StandardFrameCount = 1000000;
    private const int VrFrameCount = 5000;

    /// <summary>
    /// Batch size passed to Schedule, meaning how many indices one worker takes at a time.
    /// </summary>
    private const int jobsCount = 128;
    
    /// <summary>
    /// Each index evaluates one triangle pair. The indices of a slice are offset by the number of
    /// pairs already processed.
    /// </summary>
    [BurstCompile(FloatPrecision.Low, FloatMode.Fast, CompileSynchronously = true)]
    private struct JobGetTrianglesBestDistance : IJobParallelFor
    {
        [ReadOnly]
        public NativeArray<Triangle> Triangles1;
        [ReadOnly]
        public NativeArray<Triangle> Triangles2;
        [ReadOnly]
        public int Count1;
        [ReadOnly]
        public long Offset;
        [ReadOnly]
        public CameraTarget Target;
        [WriteOnly]
        public NativeArray<Output> NativeOutput;
        public void Execute(int index)
        {
            // The flat pair index is split into row and column. Example: with Count1 = 4, Offset =
            // 8 and index 3, indexFull is 11, so i = 3 and j = 2.
            var indexFull = index + Offset;
            var i = (int)(indexFull % Count1);
            var j = (int)(indexFull / Count1);
            // Each index writes only its own slot, which lets the job run in parallel without
            // locks. Slots at or beyond the slice count keep stale data and are not read.
            NativeOutput[index] = GetTrianglesBestDistance(Target, Triangles1[i], Triangles2[j]);
        }
    }

    /// <summary>
    /// Shared by MeasureDistance and Dispose across yields. Starting a second measurement would
    /// overwrite them.
    /// </summary>
    private static Triangles triangles1;
    private static Triangles triangles2;
    private static NativeArray<Output> nativeOutput;
    /// <summary>
    /// Count is the number of stored triangles. Array.Length can be larger because filtered
    /// triangles leave unused slots at the end, so the job only indexes below Count.
    /// </summary>
    private struct Triangles
    {
        public NativeArray<Triangle> Array;
        public int Count;
    }

    /// <summary>
    /// Gathers the meshes of every object belonging to the selected object's entity, transforms
    /// them to world space and builds Triangle records. Zero-area triangles are dropped, and a
    /// small triangle is dropped when it starts at almost the same vertex as the previous small
    /// one. Tiny triangles are tagged Small and collinear ones Line. The returned array is
    /// Persistent and must be disposed by the caller.
    /// </summary>
    private static Triangles GetTriangles(in NN<MeasureObject> obj1)
    {
        var result = new Triangles();
        bool gotFirstVert = false;
        var getFirstVert = new Vector3();
        int totalMeshVertCount = 0;
        
        // Step 1: Collect mesh data
        var objMeshDataList = new List<(Obj obj, Vector3[] verts, int[] indices)>();

        // A first pass only counts indices, so the array can be allocated once at its upper bound
        // of index count divided by 3.
        foreach (var obj in SceneBuilder.Instance.TreeModel.GetAllObjsOfSameEntity(obj1.nn.SelectedObj.nn))
        {
            if (SceneBuilder.Instance.Obj_GetMeshTrianglesLocalCoordinates(
                        obj, out var verts, out var indices))
            {
                objMeshDataList.Add((obj, verts, indices));
                totalMeshVertCount += indices.Length;
            }
        }


        // With no mesh data the array is left as default with Length 0, which MeasureDistance and
        // Dispose check for.
        if (totalMeshVertCount == 0)
        {
            result.Count = 0;
            return result;
        }

        // Step 2: Allocate NativeArray once
        // Allocate triangle storage
        result.Array = new NativeArray<Triangle>(totalMeshVertCount / 3, Allocator.Persistent);

        // Step 3: Fill the array
        foreach (var (obj, verts, indices) in objMeshDataList)
        {
            // The array is sized for every triangle, so filtered ones only leave slots unused and
            // can never overflow it.
            var instanceMatrix = SceneBuilder.Instance.Obj_GetInstanceMatrix(obj);
            var triangle = new Triangle();

            // The i + 2 bound ignores a trailing set of one or two indices that cannot form a
            // triangle.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                triangle.verts = new TriangleVertices
                {
                    //Verts in world coordinates
                    v0 = instanceMatrix.MultiplyPoint(verts[indices[i]]),
                    v1 = instanceMatrix.MultiplyPoint(verts[indices[i + 1]]),
                    v2 = instanceMatrix.MultiplyPoint(verts[indices[i + 2]]),
                };
                var delta1 = triangle.verts[1] - triangle.verts[0];
                var delta2 = triangle.verts[2] - triangle.verts[1];
                var delta0 = triangle.verts[0] - triangle.verts[2];
                //added .1 coefficient to make the check more "tolerant"
                triangle.normal = Vector3.Cross(delta1, delta2).normalized;
                
                // normalized yields a zero vector for a near-zero cross product, so its squared
                // length falls below 0.9 exactly when the triangle has almost no area, and such
                // triangles are skipped.
                if (!(triangle.normal.sqrMagnitude < 0.9f))
                {
                    var sqr0 = delta1.sqrMagnitude;
                    var sqr1 = delta2.sqrMagnitude;
                    var sqr2 = delta0.sqrMagnitude;
                    var sqrSum = sqr0+ sqr1+ sqr2; // sum of squared sides
                    
                    //If small, assuming it can't have line or smaller one and calculating
                    //Should be improved to improve performance (2 vertex triangle - line, 1 vertex triangle - just a point)
                    triangle.degenerated = sqrSum < 0.45f ? (byte)1 : (byte)0;
                    
                    // A triangle whose summed squared sides fall under 0.45 is treated as the
                    // single point verts[0], so the collinearity check is only needed for larger
                    // ones.
                    if (!triangle.isSmall) // Check for line only if not small
                    {
                        // Any pair of unit side directions with a near-zero cross product means
                        // the three vertices lie on a line.
                        if (Mathf.Abs(Vector3.Cross(delta1.normalized, delta2.normalized).sqrMagnitude) < 1e-6f
                            || Mathf.Abs(Vector3.Cross(delta1.normalized, delta0.normalized).sqrMagnitude) < 1e-6f
                            || Mathf.Abs(Vector3.Cross(delta2.normalized, delta0.normalized).sqrMagnitude) < 1e-6f)
                        {
                            // If Area small => Must be a line but something may be broken and normal incorrect, so calculated line instead
                            triangle.degenerated = 2;
                            // The longest side of a collinear triangle spans all three vertices,
                            // so its two endpoints define the line. For example, if delta1 (v1
                            // minus v0) is longest, edges = 4 = 0b0100, which decodes to
                            // edgeIndex0 = 1 and edgeIndex1 = 0.
                            var maxSqr = Mathf.Max(sqr0, sqr1, sqr2);
                            if (maxSqr.Equals(sqr0))
                            {
                                triangle.edges = 4;
                            }
                            else if (maxSqr.Equals(sqr1))
                            {
                                triangle.edges = 9;
                            } else 
                                triangle.edges = 2;
                        }
                    }
                    
                    // Despite its name, this flag means the triangle is kept. It is cleared only
                    // for a small triangle whose first vertex lies within a squared distance of
                    // 0.000003 of the previous small triangle's first vertex.
                    bool duplicate = true;
                    
                    if (triangle.isSmall)
                    {
                        
                        // getFirstVert tracks the first vertex of the last small triangle seen,
                        // not of the first one.
                        if (!gotFirstVert)
                        {
                            getFirstVert = triangle.verts[0];
                            gotFirstVert = true;
                        } else
                        if ((getFirstVert - triangle.verts[0]).sqrMagnitude < 0.000003f)
                            duplicate = false;
                        else
                            getFirstVert = triangle.verts[0];
                    }
                    if (duplicate)
                    {
                        result.Array[result.Count] = triangle;
                        result.Count++;
                    }        
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Groups an index buffer into triangles with no transform and no filtering. Trailing indices
    /// that do not form a full triangle are ignored.
    /// </summary>
    public static TriangleVertices[] GetTriangleVertices(Vector3[] vertices, int[] indices)
    {
        var vertList = new List<TriangleVertices>();
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            var tri = new TriangleVertices
            {
                //Verts in world coordinates
                v0 = vertices[indices[i]],
                v1 = vertices[indices[i + 1]],
                v2 = vertices[indices[i + 2]],
            };
            vertList.Add(tri);
        }

        return vertList.ToArray();
    }
    
    /// <summary>
    /// Running result yielded to the caller. progress runs from 0 to 1, and discarded counts pair
    /// results flagged as discarded.
    /// </summary>
    public struct TotalOutput
    {
        public float minSqr;
        public Vector3 minPoint1;
        public Vector3 minPoint2;
        public long discarded;
        public float progress;
        public bool gotResult;
        public float distanceToTarget;
    }
    
    /// <summary>
    /// The caller must enumerate to the end for the native memory to be freed here. Otherwise it
    /// should call Dispose. Each yield returns a snapshot of the best pair so far together with its
    /// progress.
    /// </summary>
    public static IEnumerable<TotalOutput> MeasureDistance(NN<MeasureObject> obj1, NN<MeasureObject> obj2)
    {
        var trianglesPerFrame = VRManagerShared.Active ? VrFrameCount : StandardFrameCount;
        triangles1 = GetTriangles(in obj1);
        // An empty first object ends the search before anything else is allocated.
        if (triangles1.Array.Length == 0)
        {
            yield break;
        }
        triangles2 = GetTriangles(in obj2);
        if (triangles2.Array.Length == 0)
        {
            triangles1.Array.Dispose();
            yield break;
        }
        // Sized to the slice length once and reused for every slice.
        nativeOutput = new(trianglesPerFrame, Allocator.Persistent);
        
        var totalOutput= new TotalOutput
        {
            minSqr = float.MaxValue,
            distanceToTarget = float.MaxValue
        };
        // The product is computed in long, since for example 100000 × 100000 = 10^10 pairs would
        // overflow int.
        var totalCount = (long)triangles1.Count * triangles2.Count;
        long processed = 0;

        // The target is captured once, so camera movement during the measurement does not affect
        // the ranking.
        var target = new CameraTarget(MarkersHelperShared.RaycastAndGetVimCameraTransform());

        while (processed < totalCount)
        {
            // The last slice may be shorter. With 2,500,000 pairs and 1,000,000 per frame the
            // slices are 1,000,000, 1,000,000 and 500,000.
            int countInIteration = (int)Math.Min(trianglesPerFrame, totalCount - processed);
            
            JobGetTrianglesBestDistance job = new()
            {
                Triangles1 = triangles1.Array,
                Triangles2 = triangles2.Array,
                Count1 = triangles1.Count,
                NativeOutput = nativeOutput,
                Offset = processed,
                Target = target,
            };
            var jobHandle = job.Schedule(countInIteration, jobsCount);
            
            // Completing immediately keeps nativeOutput stable for the reduction loop below and
            // before the next slice reuses it.
            jobHandle.Complete();
            
            for (int i = 0; i < countInIteration; i++)
            {
                var iOut = nativeOutput[i];

                if (iOut.discarded)
                    totalOutput.discarded++;
                if (iOut.gotResult)
                {
                    // A strictly smaller squared distance always lowers minSqr. The points and the
                    // target distance are replaced only when the gain exceeds the tolerance, so a
                    // near tie does not discard a pair that sits closer to the target.
                    if (iOut.minSqr < totalOutput.minSqr)
                    {
                        if (Math.Abs(iOut.minSqr - totalOutput.minSqr) > BetterDistanceTolerance)
                        {
                            totalOutput.minPoint1 = iOut.minPoint1;
                            totalOutput.minPoint2 = iOut.minPoint2;
                            totalOutput.distanceToTarget = target.DistanceToTarget(iOut);
                        }
                        totalOutput.minSqr = iOut.minSqr;
                        totalOutput.gotResult |= iOut.gotResult;
                    }
                    else
                    {
                        // When the squared distance is not smaller, the pair can only win as a
                        // near tie that is closer to the target.
                        var tDist = target.DistanceToTarget(iOut);
                        if (Math.Abs(iOut.minSqr - totalOutput.minSqr) < BetterDistanceTolerance && tDist < totalOutput.distanceToTarget)
                        {
                            totalOutput.minPoint1 = iOut.minPoint1;
                            totalOutput.minPoint2 = iOut.minPoint2;
                            totalOutput.gotResult |= iOut.gotResult;
                            totalOutput.distanceToTarget = tDist;
                        }
                    }
                }
            }
            
            processed += countInIteration;
            // Equals processed / totalCount. For example, 250,000 of 1,000,000 pairs gives 0.25.
            totalOutput.progress = processed / 100f / (totalCount / 100f);
            yield return totalOutput;
        }
        
        // Frees both triangle arrays and the output buffer before the final result is yielded with
        // progress forced to 1.
        Dispose();
        
        totalOutput.progress = 1;
        yield return totalOutput;
    }

    /// <summary>
    /// A default NativeArray has Length 0, so these checks skip arrays that were never allocated.
    /// The result arrays of GetTriangles are disposed only when at least one mesh contributed
    /// indices.
    /// </summary>
    public static void Dispose()
    {
        if (triangles1.Array.Length > 0)
            triangles1.Array.Dispose();
        if (triangles2.Array.Length > 0)
            triangles2.Array.Dispose();
        if (nativeOutput.Length > 0)
            nativeOutput.Dispose();
    }

    /// <summary>
    /// Stores the segment from 30 to 3000 units ahead of the camera. Distances to it break ties in
    /// favour of points near the centre of view.
    /// </summary>
    private readonly struct CameraTarget
    {
        private readonly Vector3 P;
        private readonly Vector3 P2;

        public CameraTarget(CameraTransform camera)
        {
            P = (camera.Position + camera.Forward * TargetDistance).toUnity2();
            P2 = (camera.Position + camera.Forward * TargetFarDistance).toUnity2();
        }

        /// <summary>
        /// Returns the point of the target segment nearest to the triangle's first vertex, which
        /// ProcessParallelTriangles uses as a seed.
        /// </summary>
        public Vector3 GetClosestTargetPoint(Triangle t)
        {
            return NearestPointInLineSegment(in t.verts.v0, in P, in P2, out _);
        }

        private float CalculateDistance(Vector3 q)
        {
            return (NearestPointInLineSegment(in q, in P, in P2, out _) - q).magnitude;
        }

        public float DistanceToTarget(Output iOut)
        {
            return DistanceToTarget(iOut.minPoint1, iOut.minPoint2);
        }

        /// <summary>
        /// Measures the shortest distance between the candidate measurement segment and the target
        /// segment.
        /// </summary>
        public float DistanceToTarget(Vector3 q1, Vector3 q2)
        {
            SegmentToSegment(P, P2, q1, q2, out var p, out var q);
            return (p - q).magnitude;
        }

        /// <summary>
        /// Returns the point on segment Q–Q2 that comes closest to the target segment.
        /// </summary>
        public Vector3 FindClosestPoint(Vector3 Q, Vector3 Q2)
        {
            SegmentToSegment(P, P2, Q, Q2, out _, out var result);
            return result;
        }
    }

    /// <summary>
    /// World-space triangle with its unit normal. degenerated is 0 for a regular triangle, Small
    /// (1) when it is treated as one point, or Line (2) when it is treated as the segment between
    /// two of its vertices.
    /// </summary>
    private struct Triangle
    {
        public TriangleVertices verts;
        public Vector3 normal;

        public byte degenerated;
        public const byte Small = 1;
        public const byte Line = 2;

        public bool isSmall => degenerated == Small;
        public bool isLine => degenerated == Line;

        // degenerated 2 only
        public const byte Edges10 = 1 << 2; // 4 verts {1, 0}
        /// <summary>
        /// 2 = 0b0010 decodes to edgeIndex0 = 0 and edgeIndex1 = 2.
        /// </summary>
        public const byte Edges02 = 1 << 1; // 2 verts {0, 2}
        /// <summary>
        /// 9 = 0b1001 decodes to edgeIndex0 = 2 and edgeIndex1 = 1.
        /// </summary>
        public const byte Edges21 = 9; // 9 verts {2, 1}


        public byte edges; //first 2b are edge indexes for line
        /// <summary>
        /// Bits 2 to 3 give the first vertex index and bits 0 to 1 the second. The value is only
        /// meaningful when isLine is true.
        /// </summary>
        public byte edgeIndex0 => (byte)(edges >> 2); //first 2b are edge indexes for line
        public byte edgeIndex1 => (byte)(edges & 0b0011);

        public override string ToString()
        {
            return $"{verts}";
        }
    }

    /// <summary>
    /// Chooses a test by shape. Point cases use point-to-point or point-to-triangle, and line cases
    /// use segment-to-segment or segment-to-triangle. Parallel triangles try a projection shortcut.
    /// All other pairs get the full set of vertex, edge and edge-to-triangle candidates.
    /// </summary>
    private static TrianglesHelper.Output GetTrianglesBestDistance(CameraTarget target, in Triangle a, in Triangle b)
    {
        // A small triangle stands for its vertex 0. If the other triangle is a Line,
        // NearestPointInTriangle falls back to its segment.
        if (a.isSmall | b.isSmall)
        {
            if (a.isSmall & b.isSmall)
            {
                return Output.FromPoints(a.verts[0], b.verts[0], target);
            } else if (a.isSmall)
            {
                var v = a.verts[0];
                return Output.FromPoints(v, NearestPointInTriangle(v, in b), target);
            }
            else
            {
                var v = b.verts[0];
                return Output.FromPoints(v, NearestPointInTriangle(v, in a), target);
            }
        }

        if (a.isLine || b.isLine)
        {
            if (a.isLine & b.isLine)
            {
                return SegmentToSegmentWithTarget(target, a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], b.verts[b.edgeIndex0], b.verts[b.edgeIndex1]);
            }
            else if (!a.isLine)
            {
                return SegmentToTriangleWithTarget(target, b.verts[b.edgeIndex0], b.verts[b.edgeIndex1], in a.verts);
            }
            else
            {
                return SegmentToTriangleWithTarget(target, a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], in b.verts);
            }
        }

        
        // The shortcut can fail when no projection lands inside the other triangle, and then the
        // general search below runs.
        if (TrianglesAreParallel(in a, in b))
        {
            var result = ProcessParallelTriangles(in a, in b, target);
            if (result.gotResult)
                return result;
        }

        Output iOut = Output.Default();
        
        var aVert0 = a.verts[0];
        var aVert1 = a.verts[1];
        var aVert2 = a.verts[2];
        var bVert0 = b.verts[0];
        var bVert1 = b.verts[1];
        var bVert2 = b.verts[2];
        // Each vertex is tested against the other triangle. The plane-distance check inside
        // ReplaceIfCloser skips the nearest-point search when it cannot improve the result.
        iOut.ReplaceIfCloser(aVert0, in b, target); //a0 <=> b
        iOut.ReplaceIfCloser(aVert1, in b, target); //a1 <=> b
        iOut.ReplaceIfCloser(aVert2, in b, target); //a2 <=> b
        iOut.ReplaceIfCloser(bVert0, in a, target); //b0 <=> a
        iOut.ReplaceIfCloser(bVert1, in a, target); //b1 <=> a
        iOut.ReplaceIfCloser(bVert2, in a, target); //b2 <=> a
        // All 9 edge pairs come next. These cover the closest pairs that fall on edges rather than
        // on vertices or faces.
        iOut.ReplaceIfCloser(aVert0, aVert1, bVert0, bVert1, target);
        iOut.ReplaceIfCloser(aVert0, aVert1, bVert1, bVert2, target);
        iOut.ReplaceIfCloser(aVert0, aVert1, bVert2, bVert0, target);
        iOut.ReplaceIfCloser(aVert1, aVert2, bVert0, bVert1, target);
        iOut.ReplaceIfCloser(aVert1, aVert2, bVert1, bVert2, target);
        iOut.ReplaceIfCloser(aVert1, aVert2, bVert2, bVert0, target);
        iOut.ReplaceIfCloser(aVert0, aVert2, bVert0, bVert1, target);
        iOut.ReplaceIfCloser(aVert0, aVert2, bVert1, bVert2, target);
        iOut.ReplaceIfCloser(aVert0, aVert2, bVert2, bVert0, target);
        // Edge-to-triangle tests cover the remaining case, such as an edge passing over the face
        // of the other triangle.
        iOut.ReplaceIfCloser(aVert0, aVert1, b.verts, target);
        iOut.ReplaceIfCloser(aVert1, aVert2, b.verts, target);
        iOut.ReplaceIfCloser(aVert2, aVert0, b.verts, target);
        iOut.ReplaceIfCloser(bVert0, bVert1, a.verts, target);
        iOut.ReplaceIfCloser(bVert1, bVert2, a.verts, target);
        iOut.ReplaceIfCloser(bVert2, bVert0, a.verts, target);
        
        return iOut;
    }
    
    /// <summary>
    /// Finds the closest points between a segment and a triangle without any camera target.
    /// </summary>
    public static (Vector3 p, Vector3 q)  SegmentToTriangle(
        Vector3 e1, Vector3 e2, in TriangleVertices tr)
    {
        var edge = new Segment3(e1, e2);
        
        var seg = SceneBuilder.nearestSegment3Triangle3_NO_STATIC_PARAMS(
            in edge, in tr, out var result);
        return (result, seg);
    }
    
    /// <summary>
    /// Wraps the segment-to-triangle search as an already found Output, so a Line triangle against
    /// a regular triangle yields a single candidate.
    /// </summary>
    private static Output SegmentToTriangleWithTarget(
        CameraTarget target,
        Vector3 p1, Vector3 p2, in TriangleVertices tr)
    {
        var edge = new Segment3(p1, p2);

        var seg1 = SceneBuilder.nearestSegment3Triangle3_NO_STATIC_PARAMS(
            in edge, in tr, out var res1);
        
        return Output.FromPoints(res1, seg1, target);
    }
    
    /// <summary>
    /// Computes the closest points between segments P–P2 and Q–Q2. When the segments are not
    /// parallel, it solves for both line parameters and clamps each one to 0..1 separately.
    /// </summary>
    public static void SegmentToSegment(Vector3 P, Vector3 P2, Vector3 Q, Vector3 Q2,
            out Vector3 p, out Vector3 q)
    {
        // Copied from https://stackoverflow.com/questions/2824478/shortest-distance-between-two-line-segments#answer-18994296
        // method distSegment_to_Segment
        
        //LineSegment-LineSegment

        Vector3 u = P2 - P;
        Vector3 v = Q2 - Q;
        Vector3 w = P - Q;
        float a = Vector3.Dot(u, u);         // always >= 0
        float b = Vector3.Dot(u, v);
        float c = Vector3.Dot(v, v);         // always >= 0
        float d = Vector3.Dot(u, w);
        float e = Vector3.Dot(v, w);
        float D = a * c - b * b;        // always >= 0
        float unclampedS, unclampedT;
        
        // For near-parallel segments the solution is unstable. The first endpoint whose projection
        // falls inside the other segment is taken instead.
        if (MathF.Abs(D) < DenominatorTolerance) // the lines are almost parallel
        {
            // Check 4 segment to segment path
            var v1 = NearestPointInLineSegment(in P, in Q, in Q2, out bool pOutThisSegment);

            if (pOutThisSegment)
            {
                p = P;
                q = v1;
                return;
            }
            
            var v2 = NearestPointInLineSegment(in P2, in Q, in Q2, out bool p2OutThisSegment);
            if (p2OutThisSegment)
            {
                p = P2;
                q = v2;
                return;
            }
            
            var v3 = NearestPointInLineSegment(in Q, in P, in P2, out bool qOutThisSegment);
            if (qOutThisSegment)
            {
                p = v3;
                q = Q;
                return;
            }
            
            // We do not need to check if the q2 projects to the segment1 as we will check it when q1 was the closest to
            // segment1
            
            int result = 0;
            // If no endpoint projects inside, the candidates are compared with the P candidate's
            // squared distance. The Q candidate wins whenever it beats it, otherwise the P2
            // candidate wins when it does.
            var num1 = (v1 - P).sqrMagnitude;
            if ((v2 - P2).sqrMagnitude < num1)
            {
                result = 1;
            }
            if ((v3 - Q).sqrMagnitude < num1)
            {
                result = 2;
            }
            
            switch (result)
            {
                case 0:
                    p = P;
                    q = v1;
                    break;
                case 1:
                    p = P2;
                    q = v2;
                    break;
                default:
                    p = v3;
                    q = Q;
                    break;
            }
            return;
        }
        
        unclampedT = (e * b - c * d) / D;
        unclampedS = (a * e - b * d) / D;

        // Example: P = (-1,0,0) to (1,0,0) and Q = (0,-1,1) to (0,1,1) give a = 4, b = 0, c = 4, d
        // = -2, e = 2 and D = 16. Both parameters are 0.5, so p = (0,0,0), q = (0,0,1), and the
        // distance is 1.
        p = P + Mathf.Clamp01(unclampedT) * u;
        q = Q + Mathf.Clamp01(unclampedS) * v;
    }

    /// <summary>
    /// Same solver as SegmentToSegment, except that Q–Q2 is a ray starting at Q through Q2. Its
    /// parameter is clamped only below 0.
    /// </summary>
    public static void SegmentToRay(Vector3 P, Vector3 P2, Vector3 Q, Vector3 Q2,
        out Vector3 p, out Vector3 q)
    {
        // Copied from https://stackoverflow.com/questions/2824478/shortest-distance-between-two-line-segments#answer-18994296
        // method distSegment_to_Segment
        
        //LineSegment-Ray

        Vector3 u = P2 - P;
        Vector3 v = Q2 - Q;
        Vector3 w = P - Q;
        float a = Vector3.Dot(u, u);         // always >= 0
        float b = Vector3.Dot(u, v);
        float c = Vector3.Dot(v, v);         // always >= 0
        float d = Vector3.Dot(u, w);
        float e = Vector3.Dot(v, w);
        float D = a * c - b * b;        // always >= 0
        float unclampedS, unclampedT;
        
        if (MathF.Abs(D) < DenominatorTolerance) // the lines are almost parallel
        {
            var v1 = NearestPointInRay(in P, in Q, in Q2, out bool pOutThisRay);
            if (pOutThisRay)
            {
                p = P;
                q = v1;
                return;
            }
            
            var v2 = NearestPointInRay(in P2, in Q, in Q2, out bool p2OutThisRay);
            if (p2OutThisRay)
            {
                p = P2;
                q = v2;
                return;
            }
            
            var v3 = NearestPointInLineSegment(in Q, in P, in P2, out bool qOutThisSegment);
            if (qOutThisSegment)
            {
                p = v3;
                q = Q;
                return;
            }
            
            int result = 0;
            var num1 = (v1 - P).sqrMagnitude;
            if ((v2 - P2).sqrMagnitude < num1)
            {
                result = 1;
            }
            if ((v3 - Q).sqrMagnitude < num1)
            {
                result = 2;
            }
            
            switch (result)
            {
                case 0:
                    p = P;
                    q = v1;
                    break;
                case 1:
                    p = P2;
                    q = v2;
                    break;
                default:
                    p = v3;
                    q = Q;
                    break;
            }
            return;
        }
        
        unclampedT = (e * b - c * d) / D;
        unclampedS = (a * e - b * d) / D;
        
        p = P + Mathf.Clamp01(unclampedT) * u;
        // The ray parameter is clamped only at 0, so q may lie beyond Q2.
        q = Q + (unclampedS < 0 ? 0 : unclampedS) * v;
    }

    private static Output SegmentToSegmentWithTarget(
        CameraTarget target,
        Vector3 P, Vector3 P2, Vector3 Q, Vector3 Q2)
    {
        Output iOut = Output.Default();
        return SegmentToSegmentWithTarget(target, ref iOut, P, P2, Q, Q2);

    }
    /// <summary>
    /// Updates the caller's Output in place and returns a copy of it, so the target-aware tie rules
    /// also apply to segment pairs.
    /// </summary>
    private static Output SegmentToSegmentWithTarget(
        CameraTarget target, ref Output output,
        Vector3 P, Vector3 P2, Vector3 Q, Vector3 Q2)
    {
        // Copied from https://stackoverflow.com/questions/2824478/shortest-distance-between-two-line-segments#answer-18994296
        // method distSegment_to_Segment
        
        //LineSegment-LineSegment

        Vector3 u = P2 - P;
        Vector3 v = Q2 - Q;
        Vector3 w = P - Q;
        float a = Vector3.Dot(u, u);         // always >= 0
        float b = Vector3.Dot(u, v);
        float c = Vector3.Dot(v, v);         // always >= 0
        float d = Vector3.Dot(u, w);
        float e = Vector3.Dot(v, w);
        float D = a * c - b * b;        // always >= 0
        float unclampedS, unclampedT;
        
        if (MathF.Abs(D) < DenominatorTolerance) // the lines are almost parallel
        {
            // If parallel then the closest point should be
            // Point1 on the target that projects nearest
            // Point2 on theire segments (so calculation needed to find their projections onto other segment)
            // But also
            // Out of 4 extremities pick the one that is not in a segment
            // Choose out of 2 such points

            var v1 = NearestPointInLineSegment(in P, in Q, in Q2, out bool pOutThisSegment);
            var v2 = NearestPointInLineSegment(in P2, in Q, in Q2, out bool p2OutThisSegment);
            var v3 = NearestPointInLineSegment(in Q, in P, in P2, out bool qOutThisSegment);
            var v4 = NearestPointInLineSegment(in Q2, in P, in P2, out bool q2OutThisSegment);
            
            // 2 segments have closest points on target line together
            if (pOutThisSegment & p2OutThisSegment)
            {
                // When P–P2 lies within the span of Q–Q2, every point of it is equally near, so
                // the one nearest the target line of sight is chosen.
                var temp1 = target.FindClosestPoint(P, P2);
                var temp2 = NearestPointInLineSegment(in temp1, in Q, in Q2, out _);
                output.ReplaceIfCloser(temp1, temp2, target);
                return output;// if target is aligned with segments then such algorithm will find the best candidate overall
            }
            
            // 2 opposite segments have closest points on the target line together
            if (qOutThisSegment & q2OutThisSegment)
            {
                var temp1 = target.FindClosestPoint(Q, Q2);
                var temp2 = NearestPointInLineSegment(in temp1, in P, in P2, out _);
                output.ReplaceIfCloser(temp1, temp2, target);
                return output; // if target is aligned with segments then such algorithm will find the best candidate overall
            }
            
            
            // None of such cases handled so we just check all pairs for the closest result
            // Because non-closest results will have sqr longer than best result sqr
            // And the ones that are the closest will compare distance to target, and select the most suitable closest point
            output.ReplaceIfCloser(v1, P, target);
            output.ReplaceIfCloser(v2, P2, target);
            output.ReplaceIfCloser(v3, Q, target);
            output.ReplaceIfCloser(v4, Q2, target);
            
            return output;
        }
        
        unclampedT = (e * b - c * d) / D;
        unclampedS = (a * e - b * d) / D;

        // The non-parallel case has one closest pair, which is offered to ReplaceIfCloser like any
        // other candidate.
        Vector3 p = P + Mathf.Clamp01(unclampedT) * u;
        Vector3 q = Q + Mathf.Clamp01(unclampedS) * v;
        output.ReplaceIfCloser(p, q, target);
        return output;
    }
    
    #region optimizedFunc

    /// <summary>
    /// Projects point onto the line through line0 and line1 and clamps the parameter to 0..1. The
    /// flag is true only when no clamping was needed. Example: point (2,1,0) on (0,0,0)–(1,0,0)
    /// gives t = 2, which is clamped to (1,0,0) with the flag false.
    /// </summary>
    private static Vector3 NearestPointInLineSegment(
        in Vector3 point, in Vector3 line0, in Vector3 line1, out bool projectionLiesOnSegment)
    {
        var direction = line1 - line0;
        projectionLiesOnSegment = false;

        // A zero-length segment would divide by zero below, so it returns line0 with the flag
        // false.
        if (direction.x == 0 && direction.y == 0 && direction.z == 0)
        {
            // Handle the case where line0 and line1 are the same point
            return line0;
        }
        
        var t = Vector3.Dot(point - line0, direction) / Vector3.Dot(direction, direction);

        // Clamp t between 0 and 1 to ensure the intersection point lies on the line segment
        if (t < 0)
            t = 0;
        else if (t > 1)
            t = 1;
        else
            projectionLiesOnSegment = true;

        return line0 + direction * t;
    }
    /// <summary>
    /// Like NearestPointInLineSegment, but the parameter is clamped only at 0, so any t ≥ 0 sets
    /// the flag.
    /// </summary>
    public static Vector3 NearestPointInRay(in Vector3 point, in Vector3 rayOrigin,
        in Vector3 rayPoint, out bool projectionLiesOnRay)
    {
        var direction = rayPoint - rayOrigin;
        projectionLiesOnRay = false;

        if (direction.x == 0 && direction.y == 0 && direction.z == 0)
        {
            // Handle the case where line0 and line1 are the same point
            return rayOrigin;
        }
        
        var t = Vector3.Dot(point - rayOrigin, direction) / Vector3.Dot(direction, direction);

        // Clamp t below at 0 to ensure the point lies on the ray
        if (t < 0)
            t = 0;
        else 
            projectionLiesOnRay = true;

        return rayOrigin + direction * t;
    }
    
    // Does NOT handle case when triangle is in fact a line
    private static Vector3 NearestPointInTriangle(Vector3 p, in Triangle tr)
    {
        // Projects onto the triangle's plane first. This requires the unit normal computed in
        // GetTriangles.
        var projection = Projection(p, tr);
        return NearestPointInTriangle(p, projection, tr);
    }
    
    //Needs to be optimized (currently it has extra vectors and comparisons)
    private static Vector3 NearestPointInTriangle(in Vector3 point, in Vector3 projection, in Triangle tr)
    {
        // We just use projection, 
        // because nearestSegment3Triangle3 uses this projection
        if (tr.isLine)
        {
            var v0 = tr.verts[tr.edgeIndex0];
            var v1 = tr.verts[tr.edgeIndex1];
            return nearestPointInLineSegment(in point, in v0, in v1);
        }

        // For each vertex, a negative dot product means the point lies on the far side of a plane
        // through nearestLine with normal toward that vertex. The nearest point on the opposite
        // edge becomes a candidate, and the closest candidate wins.
        var v0_ = tr.verts[0];
        var v1_ = tr.verts[1];
        var v2_ = tr.verts[2];
        var result = default(Vector3);
        var nearestLine0 = nearestPointInLine(in v0_, in v1_, in v2_);
        var nearestLine1 = nearestPointInLine(in v1_, in v0_, in v2_);
        var nearestLine2 = nearestPointInLine(in v2_, in v0_, in v1_);

        float dot0 = Vector3.Dot(v0_ - nearestLine0, point - nearestLine0);
        float dot1 = Vector3.Dot(v1_ - nearestLine1, point - nearestLine1);
        float dot2 = Vector3.Dot(v2_ - nearestLine2, point - nearestLine2);
        
        if (dot0 == 0 && dot1 == 0 && dot2 == 0)
        {
            // Point of the check is exactly on the line, now checking that the 
            // triangle is not a line, but a tiny triangle(like size 1e-09, check draw gizmos line of round avoid)
            // because checks must have returned the results before
            return Vector3.positiveInfinity;
        }

        // gotResult stays true while no edge candidate has been taken. If it is still true at the
        // end, the plane projection is the answer.
        bool gotResult = true;
        var min = 0f;
        if (dot0 < 0)
        {
            var nearestLineSegment = nearestPointInLineSegment(in point, in v1_, in v2_);
            var sqrDist = (point - nearestLineSegment).sqrMagnitude; 

            gotResult = false;
            min = sqrDist;
            result = nearestLineSegment;
        }

        if (dot1 < 0)
        {
            var nearestLineSegment = nearestPointInLineSegment(in point, in v0_, in v2_);

            var sqrDist = (point - nearestLineSegment).sqrMagnitude;
            
            if (gotResult || min > sqrDist)
            {
                gotResult = false;
                min = sqrDist;
                result = nearestLineSegment;
            }
        }

        if (dot2 < 0)
        {
            var nearestLineSegment = nearestPointInLineSegment(in point, in v0_, in v1_);

            var sqrDist = (point - nearestLineSegment).sqrMagnitude;
            
            if (gotResult || min > sqrDist)
            {
                gotResult = false;
                result = nearestLineSegment;
            }
        }

        // The projection is returned unchanged here, which lets callers detect that it lies inside
        // the triangle by comparing for equality.
        if (gotResult)
        {
            result = projection;
        }
        
        return result;
    }
    
    /// <summary>
    /// Vector3.Equals compares components exactly, so nearly parallel triangles go through the
    /// general search instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TrianglesAreParallel(in Triangle a, in Triangle b)
    {
        return a.normal.Equals(b.normal) || a.normal.Equals(-b.normal);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 Projection(Vector3 point, Triangle tr)
    {
        return Projection(point, tr.verts[0], tr.normal);
    }
    
    /// <summary>
    /// Removes the component along the normal. This is an orthogonal projection only when
    /// triangleNormal has unit length.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 Projection(Vector3 point, Vector3 triangle0, Vector3 triangleNormal)
    {
        return point - triangleNormal * Vector3.Dot(triangleNormal, point - triangle0);
    }
    
    /// <summary>
    /// Seeds a point in each triangle from the camera target and projects it onto the other
    /// triangle's plane. A pair is kept only when the projection lands inside that triangle. If
    /// neither does, gotResult stays false.
    /// </summary>
    private static Output ProcessParallelTriangles(in Triangle a, in Triangle b, CameraTarget target)
    {
        // Point palpably closest to the target
        var aClosestPoint = NearestPointInTriangle(target.GetClosestTargetPoint(a), in a);
        // Project the point above
        var check = Projection(aClosestPoint, b);
        // check if it lies on the triangle
        var checkB = NearestPointInTriangle(in aClosestPoint, in check, in b);
        // NearestPointInTriangle returns the projection itself when it lies inside b, so equality
        // means the perpendicular pair is valid.
        var result = check == checkB ? Output.FromPoints(aClosestPoint, check, target) : Output.Default();
        
        // Point palpably closest to the target
        var bClosestPoint = NearestPointInTriangle(target.GetClosestTargetPoint(b), in b);
        // Project the point below
        var check2 = Projection(bClosestPoint, a.verts[0], a.normal);
        // check if it lies on the triangle
        var checkA = NearestPointInTriangle(in bClosestPoint, in check2, in a);
        // The second pair goes through ReplaceIfCloser, so it competes with the first pair by
        // length and then by target distance.
        if (checkA == check2)
        {
            result.ReplaceIfCloser(bClosestPoint, check2, target);
        }
        
        return result;
    }

    #endregion
}
