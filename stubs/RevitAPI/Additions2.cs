// Stand-in for the Revit API (RevitAPI.dll): more element kinds the plug-in tests for (assemblies, fabrication parts,
// host objects, curve elements, colour fill schemes, image views) and the ray caster.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class HostObject : Element { public HostObject(Document document) : base(document) { } }
    public partial class Wall : HostObject { }
    public partial class Floor : HostObject { }
    public class AssemblyInstance : Element { public AssemblyInstance(Document document) : base(document) { } }
    public class FabricationPart : Element { public FabricationPart(Document document) : base(document) { } }
    public class PartMaker : Element { public PartMaker(Document document) : base(document) { } }
    public class ImageView : View { public ImageView(Document document, string name) : base(document, ViewType.Rendering, name) { } }

    public class CurveElement : Element
    {
        public CurveElement(Document document, Curve curve) : base(document) { GeometryCurve = curve; }
        public Curve GeometryCurve { get; set; }
        public Element LineStyle { get; set; }
    }

    public class PolyLine : GeometryObject
    {
        readonly IList<XYZ> _points;
        PolyLine(IList<XYZ> points) { _points = points; }
        public static PolyLine Create(IList<XYZ> points) => new PolyLine(points.ToList());
        public IList<XYZ> GetCoordinates() => _points;
        public int NumberOfCoordinates => _points.Count;
    }

    public class AreaScheme : Element { public AreaScheme(Document document, string name) : base(document) { Name = name; } }
    public partial class Area
    {
        public AreaScheme AreaScheme { get; set; }
    }
    public class ColorFillScheme : Element
    {
        readonly List<ColorFillSchemeEntry> _entries = new List<ColorFillSchemeEntry>();
        public ColorFillScheme(Document document, ElementId categoryId, AreaScheme scheme, ElementId parameter) : base(document)
        {
            CategoryId = categoryId; AreaSchemeId = scheme?.Id ?? ElementId.InvalidElementId; ParameterDefinition = parameter;
            Category = document.Settings.Categories.Get(BuiltInCategory.OST_ColorFillSchema);
        }
        public ElementId CategoryId { get; }
        public ElementId AreaSchemeId { get; }
        public ElementId ParameterDefinition { get; set; }
        public IList<ColorFillSchemeEntry> GetEntries() => _entries;
        public void AddEntry(ColorFillSchemeEntry e) => _entries.Add(e);
    }

    public enum FindReferenceTarget { Element, Mesh, Edge, Curve, Face, All }
    public class ReferenceWithContext
    {
        readonly Reference _ref;
        internal ReferenceWithContext(Reference r, double proximity) { _ref = r; Proximity = proximity; }
        public Reference GetReference() => _ref;
        public double Proximity { get; }
    }
    /// <summary>Casts a ray against the bounding boxes of the elements visible in a 3D view.</summary>
    public class ReferenceIntersector
    {
        readonly View3D _view;
        public ReferenceIntersector(View3D view) { _view = view; }
        public FindReferenceTarget TargetType { get; set; } = FindReferenceTarget.Element;
        public bool FindReferencesInRevitLinks { get; set; }
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            ReferenceWithContext best = null;
            foreach (var e in new FilteredElementCollector(_view.Document, _view.Id).WhereElementIsNotElementType())
            {
                var b = e.get_BoundingBox(_view);
                if (b == null) continue;
                var t = Hit(b, origin, direction);
                if (t == null || (best != null && best.Proximity <= t.Value)) continue;
                best = new ReferenceWithContext(new Reference(e) { GlobalPoint = origin + direction * t.Value }, t.Value);
            }
            return best;
        }
        /// <summary>The slab test: distance along the ray to the box, or null when it misses.</summary>
        static double? Hit(BoundingBoxXYZ b, XYZ o, XYZ d)
        {
            double tmin = 0, tmax = double.MaxValue;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (o[i] < b.Min[i] || o[i] > b.Max[i]) return null; continue; }
                var t1 = (b.Min[i] - o[i]) / d[i]; var t2 = (b.Max[i] - o[i]) / d[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2)); tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            return tmin <= tmax ? tmin : (double?)null;
        }
    }
}
