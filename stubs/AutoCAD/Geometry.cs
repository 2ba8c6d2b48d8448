// Stand-in for Autodesk.AutoCAD.Geometry (AutoCAD .NET API): points, vectors, matrices and the
// collections of them, with real arithmetic.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public sealed class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-10, 1e-10);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double DistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public Point3d Convert3d() => new Point3d(X, Y, 0);
        public double[] ToArray() => new[] { X, Y };
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool IsEqualTo(Point2d p) => DistanceTo(p) <= Tolerance.Global.EqualPoint;
        public override bool Equals(object obj) => obj is Point2d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public override string ToString() => $"({X},{Y})";
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle => Math.Atan2(Y, X) < 0 ? Math.Atan2(Y, X) + 2 * Math.PI : Math.Atan2(Y, X);
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public static Vector2d operator *(Vector2d v, double s) => new Vector2d(v.X * s, v.Y * s);
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public override string ToString() => $"({X},{Y})";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) { X = xyz[0]; Y = xyz[1]; Z = xyz.Length > 2 ? xyz[2] : 0; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point2d Convert2d(Plane plane) => new Point2d(X, Y);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point3d MultiplyBy(double s) => new Point3d(X * s, Y * s, Z * s);
        public Point3d DivideBy(double s) => new Point3d(X / s, Y / s, Z / s);
        public double[] ToArray() => new[] { X, Y, Z };
        public bool IsEqualTo(Point3d p) => DistanceTo(p) <= Tolerance.Global.EqualPoint;
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static Point3d operator *(double s, Point3d p) => p.MultiplyBy(s);
        public static Point3d operator *(Point3d p, double s) => p.MultiplyBy(s);
        public static Point3d operator /(Point3d p, double s) => p.DivideBy(s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 961);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] xyz) { X = xyz[0]; Y = xyz[1]; Z = xyz.Length > 2 ? xyz[2] : 0; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public double GetAngleTo(Vector3d v) => Math.Acos(Math.Max(-1, Math.Min(1, GetNormal().DotProduct(v.GetNormal()))));
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 0.015625 && Math.Abs(Y) < 0.015625 ? new Vector3d(Z, 0, -X) : new Vector3d(-Y, X, 0);
        public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= Tolerance.Global.EqualVector * Length * v.Length;
        public bool IsEqualTo(Vector3d v) => (this - v).Length <= Tolerance.Global.EqualVector;
        public Vector3d TransformBy(Matrix3d m) => m.ApplyVector(this);
        public Vector3d MultiplyBy(double s) => new Vector3d(X * s, Y * s, Z * s);
        public Vector3d DivideBy(double s) => new Vector3d(X / s, Y / s, Z / s);
        public Vector3d Add(Vector3d v) => this + v;
        public Vector3d Subtract(Vector3d v) => this - v;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d v, double s) => v.MultiplyBy(s);
        public static Vector3d operator *(double s, Vector3d v) => v.MultiplyBy(s);
        public static Vector3d operator /(Vector3d v, double s) => v.DivideBy(s);
        public static Vector3d operator *(Matrix3d m, Vector3d v) => m.ApplyVector(v);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3d v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 961);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Scale3d
    {
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; Xaxis = xAxis; Yaxis = yAxis; Zaxis = xAxis.CrossProduct(yAxis);
        }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>A 4x4 transformation matrix, row-major; points are column vectors.</summary>
    public struct Matrix3d
    {
        private readonly double[] m_e;
        public Matrix3d(double[] data) { if (data.Length != 16) throw new ArgumentException("16 values"); m_e = (double[])data.Clone(); }
        private double[] E => m_e ?? IdentityData;
        private static double[] IdentityData => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(IdentityData);
        public double this[int row, int col] => E[row * 4 + col];
        public double ElementAt(int row, int col) => this[row, col];
        public double[] ToArray() => (double[])E.Clone();
        public bool IsIdentity { get { var e = E; var i = IdentityData; for (int k = 0; k < 16; k++) if (Math.Abs(e[k] - i[k]) > 1e-12) return false; return true; } }
        public Vector3d Translation => new Vector3d(this[0, 3], this[1, 3], this[2, 3]);
        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(new Point3d(this[0, 3], this[1, 3], this[2, 3]), new Vector3d(this[0, 0], this[1, 0], this[2, 0]), new Vector3d(this[0, 1], this[1, 1], this[2, 1]));
        public double GetScale() => new Vector3d(this[0, 0], this[1, 0], this[2, 0]).Length;

        internal Point3d Apply(Point3d p)
        {
            var e = E;
            double x = e[0] * p.X + e[1] * p.Y + e[2] * p.Z + e[3];
            double y = e[4] * p.X + e[5] * p.Y + e[6] * p.Z + e[7];
            double z = e[8] * p.X + e[9] * p.Y + e[10] * p.Z + e[11];
            double w = e[12] * p.X + e[13] * p.Y + e[14] * p.Z + e[15];
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }
        internal Vector3d ApplyVector(Vector3d v)
        {
            var e = E;
            return new Vector3d(e[0] * v.X + e[1] * v.Y + e[2] * v.Z, e[4] * v.X + e[5] * v.Y + e[6] * v.Z, e[8] * v.X + e[9] * v.Y + e[10] * v.Z);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16]; var x = a.E; var y = b.E;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j]; r[i * 4 + j] = s; }
            return new Matrix3d(r);
        }
        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;
        public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;

        public Matrix3d Transpose()
        {
            var r = new double[16]; var e = E;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[j * 4 + i] = e[i * 4 + j];
            return new Matrix3d(r);
        }

        public Matrix3d Inverse()
        {
            var a = ToArray(); var inv = IdentityData;
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "singular matrix");
                for (int k = 0; k < 4; k++) { double t = a[c * 4 + k]; a[c * 4 + k] = a[p * 4 + k]; a[p * 4 + k] = t; t = inv[c * 4 + k]; inv[c * 4 + k] = inv[p * 4 + k]; inv[p * 4 + k] = t; }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r * 4 + c]; for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; } }
            }
            return new Matrix3d(inv);
        }

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double s, Point3d center)
            => Displacement(center.GetAsVector()) * new Matrix3d(new double[] { s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1 }) * Displacement(-center.GetAsVector());
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var n = axis.GetNormal(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[] {
                t*n.X*n.X + c,     t*n.X*n.Y - s*n.Z, t*n.X*n.Z + s*n.Y, 0,
                t*n.X*n.Y + s*n.Z, t*n.Y*n.Y + c,     t*n.Y*n.Z - s*n.X, 0,
                t*n.X*n.Z - s*n.Y, t*n.Y*n.Z + s*n.X, t*n.Z*n.Z + c,     0,
                0, 0, 0, 1 });
            return Displacement(center.GetAsVector()) * r * Displacement(-center.GetAsVector());
        }
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ, Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
            => CoordSys(toOrigin, toX, toY, toZ) * CoordSys(fromOrigin, fromX, fromY, fromZ).Inverse();
        private static Matrix3d CoordSys(Point3d o, Vector3d x, Vector3d y, Vector3d z)
            => new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            // Arbitrary axis algorithm, as for entity normals.
            var x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(z) : Vector3d.ZAxis.CrossProduct(z)).GetNormal();
            var y = z.CrossProduct(x).GetNormal();
            return CoordSys(Point3d.Origin, x, y, z);
        }
        public static Matrix3d PlaneToWorld(Plane plane) => Displacement(plane.PointOnPlane.GetAsVector()) * PlaneToWorld(plane.Normal);
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();
        public override string ToString() => string.Join(",", E);
    }

    public struct Matrix2d
    {
        private readonly double[] m_e;
        public Matrix2d(double[] data) { m_e = (double[])data.Clone(); }
        public static Matrix2d Identity => new Matrix2d(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 });
        public double this[int row, int col] => (m_e ?? Identity.m_e)[row * 3 + col];
    }

    public class Plane
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
    }

    public abstract class Entity3d : ICloneable
    {
        public virtual object Clone() => MemberwiseClone();
    }
    public abstract class Curve3d : Entity3d { }
    public abstract class Entity2d : ICloneable
    {
        public virtual object Clone() => MemberwiseClone();
    }
    public abstract class Curve2d : Entity2d { }

    public class LineSegment3d : Curve3d
    {
        public LineSegment3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public double Length => StartPoint.DistanceTo(EndPoint);
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }
    public class Point2dCollection : List<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] points) : base(points) { }
    }
    public class Vector3dCollection : List<Vector3d>
    {
        public Vector3dCollection() { }
        public Vector3dCollection(Vector3d[] v) : base(v) { }
    }
    public class IntegerCollection : List<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(values) { }
    }
    public class DoubleCollection : List<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
    }
    public class Curve2dCollection : List<Curve2d> { }
}
