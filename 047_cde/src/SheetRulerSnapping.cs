/*
 * Snaps a point to nearby page geometry, in units where 1 spans the image width given to
 * Recalcualte: to the nearest line or, in preference, to a nearby endpoint, midpoint or crossing.
 * The constructor sorts the view's page segments once into vertical, horizontal and general edge
 * lists. Recalcualte then scans those lists on a thread-pool worker and fills index lists with the
 * edges that touch a given uvRect. Snap and ShiftSnap copy the index lists under edgeListsLock and
 * test only the listed edges, so they see whatever the worker has found so far and nothing before
 * the first Recalcualte. StopAndClear stops the worker and empties every list.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Pool;
using Debug = UnityEngine.Debug;
using markup.create;

public class SheetRulerSnapping
{ 
    /// <summary>
    /// When set, the constructor and the worker report edge counts and timing; it is false here, so
    /// both stay silent.
    /// </summary>
    private bool logging = false;
    /// <summary>
    /// Stop flag and rectangle of the most recently queued worker run; null before the first
    /// Recalcualte and after StopAndClear.
    /// </summary>
    private ThreadDataObject currentThreadObject = null;

    //! <summary>
    //! Use lock (edgeListsLock) to access these lists in multi thread environment
    //! </summary>
    private object edgeListsLock = new();
    /// <summary>
    /// Segments whose endpoints differ in both x and y. The index lists below hold positions into
    /// these three lists, so entries must stay in place while any index refers to them.
    /// </summary>
    private List<EdgeData> commonEdges = new();
    private List<VerticalEdgeData> verticalEdges = new();
    private List<HorizontalEdgeData> horizontalEdges = new();
    /// <summary>
    /// Filled by the worker with positions of edges touching the current uvRect; cleared by
    /// Recalcualte and StopAndClear.
    /// </summary>
    private List<int> commonIndexesInsideUV = new();
    private List<int> horzIndexesInsideUV = new();
    private List<int> vertIndexesInsideUV = new();

    /// <summary>
    /// Snap radius in pixels; divided by imgWidth it becomes the radius in sheet units, e.g. 10 /
    /// 1000 = 0.01.
    /// </summary>
    private float snappingPixels = 10;
    /// <summary>
    /// The worker skips edges shorter than this many pixels; with a width of 1000 the minimum
    /// length is 0.001.
    /// </summary>
    private float ignoreEdgesWithSizeLessThanPixels = 1;
    /// <summary>
    /// Default used until Recalcualte supplies the real width.
    /// </summary>
    private float imgWidth = 1000;

    public SheetRulerSnapping(ISheetView sheetView)
    {
        lock (edgeListsLock)
        {
            commonEdges.Clear();
            horizontalEdges.Clear();
            verticalEdges.Clear();
        }

        // Each segment goes into exactly one list. Equal x is tested first, so a zero-length
        // segment lands among the vertical edges, where the worker later skips it for its zero
        // length. Equal y comes next, and everything else is general.
        foreach (Edge edge in sheetView.GetPageSegments())
        {
            var e = edge;
            if (Mathf.Approximately(e.p1.x, e.p2.x))
                verticalEdges.Add(new VerticalEdgeData(e.p1.x, e.p1.y, e.p2.y));
            else if (Mathf.Approximately(e.p1.y, e.p2.y))
                horizontalEdges.Add(new HorizontalEdgeData(e.p1.y, e.p1.x, e.p2.x));
            else
                commonEdges.Add(new EdgeData(e));
        }
        
        if(logging)
        {
            Debug.LogError("Edges total "+ (commonEdges.Count + horizontalEdges.Count + verticalEdges.Count));
            Debug.LogError("commonEdges " + commonEdges.Count);
            Debug.LogError("horizontalEdges " + horizontalEdges.Count);
            Debug.LogError("verticalEdges " + verticalEdges.Count);
        }
    }

    /// <summary>
    /// The running worker is flagged before the lists are cleared, so afterwards it adds no indexes
    /// and every snap query returns false.
    /// </summary>
    public void StopAndClear()
    {
        StopCurrentThread();
        lock (edgeListsLock)
        {
            commonEdges.Clear();
            horizontalEdges.Clear();
            verticalEdges.Clear();
            commonIndexesInsideUV.Clear();
            horzIndexesInsideUV.Clear();
            vertIndexesInsideUV.Clear();
        }
    }

    /// <summary>
    /// Finds where a short probe through posToSnap, pointing along dir, crosses a listed edge, and
    /// returns the crossing closest to posToSnap. The probe runs one snap radius each way. For
    /// example, dir (3,0) with imgWidth 1000 gives normDir (1,0), shift (0.01,0) and a probe from
    /// pos-(0.01,0) to pos+(0.01,0). Unlike Snap there is no extra radius test, because any
    /// crossing lies on the probe.
    /// </summary>
    public bool ShiftSnap(Vector2 posToSnap, Vector2 dir, out Vector2 snapPos)
    {
        // A zero direction gives no probe; snapPos is zero and false is returned.
        if (dir.magnitude == 0)
        {
            snapPos = Vector2.zero;
            return false;
        }

        List<int> commonIndexesInsideUV, horzIndexesInsideUV, vertIndexesInsideUV;
        // Copies are taken under the lock so the worker can keep appending while the loops below
        // run.
        lock (edgeListsLock)
        {
            commonIndexesInsideUV = new List<int>(this.commonIndexesInsideUV);
            horzIndexesInsideUV = new List<int>(this.horzIndexesInsideUV);
            vertIndexesInsideUV = new List<int>(this.vertIndexesInsideUV);
        }

        bool hasSnap = false;

        Vector2 normDir = dir.normalized;
        Vector2 shift = normDir * (snappingPixels / imgWidth);
        Vector2 snapPosLocal = Vector2.zero;

        Edge findEdge = new Edge(posToSnap - shift, posToSnap + shift);
        var e = new EdgeData(findEdge);

        float minIntersectionDist = float.MaxValue;
        // Keeps the crossing nearest posToSnap; hasSnap becomes true with the first crossing
        // found.
        var checkIntersection = new Action<Vector2>(point =>
        {
            float dist = (point - posToSnap).magnitude;
            if (dist < minIntersectionDist)
            {
                minIntersectionDist = dist;
                hasSnap = true;
                snapPosLocal = point;
            }
        });

        for (int i = 0; i < commonIndexesInsideUV.Count(); i++)
        {
            var edge = commonEdges[commonIndexesInsideUV[i]];
            if (aux.MarkupHelper.Intersection.HasIntersection(e, edge, out var intersection))
                checkIntersection.Invoke(intersection);
        }

        // A probe with no x component runs parallel to vertical edges, so those are skipped;
        // likewise horizontal edges are skipped when it has no y component.
        bool isHorzDirEmpty = Mathf.Approximately(normDir.x, 0);
        if (!isHorzDirEmpty)
        {
            for (int i = 0; i < vertIndexesInsideUV.Count(); i++)
            {
                var edge = verticalEdges[vertIndexesInsideUV[i]];
                if (aux.MarkupHelper.Intersection.HasIntersection(e, edge, out var intersection))
                    checkIntersection.Invoke(intersection);
            }
        }

        bool isVertDirEmpty = Mathf.Approximately(normDir.y, 0);
        if (!isVertDirEmpty)
        {
            for (int i = 0; i < horzIndexesInsideUV.Count(); i++)
            {
                var edge = horizontalEdges[horzIndexesInsideUV[i]];
                if (aux.MarkupHelper.Intersection.HasIntersection(e, edge, out var intersection))
                    checkIntersection.Invoke(intersection);
            }
        }

        snapPos = snapPosLocal;
        return hasSnap;
    }

    /// <summary>
    /// Snaps in two passes. The first walks the listed edges and keeps the closest perpendicular
    /// foot within the radius. It also collects every edge that lies within the radius, either
    /// along its span or at an endpoint. The second pass tests the endpoints, midpoints and
    /// pairwise crossings of the collected edges. Any of these within the radius replaces the line
    /// foot regardless of which is closer, and isIntersection reports that it did. Returns false
    /// with snapPos zero when nothing lies within the radius.
    /// </summary>
    public bool Snap(Vector2 posToSnap, out Vector2 snapPos, out bool isIntersection)
    {
        isIntersection = false;
        bool isIntersectionLocal = false;
        snapPos = Vector2.zero;
        Vector2 snapPosLocal = Vector2.zero;
        Vector2 pos = posToSnap;

        // Radius in sheet units. snappingDist is its square, compared with sqrMagnitude to avoid a
        // square root; 0.01 gives 0.0001.
        float snappingRelativeDist = snappingPixels / imgWidth;
        float snappingDist = snappingRelativeDist * snappingRelativeDist;

        // Edges found near pos in the first pass; only these take part in the point and crossing
        // tests of the second pass.
        List<int> nearCommonEdgeIndxs = new List<int>();
        List<int> nearHrzEdgeIndxs = new List<int>();
        List<int> nearVrtEdgeIndxs = new List<int>();
        nearCommonEdgeIndxs.Clear();
        nearHrzEdgeIndxs.Clear();
        nearVrtEdgeIndxs.Clear();

        List<int> commonIndexesInsideUV, horzIndexesInsideUV, vertIndexesInsideUV;
        // Same snapshot as in ShiftSnap, so the worker is not blocked during the search.
        lock (edgeListsLock)
        {
            commonIndexesInsideUV = new List<int>(this.commonIndexesInsideUV);
            horzIndexesInsideUV = new List<int>(this.horzIndexesInsideUV);
            vertIndexesInsideUV = new List<int>(this.vertIndexesInsideUV);
        }

        var px = pos.x;
        var py = pos.y;
        bool hasSnap = false;
        // Shared by all three edge kinds, so the closest line foot wins across them.
        float minDist = float.MaxValue;

        for (int i = 0; i < commonIndexesInsideUV.Count(); i++)
        {
            int nearEdgeIdx = commonIndexesInsideUV[i];
            var edge = commonEdges[nearEdgeIdx];

            // Foot of the perpendicular from pos onto the edge's infinite line a*x + b*y + c = 0.
            // For the edge (0,0)-(1,1), a = -1, b = 1, c = 0 and aabb = 2, so pos (1,0) projects
            // to (0.5,0.5).
            Vector2 p = new Vector2((edge.b * (edge.b * px - edge.a * py) - edge.a * edge.c), (edge.a * (edge.a * py - edge.b * px) - edge.b * edge.c)) / edge.aabb;

            var d1 = (edge.edge.p1 - p);
            var d2 = (edge.edge.p2 - p);
            var dot = Vector2.Dot(d1, d2);
            // A negative dot product means the foot lies strictly between the endpoints; at an
            // endpoint it is zero and the else branch applies.
            if (dot < 0)
            {
                // Distance from pos to the line; in the example above it is |-1*1| / sqrt(2),
                // about 0.707.
                var edgeDist = Mathf.Abs(edge.a * px + edge.b * py + edge.c) / edge.aabbSqrt;
                if (edgeDist < snappingRelativeDist)
                {
                    nearCommonEdgeIndxs.Add(nearEdgeIdx);
                    if (edgeDist < minDist)
                    {
                        minDist = edgeDist;
                        hasSnap = true;
                        snapPosLocal = p;
                    }
                }
            }
            else
            {
                // When the foot falls outside the segment, the edge gives no line snap. It is
                // still collected if an endpoint is within the radius, so its corners can be
                // snapped to.
                bool isP1InSnapDist = (edge.edge.p1 - pos).sqrMagnitude < snappingDist;
                bool isP2InSnapDist = (edge.edge.p2 - pos).sqrMagnitude < snappingDist;
                if (isP1InSnapDist || isP2InSnapDist)
                {
                    nearCommonEdgeIndxs.Add(nearEdgeIdx);
                }
            }
        }


        for (int i = 0; i < horzIndexesInsideUV.Count(); i++)
        {
            int nearEdgeIdx = horzIndexesInsideUV[i];
            var edge = horizontalEdges[nearEdgeIdx];

            // The span test is inclusive. The distance to a horizontal edge is just the difference
            // in y, and the snap point keeps pos.x.
            if (edge.xMin <= pos.x && pos.x <= edge.xMax)
            {
                var edgeDist = Mathf.Abs(pos.y - edge.y);
                if (edgeDist < snappingRelativeDist)
                {
                    nearHrzEdgeIndxs.Add(nearEdgeIdx);
                    if (edgeDist < minDist)
                    {
                        minDist = edgeDist;
                        hasSnap = true;
                        snapPosLocal = new Vector2(pos.x, edge.y);
                    }
                }
            }
            else
            {
                bool isP1InSnapDist = (edge.p1 - pos).sqrMagnitude < snappingDist;
                bool isP2InSnapDist = (edge.p2 - pos).sqrMagnitude < snappingDist;
                if (isP1InSnapDist || isP2InSnapDist)
                {
                    nearHrzEdgeIndxs.Add(nearEdgeIdx);
                }
            }
        }

        for (int i = 0; i < vertIndexesInsideUV.Count(); i++)
        {
            int nearEdgeIdx = vertIndexesInsideUV[i];
            var edge = verticalEdges[nearEdgeIdx];

            // Same as for horizontal edges, with x and y swapped.
            if (edge.yMin <= pos.y && pos.y <= edge.yMax)
            {
                var edgeDist = Mathf.Abs(pos.x - edge.x);
                if (edgeDist < snappingRelativeDist)
                {
                    nearVrtEdgeIndxs.Add(nearEdgeIdx);
                    if (edgeDist < minDist)
                    {
                        minDist = edgeDist;
                        hasSnap = true;
                        snapPosLocal = new Vector2(edge.x, pos.y);
                    }
                }
            }
            else
            {
                bool isP1InSnapDist = (edge.p1 - pos).sqrMagnitude < snappingDist;
                bool isP2InSnapDist = (edge.p2 - pos).sqrMagnitude < snappingDist;
                if (isP1InSnapDist || isP2InSnapDist)
                {
                    nearVrtEdgeIndxs.Add(nearEdgeIdx);
                }
            }
        }

        float minIntersectionDist = float.MaxValue;
        // Unlike the line snaps, a candidate point must also lie within the radius; the nearest
        // such point wins and marks the result as an intersection.
        var checkIntersection = new Action<Vector2>(point =>
        {
            float dist = (point - pos).magnitude;
            if (dist < snappingRelativeDist && dist < minIntersectionDist)
            {
                minIntersectionDist = dist;
                hasSnap = true;
                isIntersectionLocal = true;
                snapPosLocal = point;
            }
        });

        //Check points of near vertical edges 
        for (int i = 0; i < nearVrtEdgeIndxs.Count; i++)
        {
            var vrtEdge = verticalEdges[nearVrtEdgeIndxs[i]];
            checkIntersection.Invoke(vrtEdge.p1);
            checkIntersection.Invoke(vrtEdge.p2);
            // The midpoint is offered as a snap point along with both ends.
            checkIntersection.Invoke(0.5f * vrtEdge.p1 + 0.5f * vrtEdge.p2);
        }

        //Check points of near horizontal edges 
        for (int i = 0; i < nearHrzEdgeIndxs.Count; i++)
        {
            var horzEdge = horizontalEdges[nearHrzEdgeIndxs[i]];
            checkIntersection.Invoke(horzEdge.p1);
            checkIntersection.Invoke(horzEdge.p2);
            checkIntersection.Invoke(0.5f * horzEdge.p1 + 0.5f * horzEdge.p2);
        }

        //Check points of near common edges
        for (int i = 0; i < nearCommonEdgeIndxs.Count; i++)
        {
            var commonEdge = commonEdges[nearCommonEdgeIndxs[i]].edge;
            checkIntersection.Invoke(commonEdge.p1);
            checkIntersection.Invoke(commonEdge.p2);
            checkIntersection.Invoke(0.5f * commonEdge.p1 + 0.5f * commonEdge.p2);
        }

        //Check intersections for horizontal and vertical edges
        for (int i = 0; i < nearHrzEdgeIndxs.Count; i++)
        {
            // Horizontal-horizontal and vertical-vertical pairs are not tested, since such edges
            // are parallel.
            var horzEdge = horizontalEdges[nearHrzEdgeIndxs[i]];
            for (int j = 0; j < nearVrtEdgeIndxs.Count; j++)
            {
                var vrtEdge = verticalEdges[nearVrtEdgeIndxs[j]];
                if (aux.MarkupHelper.Intersection.HasIntersection(horzEdge, vrtEdge, out var intersection))
                    checkIntersection.Invoke(intersection);
            }
        }

        //Check intersections for common and vertical edges
        for (int i = 0; i < nearCommonEdgeIndxs.Count; i++)
        {
            var commonEdge = commonEdges[nearCommonEdgeIndxs[i]];
            for (int j = 0; j < nearVrtEdgeIndxs.Count; j++)
            {
                var vrtEdge = verticalEdges[nearVrtEdgeIndxs[j]];
                if (aux.MarkupHelper.Intersection.HasIntersection(commonEdge, vrtEdge, out var intersection))
                    checkIntersection.Invoke(intersection);
            }
        }

        //Check intersections for common and horizontal edges
        for (int i = 0; i < nearCommonEdgeIndxs.Count; i++)
        {
            var commonEdge = commonEdges[nearCommonEdgeIndxs[i]];
            for (int j = 0; j < nearHrzEdgeIndxs.Count; j++)
            {
                var hrzEdge = horizontalEdges[nearHrzEdgeIndxs[j]];
                if (aux.MarkupHelper.Intersection.HasIntersection(commonEdge, hrzEdge, out var intersection))
                    checkIntersection.Invoke(intersection);
            }
        }

        //Check intersection to all common edges 
        for (int i = 0; i < nearCommonEdgeIndxs.Count; i++)
        {
            var commonEdge = commonEdges[nearCommonEdgeIndxs[i]];
            // Starting j at i + 1 tests each unordered pair once and never pairs an edge with
            // itself.
            for (int j = i + 1; j < nearCommonEdgeIndxs.Count; j++)
            {
                var commonEdge2 = commonEdges[nearCommonEdgeIndxs[j]];
                if (aux.MarkupHelper.Intersection.HasIntersection(commonEdge, commonEdge2, out var intersection))
                    checkIntersection.Invoke(intersection);
            }
        }

        isIntersection = isIntersectionLocal;
        snapPos = snapPosLocal;
        return hasSnap;
    }

    /// <summary>
    /// Restarts the worker for a new uvRect. The width is stored first because Snap, ShiftSnap and
    /// the new worker all scale their pixel thresholds by it. The old run is flagged to stop before
    /// the index lists are cleared, so it cannot refill them. The new run gets its own
    /// ThreadDataObject, so the stop flag set on the old run leaves it running. Until the new
    /// worker adds indexes, snap queries find nothing.
    /// </summary>
    public void Recalcualte(Rect uvRect, float imgWidth)
    {
        this.imgWidth = imgWidth;
        StopCurrentThread();
        currentThreadObject = new ThreadDataObject() { stop = false, uvRect = uvRect };

        lock (edgeListsLock)
        {
            horzIndexesInsideUV.Clear();
            commonIndexesInsideUV.Clear();
            vertIndexesInsideUV.Clear();
        }

        // Returns at once; the scan runs on a thread-pool thread.
        ThreadPool.QueueUserWorkItem(RecalculateEdgesInUV, currentThreadObject);
    }

    /// <summary>
    /// Only raises the flag; the worker checks it once per edge and again under the lock before
    /// adding an index.
    /// </summary>
    private void StopCurrentThread()
    {
        if (currentThreadObject != null)
        {
            currentThreadObject.stop = true;
            // Dropping the reference means a later stop call never flags a run that has already
            // been replaced.
            currentThreadObject = null;
        }
    }

    /// <summary>
    /// Per-run state handed to the worker; each run has its own instance, so its stop flag affects
    /// only that run.
    /// </summary>
    private class ThreadDataObject
    {
        public bool stop;
        public Rect uvRect;
    }


    /// <summary>
    /// Scans horizontal, then vertical, then general edges, appending the index of each edge at
    /// least one pixel long that touches uvRect. Each element is read under the lock one at a time,
    /// and a loop ends when the index passes the list's current count. The lock is therefore never
    /// held for a whole scan, and snap queries can run between steps. The stop flag is checked
    /// before every edge and ends all three loops.
    /// </summary>
    private void RecalculateEdgesInUV(object stateInfo)
    {
        ThreadDataObject threadDataObject = stateInfo as ThreadDataObject;

        Rect uvRect = threadDataObject.uvRect;

        // Minimum edge length in sheet units, e.g. 1 / 1000 = 0.001.
        float ignoreIfEdgeDistLess = ignoreEdgesWithSizeLessThanPixels / imgWidth;

        Vector2 rboxd1 = new Vector2(uvRect.xMin, uvRect.yMin);
        Vector2 rboxd3 = new Vector2(uvRect.xMin, uvRect.yMax);
        Vector2 rboxd4 = new Vector2(uvRect.xMax, uvRect.yMin);
        Vector2 rboxd2 = new Vector2(uvRect.xMax, uvRect.yMax);

        // The four sides of uvRect, used only to detect general edges that cross the rectangle
        // with both ends outside it.
        List<Edge> rectEdges = new List<Edge>() { new Edge(rboxd1, rboxd4), new Edge(rboxd1, rboxd3), new Edge(rboxd2, rboxd4), new Edge(rboxd2, rboxd3) };

        // Index at which the stop was first seen, or -1 when the scan ran to completion; read only
        // by the log message.
        int iStopped = -1;
        
        var watch = new Stopwatch();
        watch.Start();
        for (int i = 0; ; i++)
        {
            if (threadDataObject.stop)
            {
                if (iStopped < 0)
                    iStopped = i;
                break;
            }

            HorizontalEdgeData grect;
            lock (edgeListsLock)
            {
                if (i < horizontalEdges.Count())
                    grect = horizontalEdges[i];
                else
                    break;
            }

            if (grect.dist < ignoreIfEdgeDistLess)
                continue;

            // An edge counts when either end is inside uvRect, or when it passes through with both
            // ends outside: its y strictly inside the rectangle's y range and its x span
            // overlapping the rectangle's.
            if (uvRect.Contains(grect.p1)
                || uvRect.Contains(grect.p2)
                || (uvRect.yMin < grect.y && uvRect.yMax > grect.y && grect.xMin < uvRect.xMax && grect.xMax > uvRect.xMin)
             )
            {
                lock (edgeListsLock)
                {
                    // Stop is checked again inside the lock, so a run stopped while testing this
                    // edge adds nothing after Recalcualte or StopAndClear has cleared the lists.
                    if (!threadDataObject.stop)
                        horzIndexesInsideUV.Add(i);
                }
            }
        }
        for (int i = 0; ; i++)
        {
            if (threadDataObject.stop)
            {
                if (iStopped < 0)
                    iStopped = i;
                break;
            }

            VerticalEdgeData grect;
            lock (edgeListsLock)
            {
                if (i < verticalEdges.Count())
                    grect = verticalEdges[i];
                else
                    break;
            }

            if (grect.dist < ignoreIfEdgeDistLess)
                continue;

            // Same test as for horizontal edges, with the axes swapped.
            if (uvRect.Contains(grect.p1)
             || uvRect.Contains(grect.p2)
             || (uvRect.xMin < grect.x && uvRect.xMax > grect.x && grect.yMin < uvRect.yMax && grect.yMax > uvRect.yMin)
           )
            {
                lock (edgeListsLock)
                {
                    if (!threadDataObject.stop)
                        vertIndexesInsideUV.Add(i);
                }
            }
        }

        for (int i = 0; ; i++)
        {
            if (threadDataObject.stop)
            {
                if (iStopped < 0)
                    iStopped = i;
                break;
            }

            EdgeData grect;
            lock (edgeListsLock)
            {
                if (i < commonEdges.Count)
                    grect = commonEdges[i];
                else
                    break;
            }


            if (grect.dist < ignoreIfEdgeDistLess)
                continue;

            // General edges cannot be compared along one axis, so a crossing is detected by
            // intersecting with each side of the rectangle.
            if (uvRect.Contains(grect.edge.p1)
                || uvRect.Contains(grect.edge.p2)
                || rectEdges.Exists(rectEdge=> aux.MarkupHelper.Intersection.HasIntersection(rectEdge, grect.edge))
            )
            {
                lock (edgeListsLock)
                {
                    if (!threadDataObject.stop)
                        commonIndexesInsideUV.Add(i);
                }
            }
        }
        watch.Stop();

        if (logging)
        {
            // The log output is handed to MainThreadActions instead of being written from the
            // worker thread.
            vim.MainThreadActions.Add(() =>
            {
                if (iStopped >= 0)
                {
                    Debug.Log($"Break calculation thread {iStopped} time ms:{watch.ElapsedMilliseconds}");
                }
                else
                {
                    Debug.LogWarning($"Finished processing, found c:{commonIndexesInsideUV.Count()} h:{horzIndexesInsideUV.Count()} v:{vertIndexesInsideUV.Count()} time ms:{watch.ElapsedMilliseconds}");
                }
            }
            );
        }
    }

    /// <summary>
    /// True when pos is within maxDist of the edge's line and its perpendicular foot falls strictly
    /// between the endpoints. It uses the same formulas as the first pass of Snap.
    /// </summary>
    bool IsPointProjectionLiesInTheEdge(Vector2 pos, EdgeData e, float maxDist)
    {
        if (Mathf.Abs(e.a * pos.x + e.b * pos.y + e.c) / e.aabbSqrt < maxDist)
        {
            Vector2 p = new Vector2((e.b * (e.b * pos.x - e.a * pos.y) - e.a * e.c), (e.a * (e.a * pos.y - e.b * pos.x) - e.b * e.c)) / e.aabb;

            var d1 = (e.edge.p1 - p);
            var d2 = (e.edge.p2 - p);
            var dot = Vector2.Dot(d1, d2);
            if (dot < 0)
            {
                return true;

            }
        }

        return false;
    }

    /// <summary>
    /// Precomputed form of a general edge: the line a*x + b*y + c = 0 through both endpoints, its
    /// length, and its bounding box.
    /// </summary>
    public struct EdgeData
    {
        public Edge edge;
        public float a;
        public float b;
        public float c;
        public float dist;
        public float aabb;
        public float aabbSqrt;
        public Vector2 max;
        public Vector2 min;

        public EdgeData(Edge e)
        {
            var p1 = e.p1;
            var p2 = e.p2;
            edge = new Edge(p1, p2);
            this.a = p1.y - p2.y;
            this.b = p2.x - p1.x;
            this.c = p1.x * p2.y - p2.x * p1.y;
            this.dist = Mathf.Sqrt(edge.getSqrLength());
            // a² + b² is the squared length. Dividing by it, or by its root, turns the
            // unnormalized coefficients into a projection or a true distance.
            this.aabb = (a * a + b * b);
            this.aabbSqrt = Mathf.Sqrt(this.aabb);
            max = new Vector2(Mathf.Max(p1.x, p2.x), Mathf.Max(p1.y, p2.y));
            min = new Vector2(Mathf.Min(p1.x, p2.x), Mathf.Min(p1.y, p2.y));
        }
    }

    /// <summary>
    /// Axis-aligned edge at height y. The constructor orders the x values, so xMin &lt;= xMax and
    /// p1 is the left end.
    /// </summary>
    public struct HorizontalEdgeData
    {
        public float xMin;
        public float xMax;
        public float y;
        public float dist => xMax - xMin;
        public Vector2 p1 => new Vector2(xMin, y);
        public Vector2 p2 => new Vector2(xMax, y);

        public HorizontalEdgeData(float y, float x1, float x2)
        {
            this.y = y;
            xMin = Mathf.Min(x1, x2);
            xMax = Mathf.Max(x1, x2);
        }
    }

    /// <summary>
    /// Vertical counterpart at position x, with yMin &lt;= yMax and p1 the lower end.
    /// </summary>
    public struct VerticalEdgeData
    {
        public float yMin;
        public float yMax;
        public float x;
        public float dist => yMax - yMin;
        public Vector2 p1 => new Vector2(x, yMin);
        public Vector2 p2 => new Vector2(x, yMax);

        public VerticalEdgeData(float x, float y1, float y2)
        {
            this.x = x;
            yMin = Mathf.Min(y1, y2);
            yMax = Mathf.Max(y1, y2);
        }
    }
}
