// Stand-in for the Navisworks API (Autodesk.Navisworks.Api.dll): the 3D math types (points, vectors,
// quaternion rotations, affine transforms, boxes), computed for real.
using System;

namespace Autodesk.Navisworks.Api
{
    public class Vector3D
    {
        public Vector3D() { }
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; } public double Y { get; } public double Z { get; }
        public static Vector3D Zero => new Vector3D();
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSquared => X * X + Y * Y + Z * Z;
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public Vector3D Normalize() { var l = Length; return l == 0 ? this : new Vector3D(X / l, Y / l, Z / l); }
        public double Dot(Vector3D v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3D Cross(Vector3D v) => new Vector3D(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3D Add(Vector3D v) => new Vector3D(X + v.X, Y + v.Y, Z + v.Z);
        public Vector3D Subtract(Vector3D v) => new Vector3D(X - v.X, Y - v.Y, Z - v.Z);
        public Vector3D Multiply(double s) => new Vector3D(X * s, Y * s, Z * s);
        public Vector3D Negate() => new Vector3D(-X, -Y, -Z);
        public Point3D ToPoint3D() => new Point3D(X, Y, Z);
        public static Vector3D operator +(Vector3D a, Vector3D b) => a.Add(b);
        public static Vector3D operator -(Vector3D a, Vector3D b) => a.Subtract(b);
        public static Vector3D operator -(Vector3D a) => a.Negate();
        public static Vector3D operator *(Vector3D a, double s) => a.Multiply(s);
        public static Vector3D operator *(double s, Vector3D a) => a.Multiply(s);
        public static Vector3D operator /(Vector3D a, double s) => a.Multiply(1 / s);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UnitVector3D : Vector3D
    {
        public UnitVector3D(double x, double y, double z) : base(Norm(x, y, z, 0), Norm(x, y, z, 1), Norm(x, y, z, 2)) { }
        public UnitVector3D(Vector3D v) : this(v.X, v.Y, v.Z) { }
        static double Norm(double x, double y, double z, int i)
        {
            var l = Math.Sqrt(x * x + y * y + z * z);
            if (l == 0) return i == 0 ? 1 : 0;
            return (i == 0 ? x : i == 1 ? y : z) / l;
        }
        public new UnitVector3D Negate() => new UnitVector3D(-X, -Y, -Z);
        public static UnitVector3D UnitX => new UnitVector3D(1, 0, 0);
        public static UnitVector3D UnitY => new UnitVector3D(0, 1, 0);
        public static UnitVector3D UnitZ => new UnitVector3D(0, 0, 1);
        public bool TolerantEquals(Vector3D o, double tolerance = 1e-6) => Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance && Math.Abs(Z - o.Z) <= tolerance;
    }

    public class Point3D
    {
        public Point3D() { }
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; } public double Y { get; } public double Z { get; }
        public static Point3D Origin => new Point3D();
        public Point3D Add(Vector3D v) => new Point3D(X + v.X, Y + v.Y, Z + v.Z);
        public Vector3D Subtract(Point3D p) => new Vector3D(X - p.X, Y - p.Y, Z - p.Z);
        public Point3D Subtract(Vector3D v) => new Point3D(X - v.X, Y - v.Y, Z - v.Z);
        public Vector3D ToVector3D() => new Vector3D(X, Y, Z);
        public double DistanceTo(Point3D p) => Subtract(p).Length;
        public static Point3D operator +(Point3D p, Vector3D v) => p.Add(v);
        public static Vector3D operator -(Point3D a, Point3D b) => a.Subtract(b);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Point2D
    {
        public Point2D(double x, double y) { X = x; Y = y; }
        public double X { get; } public double Y { get; }
    }

    /// <summary>A 3x3 matrix, rows by columns (Get(row, column)).</summary>
    public class Matrix3
    {
        readonly double[,] m = new double[3, 3];
        public Matrix3() { m[0, 0] = m[1, 1] = m[2, 2] = 1; }
        public Matrix3(double a00, double a01, double a02, double a10, double a11, double a12, double a20, double a21, double a22)
        {
            m[0, 0] = a00; m[0, 1] = a01; m[0, 2] = a02; m[1, 0] = a10; m[1, 1] = a11; m[1, 2] = a12; m[2, 0] = a20; m[2, 1] = a21; m[2, 2] = a22;
        }
        public double Get(int row, int column) => m[row, column];
        public void Set(int row, int column, double v) => m[row, column] = v;
        public double Determinant =>
            m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        public Matrix3 Multiply(Matrix3 o)
        {
            var r = new Matrix3();
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { double s = 0; for (int k = 0; k < 3; k++) s += m[i, k] * o.m[k, j]; r.m[i, j] = s; }
            return r;
        }
        public Matrix3 Transpose() { var r = new Matrix3(); for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) r.m[i, j] = m[j, i]; return r; }
        public Matrix3 Inverse()
        {
            var d = Determinant; var r = new Matrix3();
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
                {
                    int a = (j + 1) % 3, b = (j + 2) % 3, c = (i + 1) % 3, e = (i + 2) % 3;
                    r.m[i, j] = (m[a, c] * m[b, e] - m[a, e] * m[b, c]) / d;
                }
            return r;
        }
        public Vector3D Apply(Vector3D v) => new Vector3D(
            m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z, m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z, m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z);
        public bool IsIdentity() { for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (Math.Abs(m[i, j] - (i == j ? 1 : 0)) > 1e-12) return false; return true; }
    }

    /// <summary>A rotation as the quaternion A i + B j + C k + D.</summary>
    public class Rotation3D
    {
        public Rotation3D() { D = 1; }
        public Rotation3D(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }
        public Rotation3D(UnitVector3D axis, double angle)
        {
            var s = Math.Sin(angle / 2);
            A = axis.X * s; B = axis.Y * s; C = axis.Z * s; D = Math.Cos(angle / 2);
        }
        /// <summary>The shortest rotation taking from onto to.</summary>
        public Rotation3D(UnitVector3D from, UnitVector3D to)
        {
            var d = from.Dot(to);
            if (d < -1 + 1e-12)
            {
                var axis = Math.Abs(from.X) < 0.9 ? from.Cross(new Vector3D(1, 0, 0)) : from.Cross(new Vector3D(0, 1, 0));
                var u = new UnitVector3D(axis); A = u.X; B = u.Y; C = u.Z; D = 0; return;
            }
            var cr = from.Cross(to);
            var q = new Rotation3D(cr.X, cr.Y, cr.Z, 1 + d).Normalized();
            A = q.A; B = q.B; C = q.C; D = q.D;
        }
        public double A { get; private set; } public double B { get; private set; } public double C { get; private set; } public double D { get; private set; }
        public static Rotation3D Identity => new Rotation3D();
        public bool IsIdentity() => Math.Abs(D) > 1 - 1e-12;
        /// <summary>Same rotation within tolerance (q and -q are the same rotation).</summary>
        public bool TolerantEquals(Rotation3D o, double tolerance = 1e-6) =>
            (Math.Abs(A - o.A) <= tolerance && Math.Abs(B - o.B) <= tolerance && Math.Abs(C - o.C) <= tolerance && Math.Abs(D - o.D) <= tolerance) ||
            (Math.Abs(A + o.A) <= tolerance && Math.Abs(B + o.B) <= tolerance && Math.Abs(C + o.C) <= tolerance && Math.Abs(D + o.D) <= tolerance);
        Rotation3D Normalized() { var l = Math.Sqrt(A * A + B * B + C * C + D * D); return l == 0 ? new Rotation3D() : new Rotation3D(A / l, B / l, C / l, D / l); }
        public void Normalize() { var n = Normalized(); A = n.A; B = n.B; C = n.C; D = n.D; }
        public Rotation3D Invert() => new Rotation3D(-A, -B, -C, D);
        public static Rotation3D Multiply(Rotation3D q, Rotation3D r) => new Rotation3D(
            q.D * r.A + q.A * r.D + q.B * r.C - q.C * r.B,
            q.D * r.B - q.A * r.C + q.B * r.D + q.C * r.A,
            q.D * r.C + q.A * r.B - q.B * r.A + q.C * r.D,
            q.D * r.D - q.A * r.A - q.B * r.B - q.C * r.C);
        public static Rotation3D CreateFromEulerAngles(double x, double y, double z)
        {
            var rx = new Rotation3D(new UnitVector3D(1, 0, 0), x);
            var ry = new Rotation3D(new UnitVector3D(0, 1, 0), y);
            var rz = new Rotation3D(new UnitVector3D(0, 0, 1), z);
            return Multiply(rz, Multiply(ry, rx));
        }
        public AxisAndAngleResult ToAxisAndAngle()
        {
            var n = Normalized();
            var angle = 2 * Math.Acos(Math.Max(-1, Math.Min(1, n.D)));
            var s = Math.Sqrt(1 - n.D * n.D);
            return new AxisAndAngleResult(s < 1e-12 ? new UnitVector3D(1, 0, 0) : new UnitVector3D(n.A / s, n.B / s, n.C / s), angle);
        }
        public Matrix3 ToMatrix()
        {
            var n = Normalized(); double x = n.A, y = n.B, z = n.C, w = n.D;
            return new Matrix3(
                1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w),
                2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w),
                2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y));
        }
        public Vector3D Apply(Vector3D v) => ToMatrix().Apply(v);
        public override string ToString() => $"({A}, {B}, {C}, {D})";
    }

    public class AxisAndAngleResult
    {
        public AxisAndAngleResult(UnitVector3D axis, double angle) { Axis = axis; Angle = angle; }
        public UnitVector3D Axis { get; }
        public double Angle { get; }
    }

    public class Transform3DComponents
    {
        public Rotation3D Rotation { get; set; } = Rotation3D.Identity;
        public Vector3D Scale { get; set; } = new Vector3D(1, 1, 1);
        public Rotation3D ScaleOrientation { get; set; } = Rotation3D.Identity;
        public Vector3D Translation { get; set; } = new Vector3D();
        public Transform3D Combine() => new Transform3D(Rotation.ToMatrix().Multiply(new Matrix3(Scale.X, 0, 0, 0, Scale.Y, 0, 0, 0, Scale.Z)), Translation);
        public override string ToString() => $"Rotation {Rotation}, Scale {Scale}, Translation {Translation}";
    }

    /// <summary>An affine transform: p' = Linear p + Translation.</summary>
    public class Transform3D
    {
        public Transform3D() { Linear = new Matrix3(); Translation = new Vector3D(); }
        public Transform3D(Matrix3 linear, Vector3D translation) { Linear = linear; Translation = translation; }
        public Transform3D(Rotation3D rotation) : this(rotation.ToMatrix(), new Vector3D()) { }
        public Transform3D(Rotation3D rotation, Vector3D translation) : this(rotation.ToMatrix(), translation) { }
        public static Transform3D Identity => new Transform3D();
        public Matrix3 Linear { get; private set; }
        public Vector3D Translation { get; private set; }
        internal void CopyFrom(Transform3D o) { Linear = o.Linear; Translation = o.Translation; }
        public bool IsIdentity() => Linear.IsIdentity() && Translation.IsZero;
        public bool TolerantEquals(Transform3D o, double tolerance = 1e-6)
        {
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) if (Math.Abs(Linear.Get(r, c) - o.Linear.Get(r, c)) > tolerance) return false;
            return Math.Abs(Translation.X - o.Translation.X) <= tolerance && Math.Abs(Translation.Y - o.Translation.Y) <= tolerance && Math.Abs(Translation.Z - o.Translation.Z) <= tolerance;
        }
        public Transform3D Inverse()
        {
            var inv = Linear.Inverse();
            return new Transform3D(inv, inv.Apply(Translation).Negate());
        }
        public static Transform3D Multiply(Transform3D first, Transform3D second) =>
            new Transform3D(second.Linear.Multiply(first.Linear), second.Linear.Apply(first.Translation).Add(second.Translation));
        public Point3D Apply(Point3D p) => Linear.Apply(p.ToVector3D()).Add(Translation).ToPoint3D();
        /// <summary>Splits into rotation, scale and translation (no shear).</summary>
        public Transform3DComponents Factor()
        {
            var c0 = new Vector3D(Linear.Get(0, 0), Linear.Get(1, 0), Linear.Get(2, 0));
            var c1 = new Vector3D(Linear.Get(0, 1), Linear.Get(1, 1), Linear.Get(2, 1));
            var c2 = new Vector3D(Linear.Get(0, 2), Linear.Get(1, 2), Linear.Get(2, 2));
            double sx = c0.Length, sy = c1.Length, sz = c2.Length;
            if (Linear.Determinant < 0) sx = -sx;
            var r = new Matrix3(c0.X / sx, c1.X / sy, c2.X / sz, c0.Y / sx, c1.Y / sy, c2.Y / sz, c0.Z / sx, c1.Z / sy, c2.Z / sz);
            return new Transform3DComponents { Rotation = FromMatrix(r), Scale = new Vector3D(sx, sy, sz), Translation = Translation };
        }
        static Rotation3D FromMatrix(Matrix3 m)
        {
            double t = m.Get(0, 0) + m.Get(1, 1) + m.Get(2, 2);
            if (t > 0)
            {
                var s = Math.Sqrt(t + 1) * 2;
                return new Rotation3D((m.Get(2, 1) - m.Get(1, 2)) / s, (m.Get(0, 2) - m.Get(2, 0)) / s, (m.Get(1, 0) - m.Get(0, 1)) / s, 0.25 * s);
            }
            if (m.Get(0, 0) > m.Get(1, 1) && m.Get(0, 0) > m.Get(2, 2))
            {
                var s = Math.Sqrt(1 + m.Get(0, 0) - m.Get(1, 1) - m.Get(2, 2)) * 2;
                return new Rotation3D(0.25 * s, (m.Get(0, 1) + m.Get(1, 0)) / s, (m.Get(0, 2) + m.Get(2, 0)) / s, (m.Get(2, 1) - m.Get(1, 2)) / s);
            }
            if (m.Get(1, 1) > m.Get(2, 2))
            {
                var s = Math.Sqrt(1 + m.Get(1, 1) - m.Get(0, 0) - m.Get(2, 2)) * 2;
                return new Rotation3D((m.Get(0, 1) + m.Get(1, 0)) / s, 0.25 * s, (m.Get(1, 2) + m.Get(2, 1)) / s, (m.Get(0, 2) - m.Get(2, 0)) / s);
            }
            {
                var s = Math.Sqrt(1 + m.Get(2, 2) - m.Get(0, 0) - m.Get(1, 1)) * 2;
                return new Rotation3D((m.Get(0, 2) + m.Get(2, 0)) / s, (m.Get(1, 2) + m.Get(2, 1)) / s, 0.25 * s, (m.Get(1, 0) - m.Get(0, 1)) / s);
            }
        }
    }

    public class BoundingBox3D
    {
        public BoundingBox3D() { IsEmpty = true; Min = new Point3D(); Max = new Point3D(); }
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty { get; }
        public Point3D Center => new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3D Size => Max.Subtract(Min);
        public double Volume => IsEmpty ? 0 : Size.X * Size.Y * Size.Z;
        public BoundingBox3D Extend(BoundingBox3D o)
        {
            if (o == null || o.IsEmpty) return this;
            if (IsEmpty) return o;
            return new BoundingBox3D(new Point3D(Math.Min(Min.X, o.Min.X), Math.Min(Min.Y, o.Min.Y), Math.Min(Min.Z, o.Min.Z)),
                new Point3D(Math.Max(Max.X, o.Max.X), Math.Max(Max.Y, o.Max.Y), Math.Max(Max.Z, o.Max.Z)));
        }
        public bool Intersects(BoundingBox3D o) => !IsEmpty && !o.IsEmpty &&
            Min.X <= o.Max.X && o.Min.X <= Max.X && Min.Y <= o.Max.Y && o.Min.Y <= Max.Y && Min.Z <= o.Max.Z && o.Min.Z <= Max.Z;
    }
}
