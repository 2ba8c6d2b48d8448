// Stand-in for the Revit API (RevitAPI.dll, RevitAPIUI.dll): further members the plug-in calls on views, sheets,
// geometry, links, failures, formatting and the UI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IDisposable
    {
        public FilteredElementCollector OwnedByView(ElementId viewId) { _items = _items.Where(e => e.OwnerViewId == viewId).ToList(); return this; }
        public void Dispose() { }
    }
    public partial class BoundingBoxUV : IDisposable { public void Dispose() { } }
    public partial class ModelPath : IDisposable
    {
        public string CentralServerPath => ServerPath ? Path : "";
        public void Dispose() { }
    }
    public partial class OpenOptions : IDisposable { public void Dispose() { } }
    public partial class WorksetConfiguration : IDisposable { public void Dispose() { } }

    public partial class ElementId
    {
        public int Compare(ElementId other) => CompareTo(other);
    }

    public partial class UV
    {
        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator *(UV a, double v) => new UV(a.U * v, a.V * v);
        public static UV operator /(UV a, double v) => new UV(a.U / v, a.V / v);
    }

    public partial class Transform
    {
        public Transform ScaleBasisAndOrigin(double scale) =>
            new Transform(this) { Origin = Origin * scale, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };
    }

    public partial class Outline
    {
        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.X <= MaximumPoint.X + tolerance && p.Y >= MinimumPoint.Y - tolerance
            && p.Y <= MaximumPoint.Y + tolerance && p.Z >= MinimumPoint.Z - tolerance && p.Z <= MaximumPoint.Z + tolerance;
    }

    public partial class CurveLoop
    {
        /// <summary>By the signed area of the loop's points projected on the plane normal to <paramref name="normal"/>.</summary>
        public bool IsCounterclockwise(XYZ normal)
        {
            var pts = this.SelectMany(c => c.Tessellate()).ToList();
            var sum = XYZ.Zero;
            for (var i = 0; i < pts.Count; i++) sum = sum + pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
            return sum.DotProduct(normal) > 0;
        }
    }

    public partial class Edge
    {
        public Edge(Curve curve) { _curve = curve; }
        readonly Curve _curve;
        public Curve AsCurve() => _curve;
    }
    public partial class EdgeArray
    {
        public EdgeArray(IEnumerable<Edge> edges) { _items = edges.ToList(); }
        readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public Edge get_Item(int i) => _items[i];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public class EdgeArrayArray : IEnumerable
    {
        readonly List<EdgeArray> _items;
        public EdgeArrayArray(IEnumerable<EdgeArray> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public EdgeArray get_Item(int i) => _items[i];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public abstract class Surface { }
    public class CylindricalSurface : Surface
    {
        internal CylindricalSurface(XYZ origin, XYZ axis, XYZ xDir, double radius)
        {
            Origin = origin; Axis = axis; XDir = xDir; YDir = axis.CrossProduct(xDir); Radius = radius;
        }
        public XYZ Origin { get; }
        public XYZ Axis { get; }
        public XYZ XDir { get; }
        public XYZ YDir { get; }
        public double Radius { get; }
    }
    public partial class CylindricalFace
    {
        /// <summary>The two circles bounding the cylinder's side, each as one arc edge.</summary>
        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var x = get_Radius(0).Normalize();
                var y = Axis.CrossProduct(x);
                var pts = Triangulate().Vertices;
                var h = pts.Count == 0 ? 0 : pts.Max(p => (p - Origin).DotProduct(Axis));
                return new EdgeArrayArray(new[] { 0.0, h }.Select(z =>
                    new EdgeArray(new[] { new Edge(Arc.Create(Origin + Axis * z, Radius, 0, 2 * Math.PI, x, y)) })));
            }
        }
        public bool OrientationMatchesSurfaceOrientation => true;
        public Surface GetSurface() => new CylindricalSurface(Origin, Axis, get_Radius(0).Normalize(), Radius);
    }

    public partial class View
    {
        public string ViewTemplateName => (Document.GetElement(ViewTemplateId) as View)?.Name;
        public bool HasViewDiscipline() => ViewType != ViewType.ThreeD && ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;
        public bool HasViewTransforms() => ViewType != ViewType.ThreeD && ViewType != ViewType.Schedule;
        public bool AreGraphicsOverridesAllowed() => ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;
        public bool CanModifyDisplayStyle() => ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);
        public static ViewCropRegionShapeManager GetCropRegionShapeManagerForReferenceCallout(Document document, ElementId callout) =>
            new ViewCropRegionShapeManager(document.GetElement(callout) as View);
        /// <summary>The viewers (section, callout, elevation marks) placed in this view that point at other views.</summary>
        public IList<ElementId> GetReferenceSections() => Viewers(ViewType.Section);
        public IList<ElementId> GetReferenceCallouts() => Viewers(ViewType.Detail);
        public IList<ElementId> GetReferenceElevations() => Viewers(ViewType.Elevation);
        IList<ElementId> Viewers(ViewType type) => Document.Elements.OfType<Viewer>().Where(v => v.OwnerViewId == Id && v.TargetType == type).Select(v => v.Id).ToList();
        public ICollection<ElementId> GetOrderedFilters() => Filters.ToList();
        public bool GetIsFilterEnabled(ElementId id) => Filters.Contains(id);
        public OverrideGraphicSettings GetFilterOverrides(ElementId id) => GetElementOverrides(id);
        public OverrideGraphicSettings GetCategoryOverrides(ElementId id) => GetElementOverrides(id);
        public RevitLinkGraphicsSettings GetLinkOverrides(ElementId linkId) => LinkOverrides.TryGetValue(linkId, out var s) ? s : null;
        public void SetLinkOverrides(ElementId linkId, RevitLinkGraphicsSettings s) => LinkOverrides[linkId] = s;
        internal readonly Dictionary<ElementId, RevitLinkGraphicsSettings> LinkOverrides = new Dictionary<ElementId, RevitLinkGraphicsSettings>();
    }
    /// <summary>A section, callout or elevation mark drawn in a view.</summary>
    public class Viewer : Element
    {
        public Viewer(Document document, View owner, View target) : base(document)
        {
            OwnerViewId = owner.Id; ViewSpecific = true; TargetType = target.ViewType; Name = target.Name;
            Category = document.Settings.Categories.Get(BuiltInCategory.OST_Viewers);
        }
        internal ViewType TargetType { get; }
    }
    public class ViewCropRegionShapeManager
    {
        readonly View _view;
        internal ViewCropRegionShapeManager(View view) { _view = view; }
        public bool CanHaveShape => true;
        public bool ShapeSet => false;
        public bool Split => false;
        public bool IsSplitHorizontally => false;
        public bool IsSplitVertically => false;
        public IList<CurveLoop> GetCropShape()
        {
            var b = _view?.CropBox;
            if (b == null) return new List<CurveLoop>();
            var t = b.Transform;
            var p = new[] { new XYZ(b.Min.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Max.Y, 0), new XYZ(b.Min.X, b.Max.Y, 0) }.Select(t.OfPoint).ToList();
            return new List<CurveLoop> { CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList()) };
        }
    }
    public enum LinkVisibility { ByHostView, ByLinkView, Custom }
    public class RevitLinkGraphicsSettings
    {
        public LinkVisibility LinkVisibilityType { get; set; } = LinkVisibility.ByHostView;
        public ElementId LinkedViewId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class View3D
    {
    }

    public partial class ViewSheet
    {
        public string GetRevisionNumberOnSheet(ElementId revisionId) => (Document.GetElement(revisionId) as Revision)?.RevisionNumber ?? "";
        public string GetRevisionCloudNumberOnSheet(ElementId cloudId) => "";
    }
    public class Revision : Element
    {
        public Revision(Document document, string number) : base(document) { RevisionNumber = number; }
        public string RevisionNumber { get; set; }
        public string Description { get; set; } = "";
        public string RevisionDate { get; set; } = "";
        public int SequenceNumber { get; set; }
    }

    public enum ViewFamily { Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, LoadsReport, PressureLossReport, PanelSchedule, GraphicalColumnSchedule, StructuralPlan, FloorPlan, CeilingPlan, AreaPlan, Elevation, Section, Detail, Drafting, Legend, Sheet }
    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, string name, ViewFamily family) : base(document) { Name = name; ViewFamily = family; }
        public ViewFamily ViewFamily { get; }
    }

    public enum DatumEnds { End0, End1 }
    public abstract class DatumPlane : Element
    {
        protected DatumPlane(Document document) : base(document) { }
        public bool IsBubbleVisibleInView(DatumEnds end, View view) => !IsHidden(view);
        public bool CanBeVisibleInView(View view) => view.ViewType != ViewType.ThreeD;
    }

    public partial class OverrideGraphicSettings
    {
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) { IsSurfaceForegroundPatternVisible = v; return this; }
    }

    public partial class Category
    {
        readonly HashSet<ElementId> _hiddenIn = new HashSet<ElementId>();
        public bool get_Visible(View view) => !view.HiddenIds.Contains(Id);
        public void set_Visible(View view, bool visible) { if (visible) view.HiddenIds.Remove(Id); else view.HiddenIds.Add(Id); }
    }

    public partial class ElevationMarker { public int MaximumViewCount => 4; }

    public partial class Part
    {
        public bool Excluded { get; set; }
        public ICollection<LinkElementId> GetSourceElementIds() => SourceIds.Select(id => new LinkElementId(id)).ToList();
        public List<ElementId> SourceIds { get; } = new List<ElementId>();
    }
    public static class PartUtils
    {
        public static bool HasAssociatedParts(Document document, ElementId id) =>
            document.Elements.OfType<Part>().Any(p => p.SourceIds.Contains(id));
        public static bool AreElementsValidForCreateParts(Document document, ICollection<ElementId> ids) => true;
    }

    public partial class ColorFillSchemeEntry
    {
        public object Value { get; set; }
        public int GetIntegerValue() => Value is int i ? i : 0;
        public double GetDoubleValue() => Value is double d ? d : 0;
        public ElementId GetElementIdValue() => Value as ElementId ?? ElementId.InvalidElementId;
        public StorageType StorageType => Value switch { int _ => StorageType.Integer, double _ => StorageType.Double, ElementId _ => StorageType.ElementId, _ => StorageType.String };
    }

    public partial class FailuresAccessor
    {
        public void DeleteElements(IList<ElementId> ids) { }
    }
    public partial class FailureMessageAccessor
    {
        public ICollection<ElementId> GetFailingElementIds() => FailingIds;
        internal List<ElementId> FailingIds { get; } = new List<ElementId>();
    }

    public partial class PDFExportOptions
    {
        IList<TableCellCombinedParameterData> _naming = new List<TableCellCombinedParameterData>();
        public void SetNamingRule(IList<TableCellCombinedParameterData> rule) => _naming = rule;
        public IList<TableCellCombinedParameterData> GetNamingRule() => _naming;
    }
    public class TableCellCombinedParameterData
    {
        public static TableCellCombinedParameterData Create() => new TableCellCombinedParameterData();
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public ElementId ParamId { get; set; } = ElementId.InvalidElementId;
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Separator { get; set; } = "";
        public string SampleValue { get; set; } = "";
    }

    public partial class Document
    {
        public void ReloadLatest(ReloadLatestOptions options) { }
    }

    public static class ExportUtils
    {
        /// <summary>A stable GUID for an element: derived from its UniqueId, as Revit's export ids are.</summary>
        public static Guid GetExportId(Document document, ElementId id)
        {
            var uid = document.GetElement(id)?.UniqueId ?? id.ToString();
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uid)));
        }
    }

    public static class UnitFormatUtils
    {
        /// <summary>Formats a value in internal units (feet) in the document's display unit for the spec.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            var unit = units.GetFormatOptions(specTypeId).GetUnitTypeId();
            var power = specTypeId?.TypeId.Contains("area") == true ? 2 : specTypeId?.TypeId.Contains("volume") == true ? 3 : 1;
            var v = UnitUtils.IsMeasurableSpec(specTypeId) && !(specTypeId?.TypeId.Contains("angle") ?? false)
                ? value / Math.Pow(UnitUtils.ConvertToInternalUnits(1, unit), power) : value;
            var suffix = forEditing || !UnitUtils.IsMeasurableSpec(specTypeId) ? "" : unit.TypeId.Contains("millimeters") ? (power == 1 ? " mm" : power == 2 ? " mm²" : " mm³") : unit.TypeId.Contains("meters") ? " m" : "'";
            return v.ToString("0.###", CultureInfo.InvariantCulture) + suffix;
        }
    }

    public class FilterElement : Element
    {
        protected FilterElement(Document document, string name) : base(document) { Name = name; }
        public static bool IsNameUnique(Document document, string name) => !document.Elements.OfType<FilterElement>().Any(f => f.Name == name)
            && ParameterFilterElement.IsNameUnique(document, name);
    }
    public class SelectionFilterElement : FilterElement
    {
        readonly HashSet<ElementId> _ids = new HashSet<ElementId>();
        SelectionFilterElement(Document document, string name) : base(document, name) { }
        public static SelectionFilterElement Create(Document document, string name) => new SelectionFilterElement(document, name);
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids.Clear(); foreach (var i in ids) _ids.Add(i); }
        public void AddSet(ICollection<ElementId> ids) { foreach (var i in ids) _ids.Add(i); }
        public void Clear() => _ids.Clear();
        public bool Contains(ElementId id) => _ids.Contains(id);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room { public GeometryElement ClosedShell => Geometry; }
}
namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space { public GeometryElement ClosedShell => Geometry; }
}

namespace Autodesk.Revit.UI
{
    public enum UITheme { Light, Dark }
    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
    public partial class UIApplication
    {
        /// <summary>The add-ins the session has started (the host adds each one it starts).</summary>
        public IList<IExternalApplication> LoadedApplications { get; } = new List<IExternalApplication>();
        public List<RibbonPanel> GetRibbonPanels(string tabName) => Controlled.GetRibbonPanels(tabName);
    }
}

namespace Autodesk.Revit.UI.Macros
{
    public enum UIDocumentMacroOptions { AllowRun, DisableRun, AskToRun }
    public static class UIMacroManager
    {
        public static UIDocumentMacroOptions Options { get; private set; } = UIDocumentMacroOptions.AskToRun;
        public static void SetUIDocumentMacroSecurityOptions(UIApplication application, UIDocumentMacroOptions options) => Options = options;
    }
}
