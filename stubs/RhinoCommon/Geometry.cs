// Stand-in for RhinoCommon's Rhino.Geometry (RhinoCommon.dll): points, vectors, transforms, planes and the
// geometry the Rhino plug-in meshes (meshes, breps made of planar faces, extrusions holding their mesh).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }

    public struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Point3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
    }

    public struct Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public bool Unitize()
        {
            var l = Length;
            if (l == 0) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        /// <summary>Applies the 3x3 part of the transform (a vector has no position, so no translation).</summary>
        public void Transform(Transform t)
        {
            double x = X, y = Y, z = Z;
            X = t.M00 * x + t.M01 * y + t.M02 * z;
            Y = t.M10 * x + t.M11 * y + t.M12 * z;
            Z = t.M20 * x + t.M21 * y + t.M22 * z;
        }

        /// <summary>1 when parallel, -1 when anti-parallel, 0 otherwise (within one degree).</summary>
        public int IsParallelTo(Vector3d other) => IsParallelTo(other, Math.PI / 180.0);

        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double la = Length, lb = other.Length;
            if (la == 0 || lb == 0) return 0;
            double cos = (this * other) / (la * lb), limit = Math.Cos(angleTolerance);
            return cos >= limit ? 1 : cos <= -limit ? -1 : 0;
        }
    }

    /// <summary>A 4x4 row-major matrix; the translation is in the fourth column.</summary>
    public struct Transform
    {
        public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
        public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
        public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
        public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; }

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public double this[int row, int column]
        {
            get => ToArray()[row * 4 + column];
            set { var a = ToArray(); a[row * 4 + column] = value; this = FromArray(a); }
        }

        double[] ToArray() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

        static Transform FromArray(double[] a) => new Transform
        {
            M00 = a[0], M01 = a[1], M02 = a[2], M03 = a[3], M10 = a[4], M11 = a[5], M12 = a[6], M13 = a[7],
            M20 = a[8], M21 = a[9], M22 = a[10], M23 = a[11], M30 = a[12], M31 = a[13], M32 = a[14], M33 = a[15],
        };

        /// <summary>Gauss-Jordan inversion with partial pivoting; false (and a zero matrix) when singular.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = ToArray();
            var inv = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[pivot * 4 + c])) pivot = r;
                if (Math.Abs(a[pivot * 4 + c]) < 1e-14) { inverseTransform = new Transform(); return false; }
                if (pivot != c)
                    for (int k = 0; k < 4; k++)
                    {
                        (a[c * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[c * 4 + k]);
                        (inv[c * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[c * 4 + k]);
                    }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            inverseTransform = FromArray(inv);
            return true;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        /// <summary>A plane through the origin with the (unitized) normal as its z axis; x and y complete a right-handed frame.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal; z.Unitize();
            var helper = Math.Abs(z.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            var x = Vector3d.CrossProduct(helper, z); x.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            Origin = origin; XAxis = x; YAxis = y; ZAxis = z;
        }


        /// <summary>Signed distance from the plane to the point, positive on the normal's side.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * Normal;
    }

    public struct ComponentIndex
    {
        public int ComponentIndexType { get; set; }
        public int Index { get; set; }
        public static ComponentIndex Unset => new ComponentIndex { ComponentIndexType = 0, Index = -1 };
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
    }

    public abstract class GeometryBase
    {
        /// <summary>A whole object (not a sub-object) has the unset component index.</summary>
        public ComponentIndex ComponentIndex() => Geometry.ComponentIndex.Unset;
    }

    public struct MeshFace
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
    }

    public class Mesh : GeometryBase
    {
        public Collections.MeshVertexList Vertices { get; } = new Collections.MeshVertexList();
        public Collections.MeshFaceList Faces { get; } = new Collections.MeshFaceList();
        public Collections.MeshTextureCoordinateList TextureCoordinates { get; } = new Collections.MeshTextureCoordinateList();

        public BoundingBox GetBoundingBox(bool accurate)
        {
            if (Vertices.Count == 0) return BoundingBox.Empty;
            var pts = Vertices.ToPoint3dArray();
            return new BoundingBox(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
    }

    public class BrepFace
    {
        private readonly Mesh mesh;
        internal BrepFace(Mesh mesh) { this.mesh = mesh; }

        /// <summary>The face's mesh of the given kind; every kind is the face's own triangles or quad here.</summary>
        public Mesh GetMesh(MeshType meshType) => mesh;
    }

    public class Brep : GeometryBase
    {
        public Collections.BrepFaceList Faces { get; } = new Collections.BrepFaceList();

        /// <summary>A brep of planar faces, one per mesh face (trimmedTriangles as in Rhino: triangles stay triangles).</summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            var brep = new Brep();
            var pts = mesh.Vertices.ToPoint3dArray();
            foreach (var f in mesh.Faces)
            {
                var m = new Mesh();
                var corners = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                foreach (var i in corners)
                {
                    m.Vertices.Add(pts[i].X, pts[i].Y, pts[i].Z);
                    if (mesh.TextureCoordinates.Count > i)
                        m.TextureCoordinates.Add(mesh.TextureCoordinates[i].X, mesh.TextureCoordinates[i].Y);
                }
                if (f.IsTriangle) m.Faces.AddFace(0, 1, 2); else m.Faces.AddFace(0, 1, 2, 3);
                brep.Faces.Add(new BrepFace(m));
            }
            return brep;
        }
    }

    public class Extrusion : GeometryBase
    {
        private readonly Mesh mesh;
        public Extrusion() { }

        /// <summary>A straight extrusion of a closed planar polygon along +z by height, with its caps.</summary>
        public static Extrusion CreateFromPolygon(IList<Point3d> profile, double height)
        {
            var m = new Mesh();
            int n = profile.Count;
            foreach (var p in profile) m.Vertices.Add(p.X, p.Y, p.Z);
            foreach (var p in profile) m.Vertices.Add(p.X, p.Y, p.Z + height);
            for (int i = 0; i < n; i++)
                m.Faces.AddFace(i, (i + 1) % n, n + (i + 1) % n, n + i);
            for (int i = 1; i + 1 < n; i++)
            {
                m.Faces.AddFace(0, i + 1, i);
                m.Faces.AddFace(n, n + i, n + i + 1);
            }
            return new Extrusion(m);
        }

        private Extrusion(Mesh mesh) { this.mesh = mesh; }
        public Mesh GetMesh(MeshType meshType) => mesh;
    }

    public class ClippingPlaneSurface : GeometryBase
    {
        public Plane Plane { get; set; }
        public ClippingPlaneSurface(Plane plane) { Plane = plane; }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        private readonly List<Point3f> points = new List<Point3f>();
        public int Count => points.Count;
        public Point3f this[int index] => points[index];
        public int Add(double x, double y, double z) { points.Add(new Point3f((float)x, (float)y, (float)z)); return points.Count - 1; }
        public Point3d[] ToPoint3dArray() => points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly List<MeshFace> faces = new List<MeshFace>();
        public int Count => faces.Count;
        public MeshFace this[int index] => faces[index];
        public int AddFace(int a, int b, int c) { faces.Add(new MeshFace(a, b, c)); return faces.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { faces.Add(new MeshFace(a, b, c, d)); return faces.Count - 1; }
        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTextureCoordinateList
    {
        private readonly List<Point2f> uvs = new List<Point2f>();
        public int Count => uvs.Count;
        public Point2f this[int index] => uvs[index];
        public int Add(double s, double t) { uvs.Add(new Point2f((float)s, (float)t)); return uvs.Count - 1; }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> faces = new List<BrepFace>();
        public int Count => faces.Count;
        public BrepFace this[int index] => faces[index];
        internal void Add(BrepFace face) => faces.Add(face);
        public IEnumerator<BrepFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
