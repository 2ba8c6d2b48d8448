// Stand-in for Bentley.GeometryNET (MicroStation CONNECT .NET API): points, vectors, ranges, matrices,
// transforms, segments, arcs, curves, polyfaces and solid primitives, with real arithmetic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bentley.GeometryNET
{
    public struct Angle
    {
        public double Radians { get; set; }
        public double Degrees { get => Radians * 180 / Math.PI; set => Radians = value * Math.PI / 180; }
        public static Angle FromRadians(double r) => new Angle { Radians = r };
        public static Angle FromDegrees(double d) => new Angle { Degrees = d };
    }

    public struct DPoint2d
    {
        public double X, Y;
        public DPoint2d(double x, double y) { X = x; Y = y; }
        public double Magnitude => Math.Sqrt(X * X + Y * Y);
        public static explicit operator DPoint3d(DPoint2d p) => new DPoint3d(p.X, p.Y, 0);
    }

    public struct DPoint3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public DPoint3d(double x, double y, double z = 0) { X = x; Y = y; Z = z; }
        public static DPoint3d Zero => new DPoint3d();
        public static implicit operator DVector3d(DPoint3d p) => new DVector3d(p.X, p.Y, p.Z);
        public static DVector3d operator -(DPoint3d a, DPoint3d b) => new DVector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DPoint3d operator +(DPoint3d a, DVector3d b) => new DPoint3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DPoint3d operator -(DPoint3d a, DVector3d b) => new DPoint3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DPoint3d operator +(DPoint3d a, DPoint3d b) => new DPoint3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DPoint3d operator *(DPoint3d a, double k) => new DPoint3d(a.X * k, a.Y * k, a.Z * k);
        public static DPoint3d operator /(DPoint3d a, double k) => new DPoint3d(a.X / k, a.Y / k, a.Z / k);
        public double Distance(DPoint3d o) => (this - o).Magnitude;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct DVector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public DVector3d(double x, double y, double z = 0) { X = x; Y = y; Z = z; }
        public DVector3d(DPoint3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static DVector3d UnitX => new DVector3d(1, 0, 0);
        public static DVector3d UnitY => new DVector3d(0, 1, 0);
        public static DVector3d UnitZ => new DVector3d(0, 0, 1);
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double MagnitudeSquared => X * X + Y * Y + Z * Z;
        public DVector3d Normalize() { double m = Magnitude; return m > 0 ? new DVector3d(X / m, Y / m, Z / m) : this; }
        public void NormalizeInPlace() { this = Normalize(); }
        public bool TryNormalize(out DVector3d n) { double m = Magnitude; n = m > 0 ? new DVector3d(X / m, Y / m, Z / m) : this; return m > 0; }
        public double DotProduct(DVector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public DVector3d CrossProduct(DVector3d v) => new DVector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public static DVector3d operator +(DVector3d a, DVector3d b) => new DVector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DVector3d operator -(DVector3d a, DVector3d b) => new DVector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DVector3d operator -(DVector3d a) => new DVector3d(-a.X, -a.Y, -a.Z);
        public static DVector3d operator *(DVector3d a, double k) => new DVector3d(a.X * k, a.Y * k, a.Z * k);
        public static DVector3d operator *(double k, DVector3d a) => a * k;
        public static DVector3d operator /(DVector3d a, double k) => new DVector3d(a.X / k, a.Y / k, a.Z / k);
        public override string ToString() => $"[{X}, {Y}, {Z}]";
    }

    public struct DRange3d
    {
        public DPoint3d Low { get; set; }
        public DPoint3d High { get; set; }
        public DRange3d(DPoint3d low, DPoint3d high) { Low = low; High = high; }
        public static DRange3d NullRange => new DRange3d(new DPoint3d(double.MaxValue, double.MaxValue, double.MaxValue), new DPoint3d(double.MinValue, double.MinValue, double.MinValue));
        public bool IsNull => Low.X > High.X;
        public void Extend(DPoint3d p)
        {
            Low = new DPoint3d(Math.Min(Low.X, p.X), Math.Min(Low.Y, p.Y), Math.Min(Low.Z, p.Z));
            High = new DPoint3d(Math.Max(High.X, p.X), Math.Max(High.Y, p.Y), Math.Max(High.Z, p.Z));
        }
        public static DRange3d FromArray(IEnumerable<DPoint3d> points)
        {
            var r = NullRange;
            foreach (var p in points) r.Extend(p);
            return r;
        }
        public static DRange3d FromPoints(params DPoint3d[] points) => FromArray(points);
        public DVector3d Diagonal => High - Low;
        public double XSize => High.X - Low.X;
        public double YSize => High.Y - Low.Y;
        public double ZSize => High.Z - Low.Z;
    }

    /// <summary>A 3x3 matrix, row-major.</summary>
    public struct DMatrix3d
    {
        public double M00, M01, M02, M10, M11, M12, M20, M21, M22;
        public DMatrix3d(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22)
        { M00 = m00; M01 = m01; M02 = m02; M10 = m10; M11 = m11; M12 = m12; M20 = m20; M21 = m21; M22 = m22; }
        public static DMatrix3d Identity => new DMatrix3d(1, 0, 0, 0, 1, 0, 0, 0, 1);
        public static DMatrix3d Zero => new DMatrix3d();
        public DVector3d RowX => new DVector3d(M00, M01, M02);
        public DVector3d RowY => new DVector3d(M10, M11, M12);
        public DVector3d RowZ => new DVector3d(M20, M21, M22);
        public DVector3d ColumnX => new DVector3d(M00, M10, M20);
        public DVector3d ColumnY => new DVector3d(M01, M11, M21);
        public DVector3d ColumnZ => new DVector3d(M02, M12, M22);
        public static DMatrix3d FromRows(DVector3d x, DVector3d y, DVector3d z) => new DMatrix3d(x.X, x.Y, x.Z, y.X, y.Y, y.Z, z.X, z.Y, z.Z);
        public static DMatrix3d FromColumns(DVector3d x, DVector3d y, DVector3d z) => new DMatrix3d(x.X, y.X, z.X, x.Y, y.Y, z.Y, x.Z, y.Z, z.Z);
        public DMatrix3d Transpose() => new DMatrix3d(M00, M10, M20, M01, M11, M21, M02, M12, M22);
        public static DVector3d operator *(DMatrix3d m, DVector3d v)
            => new DVector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        public static DMatrix3d operator *(DMatrix3d a, DMatrix3d b)
            => FromColumns(a * b.ColumnX, a * b.ColumnY, a * b.ColumnZ);
        /// <summary>True when the rows are unit length and mutually perpendicular.</summary>
        public bool IsOrthogonal()
        {
            const double e = 1e-9;
            return Math.Abs(RowX.Magnitude - 1) < e && Math.Abs(RowY.Magnitude - 1) < e && Math.Abs(RowZ.Magnitude - 1) < e
                && Math.Abs(RowX.DotProduct(RowY)) < e && Math.Abs(RowX.DotProduct(RowZ)) < e && Math.Abs(RowY.DotProduct(RowZ)) < e;
        }
        public static DMatrix3d Scale(double s) => new DMatrix3d(s, 0, 0, 0, s, 0, 0, 0, s);
    }

    public struct DTransform3d
    {
        public DMatrix3d Matrix { get; set; }
        public DVector3d Translation { get; set; }
        public DTransform3d(DMatrix3d matrix) { Matrix = matrix; Translation = new DVector3d(); }
        public DTransform3d(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22)
            : this(new DMatrix3d(m00, m01, m02, m10, m11, m12, m20, m21, m22)) { }
        public DVector3d RowX => Matrix.RowX;
        public DVector3d RowY => Matrix.RowY;
        public DVector3d RowZ => Matrix.RowZ;
        public bool IsIdentity()
        {
            var m = Matrix; var t = Translation;
            return m.M00 == 1 && m.M11 == 1 && m.M22 == 1 && m.M01 == 0 && m.M02 == 0 && m.M10 == 0 && m.M12 == 0 && m.M20 == 0 && m.M21 == 0 && t.X == 0 && t.Y == 0 && t.Z == 0;
        }
        public bool TryInvert(out DTransform3d inverse)
        {
            var m = Matrix;
            double det = m.M00 * (m.M11 * m.M22 - m.M12 * m.M21) - m.M01 * (m.M10 * m.M22 - m.M12 * m.M20) + m.M02 * (m.M10 * m.M21 - m.M11 * m.M20);
            if (Math.Abs(det) < 1e-15) { inverse = Identity; return false; }
            var inv = new DMatrix3d(
                (m.M11 * m.M22 - m.M12 * m.M21) / det, (m.M02 * m.M21 - m.M01 * m.M22) / det, (m.M01 * m.M12 - m.M02 * m.M11) / det,
                (m.M12 * m.M20 - m.M10 * m.M22) / det, (m.M00 * m.M22 - m.M02 * m.M20) / det, (m.M02 * m.M10 - m.M00 * m.M12) / det,
                (m.M10 * m.M21 - m.M11 * m.M20) / det, (m.M01 * m.M20 - m.M00 * m.M21) / det, (m.M00 * m.M11 - m.M01 * m.M10) / det);
            inverse = new DTransform3d(inv, -(inv * Translation));
            return true;
        }
        public void Multiply(out DPoint3d result, DPoint3d p) => result = MultiplyPoint(p);
        public DTransform3d(DMatrix3d matrix, DVector3d translation) { Matrix = matrix; Translation = translation; }
        public static DTransform3d Identity => new DTransform3d(DMatrix3d.Identity);
        public DVector3d ColumnX => Matrix.ColumnX;
        public DVector3d ColumnY => Matrix.ColumnY;
        public DVector3d ColumnZ => Matrix.ColumnZ;
        public DPoint3d MultiplyPoint(double x, double y, double z)
        {
            var v = Matrix * new DVector3d(x, y, z) + Translation;
            return new DPoint3d(v.X, v.Y, v.Z);
        }
        public DPoint3d MultiplyPoint(DPoint3d p) => MultiplyPoint(p.X, p.Y, p.Z);
        public static DPoint3d operator *(DTransform3d t, DPoint3d p) => t.MultiplyPoint(p);
        public static DTransform3d operator *(DTransform3d a, DTransform3d b)
            => new DTransform3d(a.Matrix * b.Matrix, a.Matrix * b.Translation + a.Translation);
        public void MultiplyArray(IList<DPoint3d> outPoints, IEnumerable<DPoint3d> inPoints)
        {
            outPoints.Clear();
            foreach (var p in inPoints) outPoints.Add(MultiplyPoint(p));
        }
        public static DTransform3d FromTranslation(double x, double y, double z) => new DTransform3d(DMatrix3d.Identity, new DVector3d(x, y, z));
    }

    public struct DRay3d
    {
        public DPoint3d Origin { get; set; }
        public DVector3d Direction { get; set; }
        public DRay3d(DPoint3d origin, DVector3d direction) { Origin = origin; Direction = direction; }
    }

    public struct DSegment3d
    {
        public DPoint3d StartPoint { get; set; }
        public DPoint3d EndPoint { get; set; }
        public DSegment3d(DPoint3d a, DPoint3d b) { StartPoint = a; EndPoint = b; }
        public DSegment3d(double x0, double y0, double z0, double x1, double y1, double z1) { StartPoint = new DPoint3d(x0, y0, z0); EndPoint = new DPoint3d(x1, y1, z1); }
    }

    public struct DEllipse3d
    {
        public DPoint3d Center { get; set; }
        public DVector3d Vector0 { get; set; }
        public DVector3d Vector90 { get; set; }
        public Angle StartAngle { get; set; }
        public Angle SweepAngle { get; set; }
        public Angle EndAngle => Angle.FromRadians(StartAngle.Radians + SweepAngle.Radians);
        public DEllipse3d(DPoint3d center, DVector3d v0, DVector3d v90, Angle start, Angle sweep) { Center = center; Vector0 = v0; Vector90 = v90; StartAngle = start; SweepAngle = sweep; }
        public DPoint3d PointAtAngle(Angle a) => Center + Vector0 * Math.Cos(a.Radians) + Vector90 * Math.Sin(a.Radians);
    }

    public class CurvePrimitive
    {
        public enum CurvePrimitiveType { Invalid, Line, LineString, Arc, BsplineCurve, InterpolationCurve, AkimaCurve, PointString, CurveVector, Spiral, PartialCurve }
        readonly CurvePrimitiveType type;
        readonly List<DPoint3d> points;
        readonly DEllipse3d arc;
        CurvePrimitive(CurvePrimitiveType t, List<DPoint3d> p, DEllipse3d a) { type = t; points = p; arc = a; }
        public static CurvePrimitive CreateLine(DSegment3d s) => new CurvePrimitive(CurvePrimitiveType.Line, new List<DPoint3d> { s.StartPoint, s.EndPoint }, default);
        public static CurvePrimitive CreateLineString(IEnumerable<DPoint3d> p) => new CurvePrimitive(CurvePrimitiveType.LineString, p.ToList(), default);
        public static CurvePrimitive CreateArc(DEllipse3d a) => new CurvePrimitive(CurvePrimitiveType.Arc, null, a);
        public CurvePrimitiveType GetCurvePrimitiveType() => type;
        public bool TryGetLine(ref DSegment3d segment)
        {
            if (type != CurvePrimitiveType.Line) return false;
            segment = new DSegment3d(points[0], points[1]);
            return true;
        }
        public bool TryGetLineString(List<DPoint3d> outPoints)
        {
            if (type != CurvePrimitiveType.LineString) return false;
            outPoints.Clear(); outPoints.AddRange(points);
            return true;
        }
        public bool TryGetArc(ref DEllipse3d outArc)
        {
            if (type != CurvePrimitiveType.Arc) return false;
            outArc = arc;
            return true;
        }
        internal IEnumerable<DPoint3d> Points => points ?? Enumerable.Empty<DPoint3d>();
    }

    public class CurveVector : IEnumerable<CurvePrimitive>
    {
        public enum BoundaryType { None, Open, Outer, Inner, ParityRegion, UnionRegion }
        readonly List<CurvePrimitive> items = new List<CurvePrimitive>();
        public BoundaryType Boundary { get; }
        public CurveVector(BoundaryType type) { Boundary = type; }
        public void Add(CurvePrimitive p) => items.Add(p);
        public static CurveVector CreateLinear(IList<DPoint3d> points, BoundaryType type, bool forceXYOrientation)
        {
            var cv = new CurveVector(type);
            var pts = points.ToList();
            if (type != BoundaryType.Open && pts.Count > 0) pts.Add(pts[0]);
            cv.Add(CurvePrimitive.CreateLineString(pts));
            return cv;
        }
        public IEnumerator<CurvePrimitive> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A mesh: points, one-based signed point indices with 0 ending each face, and parameters (UVs).</summary>
    public class PolyfaceHeader
    {
        public IList<DPoint3d> Point { get; set; } = new List<DPoint3d>();
        public IList<int> PointIndex { get; set; } = new List<int>();
        public IList<DPoint2d> Parameter { get; set; } = new List<DPoint2d>();
        public IList<int> ParameterIndex { get; set; } = new List<int>();
        public static PolyfaceHeader CreateVariableSizeIndexed() => new PolyfaceHeader();
        public void AddTriangle(DPoint3d a, DPoint3d b, DPoint3d c)
        {
            int n = Point.Count;
            Point.Add(a); Point.Add(b); Point.Add(c);
            PointIndex.Add(n + 1); PointIndex.Add(n + 2); PointIndex.Add(n + 3); PointIndex.Add(0);
        }
    }

    public class DgnExtrusionDetail
    {
        public CurveVector BaseCurve { get; }
        public DVector3d ExtrusionVector { get; }
        public bool Capped { get; }
        public DgnExtrusionDetail(CurveVector baseCurve, DVector3d extrusionVector, bool capped) { BaseCurve = baseCurve; ExtrusionVector = extrusionVector; Capped = capped; }
    }

    public class SolidPrimitive
    {
        public DgnExtrusionDetail Extrusion { get; private set; }
        public static SolidPrimitive CreateDgnExtrusion(DgnExtrusionDetail detail) => new SolidPrimitive { Extrusion = detail };
        /// <summary>The solid as triangles (an extruded convex outline: caps and side quads).</summary>
        public PolyfaceHeader ToPolyface()
        {
            var pf = new PolyfaceHeader();
            var baseLoop = Extrusion.BaseCurve.SelectMany(c => c.Points).ToList();
            if (baseLoop.Count > 1 && baseLoop[0].Distance(baseLoop[baseLoop.Count - 1]) < 1e-9) baseLoop.RemoveAt(baseLoop.Count - 1);
            var top = baseLoop.Select(p => p + Extrusion.ExtrusionVector).ToList();
            for (int i = 1; i + 1 < baseLoop.Count; i++) { pf.AddTriangle(baseLoop[0], baseLoop[i + 1], baseLoop[i]); pf.AddTriangle(top[0], top[i], top[i + 1]); }
            for (int i = 0; i < baseLoop.Count; i++)
            {
                int j = (i + 1) % baseLoop.Count;
                pf.AddTriangle(baseLoop[i], baseLoop[j], top[j]); pf.AddTriangle(baseLoop[i], top[j], top[i]);
            }
            return pf;
        }
    }

    public class MSBsplineSurface { }

    public class FacetOptions
    {
        public bool VertexColorsRequired { get; set; }
        public bool NormalsRequired { get; set; }
        public bool ParamsRequired { get; set; }
        public int MaxPerFace { get; set; }
        public int CurvedSurfaceMaxPerFace { get; set; }
        public double AngleTolerance { get; set; }
        public double ChordTolerance { get; set; }
    }
}

namespace Bentley.GeometryNET.Structs
{
    /// <summary>The namespace of the geometry value structs; the types live in Bentley.GeometryNET here.</summary>
    internal static class StructsNamespace { }
}
