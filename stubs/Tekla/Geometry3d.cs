// Stand-in for Tekla.Structures.Geometry3d (Tekla Open API): points, vectors, matrices and planes with real arithmetic.
using System;

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public const double EPSILON_SQUARED = 1e-6;
        public double X, Y, Z;
        public Point() { }
        public Point(double x, double y, double z = 0) { X = x; Y = y; Z = z; }
        public Point(Point p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static bool AreEqual(Point a, Point b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz < EPSILON_SQUARED;
        }
        public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point a, Point b) => AreEqual(a, b);
        public static bool operator !=(Point a, Point b) => !AreEqual(a, b);
        public override bool Equals(object o) => o is Point p && AreEqual(this, p);
        public override int GetHashCode() => Math.Round(X, 3).GetHashCode() ^ (Math.Round(Y, 3).GetHashCode() * 397) ^ (Math.Round(Z, 3).GetHashCode() * 7919);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Vector : Point
    {
        public Vector() { }
        public Vector(double x, double y, double z) : base(x, y, z) { }
        public Vector(Point p) : base(p) { }
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double Normalize() { double l = GetLength(); if (l > 0) { X /= l; Y /= l; Z /= l; } return l; }
        public double Normalize(double length) { double l = GetLength(); if (l > 0) { X = X / l * length; Y = Y / l * length; Z = Z / l * length; } return l; }
        public Vector GetNormal() { var v = new Vector(this); v.Normalize(); return v; }
        public Vector Cross(Vector v) => new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double Dot(Vector v) => X * v.X + Y * v.Y + Z * v.Z;
        public static Vector operator *(Vector v, double k) => new Vector(v.X * k, v.Y * k, v.Z * k);
        public static Vector operator *(double k, Vector v) => v * k;
    }

    /// <summary>A 4x3 transformation matrix (rows 0-2 the basis, row 3 the translation), as in Tekla.</summary>
    public class Matrix
    {
        readonly double[,] m = new double[4, 3];
        public Matrix() { m[0, 0] = m[1, 1] = m[2, 2] = 1; }
        public double this[int row, int column] { get => m[row, column]; set => m[row, column] = value; }
        public Matrix GetTranspose()
        {
            var t = new Matrix();
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) t[r, c] = m[c, r];
            // the translation of the inverse of an orthonormal matrix
            for (int c = 0; c < 3; c++) t[3, c] = -(m[3, 0] * t[0, c] + m[3, 1] * t[1, c] + m[3, 2] * t[2, c]);
            return t;
        }
        public Point Transform(Point p) => new Point(
            p.X * m[0, 0] + p.Y * m[1, 0] + p.Z * m[2, 0] + m[3, 0],
            p.X * m[0, 1] + p.Y * m[1, 1] + p.Z * m[2, 1] + m[3, 1],
            p.X * m[0, 2] + p.Y * m[1, 2] + p.Z * m[2, 2] + m[3, 2]);
        public static Point operator *(Matrix a, Point p) => a.Transform(p);
        public static Matrix operator *(Matrix a, Matrix b)
        {
            var r = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + (i == 3 ? b[3, j] : 0);
            return r;
        }
    }

    public class CoordinateSystem
    {
        public Point Origin = new Point();
        public Vector AxisX = new Vector(1, 0, 0);
        public Vector AxisY = new Vector(0, 1, 0);
        public CoordinateSystem() { }
        public CoordinateSystem(Point origin, Vector axisX, Vector axisY) { Origin = origin; AxisX = axisX; AxisY = axisY; }
    }

    public class AABB
    {
        public Point MinPoint = new Point(), MaxPoint = new Point();
        public AABB() { }
        public AABB(Point min, Point max) { MinPoint = min; MaxPoint = max; }
    }
}
