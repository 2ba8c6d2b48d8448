// Stand-in for the Revit API (RevitAPI.dll): points, transforms, boxes and the geometry an element gives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l == 0 ? this : this / l; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Multiply(double v) => this * v;
        public XYZ Divide(double v) => this / v;
        public XYZ Negate() => -this;
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) < tolerance;
        public double AngleTo(XYZ o) => Math.Acos(Math.Max(-1, Math.Min(1, Normalize().DotProduct(o.Normalize()))));
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double v) => new XYZ(a.X * v, a.Y * v, a.Z * v);
        public static XYZ operator *(double v, XYZ a) => a * v;
        public static XYZ operator /(XYZ a, double v) => new XYZ(a.X / v, a.Y / v, a.Z / v);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public partial class Transform : IDisposable
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        Transform() { }
        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };
        public static Transform CreateTranslation(XYZ v) { var t = Identity; t.Origin = v; return t; }
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            axis = axis.Normalize();
            XYZ Rot(XYZ v) => v * Math.Cos(angle) + axis.CrossProduct(v) * Math.Sin(angle) + axis * axis.DotProduct(v) * (1 - Math.Cos(angle));
            var t = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public double Scale => BasisX.GetLength();
        public bool IsIdentity => IsTranslation && Origin.IsZeroLength();
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsConformal => true;
        public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
        public double Determinant => BasisX.CrossProduct(BasisY).DotProduct(BasisZ);
        public XYZ get_Basis(int i) => i == 0 ? BasisX : i == 1 ? BasisY : BasisZ;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Multiply(Transform right) => this * right;
        public static Transform operator *(Transform l, Transform r) => new Transform
        {
            Origin = l.OfPoint(r.Origin), BasisX = l.OfVector(r.BasisX), BasisY = l.OfVector(r.BasisY), BasisZ = l.OfVector(r.BasisZ),
        };
        public Transform Inverse
        {
            get
            {
                // Rows of the inverse of the 3x3 part, by the adjugate.
                var d = Determinant;
                var r0 = BasisY.CrossProduct(BasisZ) / d;
                var r1 = BasisZ.CrossProduct(BasisX) / d;
                var r2 = BasisX.CrossProduct(BasisY) / d;
                var t = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
        public bool AlmostEqual(Transform o) => Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) && BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);
        public void Dispose() { }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool IsSet { get; set; } = true;
        public bool get_MinEnabled(int dim) => Enabled;
        public bool get_MaxEnabled(int dim) => Enabled;
        public void set_MinEnabled(int dim, bool on) => Enabled = on;
        public void set_MaxEnabled(int dim, bool on) => Enabled = on;
        public XYZ get_Bounds(int i) => i == 0 ? Min : Max;
    }
    public partial class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = new UV();
        public UV Max { get; set; } = new UV();
    }
    public partial class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X;
    }

    public partial class Plane : GeometryObject
    {
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane { Normal = normal, Origin = origin };
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
        public XYZ XVec => Normal.IsAlmostEqualTo(XYZ.BasisZ) || Normal.IsAlmostEqualTo(-XYZ.BasisZ) ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(Normal).Normalize();
        public XYZ YVec => Normal.CrossProduct(XVec);
    }

    public enum GraphicsStyleType { Projection, Cut }
    public partial class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public bool IsElementGeometry { get; set; } = true;
        public Visibility Visibility { get; set; } = Visibility.Visible;
        public int Id { get; set; }
    }
    public enum Visibility { Invisible = 0, Visible = 1 }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public int Count => _objects.Count;
        public Material MaterialElement { get; set; }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public GeometryElement GetTransformed(Transform t) => new GeometryElement(_objects.Select(o => o is Solid s ? s.Transformed(t) : o));
        public BoundingBoxXYZ GetBoundingBox()
        {
            var pts = _objects.OfType<Solid>().SelectMany(s => s.Points).ToList();
            if (pts.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)),
            };
        }
    }

    public partial class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform, Element symbol = null)
        {
            SymbolGeometry = symbolGeometry; Transform = transform; Symbol = symbol;
        }
        GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public Element Symbol { get; }
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetSymbolGeometry(Transform t) => SymbolGeometry.GetTransformed(t);
        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform t) => SymbolGeometry.GetTransformed(t * Transform);
        public GeometryElement SymbolGeometryElement => SymbolGeometry;
    }

    /// <summary>A triangle mesh: the only solid the in-memory model holds.</summary>
    public partial class Mesh : GeometryObject
    {
        public Mesh(IList<XYZ> vertices, IList<int> triangleIndices) { Vertices = vertices; Indices = triangleIndices; }
        public IList<XYZ> Vertices { get; }
        internal IList<int> Indices { get; }
        public int NumTriangles => Indices.Count / 3;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public MeshTriangle get_Triangle(int i) => new MeshTriangle(this, i);
        public Mesh get_Transformed(Transform t) => new Mesh(Vertices.Select(t.OfPoint).ToList(), Indices) { MaterialElementId = MaterialElementId };
        public IList<XYZ> GetNormals() => Enumerable.Range(0, NumTriangles).Select(i => get_Triangle(i).Normal).ToList();
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.OnEachFacet;
    }
    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }
    public partial class MeshTriangle
    {
        readonly Mesh _m; readonly int _i;
        internal MeshTriangle(Mesh m, int i) { _m = m; _i = i; }
        public XYZ get_Vertex(int k) => _m.Vertices[_m.Indices[_i * 3 + k]];
        public uint get_Index(int k) => (uint)_m.Indices[_i * 3 + k];
        internal XYZ Normal => (get_Vertex(1) - get_Vertex(0)).CrossProduct(get_Vertex(2) - get_Vertex(0)).Normalize();
    }

    public partial class Face : GeometryObject
    {
        public Face(Mesh mesh) { _mesh = mesh; }
        readonly Mesh _mesh;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public double Area => Enumerable.Range(0, _mesh.NumTriangles).Sum(i =>
        {
            var t = _mesh.get_Triangle(i);
            return (t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0)).GetLength() / 2;
        });
        public bool IsTwoSided { get; set; }
        public Mesh Triangulate() => _mesh;
        public Mesh Triangulate(double levelOfDetail) => _mesh;
        public XYZ ComputeNormal(UV point) => _mesh.NumTriangles > 0 ? _mesh.get_Triangle(0).Normal : XYZ.BasisZ;
        public BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, 1, 1);
        public XYZ Evaluate(UV uv) => _mesh.Vertices.FirstOrDefault() ?? XYZ.Zero;
        internal Face Transformed(Transform t) => new Face(_mesh.get_Transformed(t)) { MaterialElementId = MaterialElementId };
        internal IEnumerable<XYZ> Points => _mesh.Vertices;
    }
    public partial class PlanarFace : Face
    {
        public PlanarFace(Mesh mesh) : base(mesh) { }
        public XYZ FaceNormal => ComputeNormal(null);
        public XYZ Origin => Evaluate(null);
    }
    public partial class CylindricalFace : Face
    {
        public CylindricalFace(Mesh mesh, XYZ origin, XYZ axis, double radius) : base(mesh) { Origin = origin; Axis = axis; Radius = radius; }
        public XYZ Origin { get; }
        public XYZ Axis { get; }
        public double Radius { get; }
        public XYZ get_Radius(int i) => (i == 0 ? Axis.CrossProduct(XYZ.BasisZ.IsAlmostEqualTo(Axis) ? XYZ.BasisX : XYZ.BasisZ) : Axis) * Radius;
    }

    public partial class FaceArray : IEnumerable
    {
        internal readonly List<Face> Items;
        public FaceArray(IEnumerable<Face> faces) { Items = faces.ToList(); }
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Face get_Item(int i) => Items[i];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public FaceArray Faces { get; }
        public EdgeArray Edges { get; } = new EdgeArray(new Edge[0]);
        public double Volume { get; set; }
        public double SurfaceArea => Faces.Items.Sum(f => f.Area);
        public XYZ ComputeCentroid()
        {
            var pts = Points.ToList();
            return pts.Count == 0 ? XYZ.Zero : new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        }
        public BoundingBoxXYZ GetBoundingBox() => new GeometryElement(new[] { this }).GetBoundingBox();
        internal IEnumerable<XYZ> Points => Faces.Items.SelectMany(f => f.Points);
        internal Solid Transformed(Transform t) => new Solid(Faces.Items.Select(f => f.Transformed(t))) { Volume = Volume };
    }
    public partial class Edge : GeometryObject { }
    public partial class EdgeArray : IEnumerable
    {
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract IList<XYZ> Tessellate();
        public XYZ GetEndPoint(int i) { var t = Tessellate(); return i == 0 ? t[0] : t[t.Count - 1]; }
        public abstract double Length { get; }
        public bool IsBound { get; set; } = true;
        public abstract Curve CreateTransformed(Transform t);
        public double ApproximateLength => Length;
    }
    public partial class Line : Curve
    {
        XYZ _a, _b;
        public static Line CreateBound(XYZ a, XYZ b) => new Line { _a = a, _b = b };
        public static Line CreateUnbound(XYZ origin, XYZ dir) => new Line { _a = origin, _b = origin + dir, IsBound = false };
        public XYZ Origin => _a;
        public XYZ Direction => (_b - _a).Normalize();
        public override double Length => _a.DistanceTo(_b);
        public override IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
        public override Curve CreateTransformed(Transform t) => CreateBound(t.OfPoint(_a), t.OfPoint(_b));
    }
    public partial class Arc : Curve
    {
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc { Center = center, Radius = radius, _s = startAngle, _e = endAngle, XDirection = xAxis, YDirection = yAxis, Normal = xAxis.CrossProduct(yAxis) };
        double _s, _e;
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        public override double Length => Radius * Math.Abs(_e - _s);
        public override IList<XYZ> Tessellate()
        {
            const int n = 16;
            return Enumerable.Range(0, n + 1).Select(i => _s + (_e - _s) * i / n)
                .Select(a => Center + XDirection * (Radius * Math.Cos(a)) + YDirection * (Radius * Math.Sin(a))).ToList();
        }
        public override Curve CreateTransformed(Transform t) =>
            Create(t.OfPoint(Center), Radius, _s, _e, t.OfVector(XDirection), t.OfVector(YDirection));
    }
    public partial class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> _curves = new List<Curve>();
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l._curves.AddRange(curves); return l; }
        public void Append(Curve c) => _curves.Add(c);
        public int NumberOfCurves() => _curves.Count;
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    public abstract partial class Location { }
    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }
    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
    }
}
