// Stand-in for the Revit API (RevitAPI.dll): CustomExporter walking the in-memory model into an IExportContext,
// the render nodes it hands over, and the appearance assets (Autodesk.Revit.DB.Visual).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public abstract partial class RenderNode { public string NodeName { get; set; } = ""; }
    public partial class ViewNode : RenderNode
    {
        internal ViewNode(View view) { ViewId = view.Id; LevelOfDetail = 8; }
        public ElementId ViewId { get; }
        public int LevelOfDetail { get; }
        public CameraInfo GetCameraInfo() => new CameraInfo();
    }
    public partial class CameraInfo { public bool IsPerspective { get; set; } public double HorizontalExtent { get; set; } public double VerticalExtent { get; set; } }
    public partial class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId) { SymbolId = symbolId; }
        public ElementId SymbolId { get; }
        public string AsUniqueIdentifier() => SymbolId.ToString();
    }
    public partial class InstanceNode : RenderNode
    {
        readonly Transform _t; readonly ElementId _symbol;
        internal InstanceNode(ElementId symbolId, Transform t) { _symbol = symbolId; _t = t; }
        public Transform GetTransform() => _t;
        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(_symbol);
    }
    public partial class LinkNode : RenderNode
    {
        readonly Document _doc; readonly Transform _t; readonly ElementId _symbol;
        internal LinkNode(Document doc, Transform t, ElementId symbol) { _doc = doc; _t = t; _symbol = symbol; }
        public Document GetDocument() => _doc;
        public Transform GetTransform() => _t;
        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(_symbol);
    }
    public partial class FaceNode : RenderNode
    {
        readonly Face _face;
        internal FaceNode(Face face) { _face = face; }
        public Face GetFace() => _face;
    }
    public partial class RPCNode : RenderNode
    {
        readonly Asset _asset; readonly Transform _t;
        internal RPCNode(Asset asset, Transform t) { _asset = asset; _t = t; }
        public Asset GetAsset() => _asset;
        public Transform GetTransform() => _t;
    }
    public partial class LightNode : RenderNode
    {
        public Transform GetTransform() => Transform.Identity;
        public Asset GetAsset() => null;
    }
    public partial class MaterialNode : RenderNode
    {
        internal MaterialNode(Material m)
        {
            MaterialId = m?.Id ?? ElementId.InvalidElementId;
            Color = m?.Color ?? new Color(128, 128, 128);
            Transparency = (m?.Transparency ?? 0) / 100.0;
            Glossiness = m?.Shininess ?? 0;
            Smoothness = m?.Smoothness ?? 0;
            _asset = (m?.Document.GetElement(m.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset();
        }
        readonly Asset _asset;
        public ElementId MaterialId { get; }
        public Color Color { get; }
        public double Transparency { get; }
        public int Glossiness { get; }
        public int Smoothness { get; }
        public bool HasOverriddenAppearance => false;
        public bool IsValidObject => true;
        public Asset GetAppearance() => _asset;
        public Asset GetAppearanceOverride() => null;
    }
    public partial class PolymeshFacet
    {
        internal PolymeshFacet(int a, int b, int c) { V1 = a; V2 = b; V3 = c; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
        public IList<int> GetVertices() => new[] { V1, V2, V3 };
    }
    public partial class PolymeshTopology
    {
        readonly Mesh _mesh;
        internal PolymeshTopology(Mesh mesh) { _mesh = mesh; }
        public int NumberOfPoints => _mesh.Vertices.Count;
        public int NumberOfFacets => _mesh.NumTriangles;
        public int NumberOfNormals => _mesh.NumTriangles;
        public int NumberOfUVs => _mesh.Vertices.Count;
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.OnEachFacet;
        public IList<XYZ> GetPoints() => _mesh.Vertices;
        public XYZ GetPoint(int i) => _mesh.Vertices[i];
        public IList<XYZ> GetNormals() => _mesh.GetNormals();
        public XYZ GetNormal(int i) => _mesh.GetNormals()[i];
        public IList<PolymeshFacet> GetFacets() => Enumerable.Range(0, NumberOfFacets).Select(GetFacet).ToList();
        public PolymeshFacet GetFacet(int i)
        {
            var t = _mesh.get_Triangle(i);
            return new PolymeshFacet((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2));
        }
        public IList<UV> GetUVs() => _mesh.Vertices.Select(p => new UV(p.X, p.Y)).ToList();
        public UV GetUV(int i) => new UV(_mesh.Vertices[i].X, _mesh.Vertices[i].Y);
    }

    /// <summary>Walks a 3D view of the in-memory model into an export context, the way Revit's exporter does.</summary>
    public partial class CustomExporter : IDisposable
    {
        readonly Document _doc; readonly IExportContext _ctx;
        public CustomExporter(Document document, IExportContext context) { _doc = document; _ctx = context; }
        public bool IncludeGeometricObjects { get; set; } = true;
        public bool ShouldStopOnError { get; set; } = true;
        public static bool IsRenderingSupported() => true;
        public void Export(View view)
        {
            if (!_ctx.Start()) return;
            try
            {
                if (_ctx.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
                    WalkDocument(_doc, view, Transform.Identity);
                _ctx.OnViewEnd(view.Id);
            }
            finally { _ctx.Finish(); }
        }
        public void Export(IList<ElementId> viewIds) { foreach (var id in viewIds) Export((View)_doc.GetElement(id)); }

        void WalkDocument(Document doc, View view, Transform transform)
        {
            foreach (var e in new FilteredElementCollector(doc, doc == _doc ? view.Id : ElementId.InvalidElementId).WhereElementIsNotElementType())
            {
                if (_ctx.IsCanceled()) return;
                if (e is RevitLinkInstance link)
                {
                    var linked = link.GetLinkDocument();
                    if (linked == null) continue;
                    var node = new LinkNode(linked, transform * link.GetTransform(), link.TypeId);
                    if (_ctx.OnLinkBegin(node) == RenderNodeAction.Proceed) WalkDocument(linked, view, node.GetTransform());
                    _ctx.OnLinkEnd(node);
                    continue;
                }
                if (e.Geometry == null) continue;
                if (_ctx.OnElementBegin(e.Id) == RenderNodeAction.Proceed) WalkGeometry(e.Geometry, doc);
                _ctx.OnElementEnd(e.Id);
            }
        }
        void WalkGeometry(IEnumerable<GeometryObject> geometry, Document doc)
        {
            foreach (var g in geometry)
            {
                switch (g)
                {
                    case GeometryInstance gi:
                        var node = new InstanceNode(gi.Symbol?.Id ?? ElementId.InvalidElementId, gi.Transform);
                        if (_ctx.OnInstanceBegin(node) == RenderNodeAction.Proceed) WalkGeometry(gi.GetSymbolGeometry(), doc);
                        _ctx.OnInstanceEnd(node);
                        break;
                    case Solid s:
                        foreach (Face f in s.Faces) WalkFace(f, doc);
                        break;
                    case Face f:
                        WalkFace(f, doc);
                        break;
                    case Mesh m:
                        _ctx.OnMaterial(new MaterialNode(doc.GetElement(m.MaterialElementId) as Material));
                        _ctx.OnPolymesh(new PolymeshTopology(m));
                        break;
                }
            }
        }
        void WalkFace(Face f, Document doc)
        {
            var fn = new FaceNode(f);
            if (_ctx.OnFaceBegin(fn) == RenderNodeAction.Proceed)
            {
                _ctx.OnMaterial(new MaterialNode(doc.GetElement(f.MaterialElementId) as Material));
                _ctx.OnPolymesh(new PolymeshTopology(f.Triangulate()));
            }
            _ctx.OnFaceEnd(fn);
        }
        public void Dispose() { }
    }

    public partial class AppearanceAssetElement : Element
    {
        readonly Asset _asset;
        public AppearanceAssetElement(Document document, string name, Asset asset) : base(document) { Name = name; _asset = asset; }
        public Asset GetRenderingAsset() => _asset;
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance = 4, Structural, Thermal, Content }
    public enum AssetPropertyType
    {
        APT_Unknown, APT_Boolean, APT_Enum, APT_Integer, APT_Float, APT_Double1, APT_Double2, APT_Double3, APT_Double4,
        APT_Double44, APT_String, APT_Time, APT_Distance, APT_Asset, APT_Reference, APT_Int64, APT_UInt64, APT_List,
        APT_FloatArray, APT_Properties, APT_DoubleArray2d, APT_DoubleArray3d, APT_DoubleArray4d,
    }
    public partial class AssetProperty
    {
        readonly List<AssetProperty> _connected = new List<AssetProperty>();
        public AssetProperty(string name, AssetPropertyType type) { Name = name; Type = type; }
        public string Name { get; }
        public AssetPropertyType Type { get; }
        public bool IsReadOnly { get; set; }
        public int NumberOfConnectedProperties => _connected.Count;
        public AssetProperty GetConnectedProperty(int i) => _connected[i];
        public IList<AssetProperty> GetAllConnectedProperties() => _connected;
        public void AddConnectedAsset(AssetProperty p) => _connected.Add(p);
        public Asset GetSingleConnectedAsset() => _connected.OfType<Asset>().FirstOrDefault();
    }
    public partial class AssetProperties : AssetProperty
    {
        readonly List<AssetProperty> _props = new List<AssetProperty>();
        public AssetProperties(string name, AssetPropertyType type = AssetPropertyType.APT_Properties) : base(name, type) { }
        public int Size => _props.Count;
        public AssetProperty Get(int i) => _props[i];
        public AssetProperty FindByName(string name) => _props.FirstOrDefault(p => p.Name == name);
        public AssetProperty this[int i] => _props[i];
        public AssetProperty this[string name] => FindByName(name);
        public void Add(AssetProperty p) => _props.Add(p);
    }
    public partial class Asset : AssetProperties
    {
        public Asset(string name, string libraryName = "") : base(name, AssetPropertyType.APT_Asset) { LibraryName = libraryName; }
        public string LibraryName { get; }
        public string Title { get; set; }
        public AssetType AssetType { get; set; } = AssetType.Appearance;
    }
    public partial class AssetPropertyString : AssetProperty { public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.APT_String) { Value = value; } public string Value { get; set; } }
    public partial class AssetPropertyInteger : AssetProperty { public AssetPropertyInteger(string name, int value) : base(name, AssetPropertyType.APT_Integer) { Value = value; } public int Value { get; set; } }
    public partial class AssetPropertyBoolean : AssetProperty { public AssetPropertyBoolean(string name, bool value) : base(name, AssetPropertyType.APT_Boolean) { Value = value; } public bool Value { get; set; } }
    public partial class AssetPropertyDouble : AssetProperty { public AssetPropertyDouble(string name, double value) : base(name, AssetPropertyType.APT_Double1) { Value = value; } public double Value { get; set; } }
    public partial class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name, double value) : base(name, AssetPropertyType.APT_Distance) { Value = value; }
        public double Value { get; set; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Feet;
    }
    public partial class AssetPropertyDoubleArray2d : AssetProperty
    {
        public AssetPropertyDoubleArray2d(string name, double u, double v) : base(name, AssetPropertyType.APT_DoubleArray2d) { Value = new DoubleArray { u, v }; }
        public DoubleArray Value { get; }
    }
    public partial class AssetPropertyDoubleArray4d : AssetProperty
    {
        readonly double[] _v;
        public AssetPropertyDoubleArray4d(string name, double a, double b, double c, double d) : base(name, AssetPropertyType.APT_DoubleArray4d) { _v = new[] { a, b, c, d }; }
        public IList<double> GetValueAsDoubles() => _v;
        public Color GetValueAsColor() => new Color((byte)(_v[0] * 255), (byte)(_v[1] * 255), (byte)(_v[2] * 255));
    }
    public partial class DoubleArray : List<double> { public int Size => Count; public double get_Item(int i) => this[i]; }
    public partial class AssetPropertyList : AssetProperty
    {
        readonly List<AssetProperty> _items = new List<AssetProperty>();
        public AssetPropertyList(string name) : base(name, AssetPropertyType.APT_List) { }
        public IList<AssetProperty> GetValue() => _items;
    }
    public partial class AssetPropertyReference : AssetProperty { public AssetPropertyReference(string name) : base(name, AssetPropertyType.APT_Reference) { } }
}
