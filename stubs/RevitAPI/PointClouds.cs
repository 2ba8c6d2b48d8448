// Stand-in for the Revit API (RevitAPI.dll): point clouds, the tessellated shape builder and the IFC door-arc helper.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Autodesk.Revit.DB.PointClouds
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CloudPoint
    {
        public float X;
        public float Y;
        public float Z;
        public int Color;
        public CloudPoint(double x, double y, double z, int color) { X = (float)x; Y = (float)y; Z = (float)z; Color = color; }
        public static implicit operator XYZ(CloudPoint p) => new XYZ(p.X, p.Y, p.Z);
    }
    public partial class PointCloudFilter
    {
        readonly IList<Plane> _planes;
        internal PointCloudFilter(IList<Plane> planes) { _planes = planes; }
        internal bool Test(CloudPoint p) => _planes.All(pl => (new XYZ(p.X, p.Y, p.Z) - pl.Origin).DotProduct(pl.Normal) >= 0);
    }
    public static partial class PointCloudFilterFactory
    {
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes) => new PointCloudFilter(planes);
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes, int exactPlaneCount) => new PointCloudFilter(planes);
    }
    /// <summary>Points copied into unmanaged memory, as Revit hands them to the caller.</summary>
    public sealed partial class PointCollection : IDisposable, IEnumerable<CloudPoint>
    {
        readonly List<CloudPoint> _points;
        IntPtr _buffer;
        internal PointCollection(List<CloudPoint> points) { _points = points; }
        public int Count => _points.Count;
        public IntPtr GetPointBufferPointer()
        {
            if (_buffer == IntPtr.Zero)
            {
                var size = Marshal.SizeOf<CloudPoint>();
                _buffer = Marshal.AllocHGlobal(Math.Max(1, size * _points.Count));
                for (var i = 0; i < _points.Count; i++) Marshal.StructureToPtr(_points[i], _buffer + i * size, false);
            }
            return _buffer;
        }
        public IEnumerator<CloudPoint> GetEnumerator() => _points.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { if (_buffer != IntPtr.Zero) { Marshal.FreeHGlobal(_buffer); _buffer = IntPtr.Zero; } }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.PointClouds;

    public partial class PointCloudType : ElementType
    {
        public PointCloudType(Document document, string name) : base(document) { Name = name; }
    }
    public partial class PointCloudInstance : Instance
    {
        readonly List<CloudPoint> _points;
        public PointCloudInstance(Document document, PointCloudType type, IEnumerable<CloudPoint> points, bool hasColor) : base(document)
        {
            TypeId = type.Id; Name = type.Name; _points = points.ToList(); _hasColor = hasColor;
            Category = document.Settings.Categories.Get(BuiltInCategory.OST_PointClouds);
        }
        readonly bool _hasColor;
        public bool HasColor() => _hasColor;
        public PointCollection GetPoints(PointCloudFilter filter, double averageDistance, int numPoints) =>
            new PointCollection(_points.Select(p => Transform.OfPoint(p)).Select(p => new CloudPoint(p.X, p.Y, p.Z, 0))
                .Zip(_points, (t, o) => new CloudPoint(t.X, t.Y, t.Z, o.Color)).Where(p => filter == null || filter.Test(p)).Take(numPoints).ToList());
    }

    public partial class TessellatedFace
    {
        public TessellatedFace(IList<IList<XYZ>> loops, ElementId materialId) { Loops = loops; MaterialId = materialId; }
        public TessellatedFace(IList<XYZ> loop, ElementId materialId) : this(new List<IList<XYZ>> { loop }, materialId) { }
        internal IList<IList<XYZ>> Loops { get; }
        public ElementId MaterialId { get; }
    }
    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }
    public partial class TessellatedShapeBuilderResult
    {
        readonly IList<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects) { _objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects;
        public bool AreTessellatedShapesBuilt => _objects.Count > 0;
    }
    /// <summary>Builds a mesh from faces given as outer loops: each loop is fanned into triangles.</summary>
    public partial class TessellatedShapeBuilder : IDisposable
    {
        readonly List<TessellatedFace> _faces = new List<TessellatedFace>();
        TessellatedShapeBuilderResult _result;
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        public void OpenConnectedFaceSet(bool isSolid) { }
        public void CloseConnectedFaceSet() { }
        public void AddFace(TessellatedFace face) => _faces.Add(face);
        public void Build()
        {
            var objects = new List<GeometryObject>();
            foreach (var f in _faces)
            {
                var outer = f.Loops.FirstOrDefault();
                if (outer == null || outer.Count < 3) continue;
                var idx = new List<int>();
                for (var i = 1; i < outer.Count - 1; i++) idx.AddRange(new[] { 0, i, i + 1 });
                objects.Add(new Mesh(outer.ToList(), idx) { MaterialElementId = f.MaterialId });
            }
            _result = new TessellatedShapeBuilderResult(objects);
        }
        public TessellatedShapeBuilderResult GetBuildResult() => _result;
        public void Clear() { _faces.Clear(); _result = null; }
        public void Dispose() { }
    }
    public partial class DirectShapeType : ElementType { public DirectShapeType(Document document) : base(document) { } }
    public partial class DirectShape : Element { public DirectShape(Document document) : base(document) { } }
}

namespace Autodesk.Revit.DB.IFC
{
    public static partial class ExporterIFCUtils
    {
        /// <summary>The swing arcs of a door family's plan symbol: the arcs among its symbols' geometry.</summary>
        public static IList<Curve> GetDoor2DArcsFromFamily(Family family) =>
            family == null ? new List<Curve>() :
            family.GetFamilySymbolIds().Select(family.Document.GetElement).Where(s => s?.Geometry != null)
                .SelectMany(s => s.Geometry).OfType<Arc>().Cast<Curve>().ToList();
    }
}
