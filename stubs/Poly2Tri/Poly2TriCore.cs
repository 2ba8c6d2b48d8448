// Stand-in for the Poly2Tri triangulation core (points, polygons, triangles, sweep context) that
// 002_vimexp's P2T/Triangulatable sit on. Polygons with holes are triangulated by ear clipping after
// bridging every hole into the outer contour; point sets by splitting a hull triangulation at each point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Poly2Tri
{
    public class TriangulationPoint
    {
        public double X, Y;
        public TriangulationPoint(double x, double y) { X = x; Y = y; }
        public override string ToString() => "[" + X + "," + Y + "]";
    }

    public class PolygonPoint : TriangulationPoint
    {
        public PolygonPoint(double x, double y) : base(x, y) { }
    }

    public class DelaunayTriangle
    {
        public readonly TriangulationPoint[] Points;
        public DelaunayTriangle(TriangulationPoint p1, TriangulationPoint p2, TriangulationPoint p3)
        {
            Points = new[] { p1, p2, p3 };
        }
    }

    public abstract class TriangulationContext
    {
        public abstract TriangulationAlgorithm Algorithm { get; }
        public Triangulatable Triangulatable { get; private set; }
        public TriangulationMode TriangulationMode { get; protected set; }
        public readonly List<TriangulationPoint> Points = new List<TriangulationPoint>();

        public virtual void PrepareTriangulation(Triangulatable t)
        {
            Triangulatable = t;
            TriangulationMode = t.TriangulationMode;
            t.Prepare(this);
        }

        public virtual void Clear()
        {
            Points.Clear();
            Triangulatable = null;
        }
    }

    public class DTSweepContext : TriangulationContext
    {
        public override TriangulationAlgorithm Algorithm => TriangulationAlgorithm.DTSweep;
    }

    public class PointSet : Triangulatable
    {
        public IList<TriangulationPoint> Points { get; protected set; }
        public IList<DelaunayTriangle> Triangles { get; } = new List<DelaunayTriangle>();

        public PointSet(IList<TriangulationPoint> points) { Points = new List<TriangulationPoint>(points); }

        public virtual TriangulationMode TriangulationMode => TriangulationMode.Unconstrained;

        public void AddTriangle(DelaunayTriangle t) => Triangles.Add(t);
        public void AddTriangles(IEnumerable<DelaunayTriangle> list) { foreach (var t in list) Triangles.Add(t); }
        public void ClearTriangles() => Triangles.Clear();

        public virtual void Prepare(TriangulationContext tcx)
        {
            Triangles.Clear();
            tcx.Points.AddRange(Points);
        }
    }

    public class ConstrainedPointSet : PointSet
    {
        public ConstrainedPointSet(IList<TriangulationPoint> points) : base(points) { }
        public override TriangulationMode TriangulationMode => TriangulationMode.Constrained;
    }

    public class Polygon : Triangulatable
    {
        protected readonly List<TriangulationPoint> _points = new List<TriangulationPoint>();
        protected List<Polygon> _holes;
        private readonly List<DelaunayTriangle> _triangles = new List<DelaunayTriangle>();

        public Polygon(IList<PolygonPoint> points)
        {
            if (points.Count < 3) throw new ArgumentException("List has fewer than 3 points", nameof(points));
            // Drop a closing point that repeats the first one.
            int n = points.Count;
            if (points[0].X == points[n - 1].X && points[0].Y == points[n - 1].Y) n--;
            for (int i = 0; i < n; i++) _points.Add(points[i]);
        }

        public Polygon(IEnumerable<PolygonPoint> points) : this(points.ToList()) { }
        public Polygon(params PolygonPoint[] points) : this((IList<PolygonPoint>)points) { }

        public TriangulationMode TriangulationMode => TriangulationMode.Polygon;
        public IList<TriangulationPoint> Points => _points;
        public IList<DelaunayTriangle> Triangles => _triangles;
        public IList<Polygon> Holes => _holes;

        public void AddHole(Polygon poly)
        {
            if (_holes == null) _holes = new List<Polygon>();
            _holes.Add(poly);
        }

        public void AddTriangle(DelaunayTriangle t) => _triangles.Add(t);
        public void AddTriangles(IEnumerable<DelaunayTriangle> list) => _triangles.AddRange(list);
        public void ClearTriangles() => _triangles.Clear();

        public void Prepare(TriangulationContext tcx)
        {
            _triangles.Clear();
            tcx.Points.AddRange(_points);
            if (_holes != null) foreach (var h in _holes) tcx.Points.AddRange(h._points);
        }
    }

    public class PolygonSet
    {
        protected readonly List<Polygon> _polygons = new List<Polygon>();
        public PolygonSet() { }
        public PolygonSet(Polygon poly) { _polygons.Add(poly); }
        public void Add(Polygon p) => _polygons.Add(p);
        public IEnumerable<Polygon> Polygons => _polygons;
    }

    public static class DTSweep
    {
        public static void Triangulate(DTSweepContext tcx)
        {
            var t = tcx.Triangulatable;
            if (t is Polygon poly)
            {
                var ring = BridgeHoles(poly);
                t.AddTriangles(EarClip(ring));
            }
            else if (t != null)
            {
                t.AddTriangles(SplitAtPoints(t.Points));
            }
        }

        internal static double Cross(TriangulationPoint a, TriangulationPoint b, TriangulationPoint c)
            => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        internal static double Area(IList<TriangulationPoint> r)
        {
            double s = 0;
            for (int i = 0; i < r.Count; i++) { var a = r[i]; var b = r[(i + 1) % r.Count]; s += a.X * b.Y - b.X * a.Y; }
            return s / 2;
        }

        static bool Same(TriangulationPoint a, TriangulationPoint b) => a.X == b.X && a.Y == b.Y;

        // Proper crossing of segments ab and cd (shared end points do not count).
        static bool Crosses(TriangulationPoint a, TriangulationPoint b, TriangulationPoint c, TriangulationPoint d)
        {
            if (Same(a, c) || Same(a, d) || Same(b, c) || Same(b, d)) return false;
            double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        static bool CrossesAny(TriangulationPoint a, TriangulationPoint b, IEnumerable<IList<TriangulationPoint>> rings)
        {
            foreach (var r in rings)
                for (int i = 0; i < r.Count; i++)
                    if (Crosses(a, b, r[i], r[(i + 1) % r.Count])) return true;
            return false;
        }

        // Joins every hole to the outer contour with a two-way bridge edge, giving one simple ring
        // (outer counter-clockwise, holes clockwise).
        static List<TriangulationPoint> BridgeHoles(Polygon poly)
        {
            var outer = new List<TriangulationPoint>(poly.Points);
            if (Area(outer) < 0) outer.Reverse();
            var holes = new List<List<TriangulationPoint>>();
            if (poly.Holes != null)
                foreach (var h in poly.Holes)
                {
                    var r = new List<TriangulationPoint>(h.Points);
                    if (Area(r) > 0) r.Reverse();
                    holes.Add(r);
                }
            // Holes reaching furthest right first, as each bridge then runs to the right side.
            holes.Sort((a, b) => b.Max(p => p.X).CompareTo(a.Max(p => p.X)));
            for (int h = 0; h < holes.Count; h++)
            {
                var hole = holes[h];
                int mi = 0;
                for (int i = 1; i < hole.Count; i++) if (hole[i].X > hole[mi].X) mi = i;
                var m = hole[mi];
                var others = new List<IList<TriangulationPoint>> { outer };
                others.AddRange(holes.Skip(h));
                int best = -1; double bestD = double.MaxValue;
                for (int i = 0; i < outer.Count; i++)
                {
                    double dx = outer[i].X - m.X, dy = outer[i].Y - m.Y, d = dx * dx + dy * dy;
                    if (d >= bestD || CrossesAny(m, outer[i], others)) continue;
                    // The bridge must leave the outer vertex into the polygon's inside.
                    var prev = outer[(i + outer.Count - 1) % outer.Count]; var next = outer[(i + 1) % outer.Count];
                    if (!InCone(prev, outer[i], next, m)) continue;
                    best = i; bestD = d;
                }
                if (best < 0) throw new InvalidOperationException("Hole cannot be joined to the outer contour");
                var ring = new List<TriangulationPoint>(outer.Count + hole.Count + 2);
                ring.AddRange(outer.Take(best + 1));
                for (int k = 0; k <= hole.Count; k++) ring.Add(hole[(mi + k) % hole.Count]);
                ring.Add(outer[best]);
                ring.AddRange(outer.Skip(best + 1));
                outer = ring;
            }
            return outer;
        }

        static bool InCone(TriangulationPoint prev, TriangulationPoint v, TriangulationPoint next, TriangulationPoint p)
        {
            if (Cross(prev, v, next) >= 0) // convex corner
                return Cross(v, next, p) >= 0 && Cross(prev, v, p) >= 0;
            return !(Cross(v, next, p) < 0 && Cross(prev, v, p) < 0);
        }

        static bool InTriangle(TriangulationPoint a, TriangulationPoint b, TriangulationPoint c, TriangulationPoint p)
            => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

        static List<DelaunayTriangle> EarClip(List<TriangulationPoint> ring)
        {
            var result = new List<DelaunayTriangle>();
            var r = new List<TriangulationPoint>(ring);
            while (r.Count > 3)
            {
                bool clipped = false;
                for (int i = 0; i < r.Count && !clipped; i++)
                {
                    var a = r[(i + r.Count - 1) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                    double cr = Cross(a, b, c);
                    if (cr < 0) continue;
                    if (cr == 0) { r.RemoveAt(i); clipped = true; break; } // collinear corner adds no area
                    bool ear = true;
                    foreach (var p in r)
                    {
                        if (Same(p, a) || Same(p, b) || Same(p, c)) continue;
                        if (InTriangle(a, b, c, p)) { ear = false; break; }
                    }
                    if (!ear) continue;
                    result.Add(new DelaunayTriangle(a, b, c));
                    r.RemoveAt(i);
                    clipped = true;
                }
                if (!clipped) break; // degenerate input: stop with what was clipped
            }
            if (r.Count == 3 && Cross(r[0], r[1], r[2]) > 0) result.Add(new DelaunayTriangle(r[0], r[1], r[2]));
            return result;
        }

        // Triangulates the convex hull, then splits the triangle holding each remaining point in three.
        static List<DelaunayTriangle> SplitAtPoints(IList<TriangulationPoint> points)
        {
            var pts = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3) return new List<DelaunayTriangle>();
            var hull = new List<TriangulationPoint>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var p in pass == 0 ? pts : Enumerable.Reverse(pts))
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            var tris = EarClip(hull);
            foreach (var p in pts)
            {
                if (hull.Contains(p)) continue;
                for (int i = 0; i < tris.Count; i++)
                {
                    var t = tris[i].Points;
                    if (!InTriangle(t[0], t[1], t[2], p)) continue;
                    tris[i] = new DelaunayTriangle(t[0], t[1], p);
                    tris.Add(new DelaunayTriangle(t[1], t[2], p));
                    tris.Add(new DelaunayTriangle(t[2], t[0], p));
                    break;
                }
            }
            tris.RemoveAll(t => Cross(t.Points[0], t.Points[1], t.Points[2]) == 0);
            return tris;
        }
    }
}
