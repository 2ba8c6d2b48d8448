// Stand-in for the Revit API (RevitAPI.dll): views, sheets, viewports, levels, grids, materials and the other element kinds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        public View(Document document, ViewType viewType, string name) : base(document)
        {
            ViewType = viewType; Name = name;
            Category = document.Settings.Categories.Get(BuiltInCategory.OST_Views);
            Scale = 100;
        }
        public ViewType ViewType { get; }
        /// <summary>The name as the window title shows it: "Floor Plan: Level 1".</summary>
        public string Title => (ViewType == ViewType.DrawingSheet ? "Sheet" : ViewType == ViewType.ThreeD ? "3D View" : ViewType.ToString()) + ": " + Name;
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public int Scale { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ ViewDirection { get; set; } = -XYZ.BasisZ;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public Level GenLevel { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV(0, 0, 1, 1);
        public PartsVisibility PartsVisibility { get; set; } = PartsVisibility.ShowPartsAndOriginal;
        internal readonly HashSet<ElementId> HiddenIds = new HashSet<ElementId>();
        internal readonly Dictionary<ElementId, OverrideGraphicSettings> Overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        internal readonly List<ElementId> Filters = new List<ElementId>();
        public bool IsTemporaryHideIsolateActive() => _tempHidden.Count > 0;
        readonly HashSet<ElementId> _tempHidden = new HashSet<ElementId>();
        public void HideElements(ICollection<ElementId> ids) { foreach (var id in ids) HiddenIds.Add(id); }
        public void UnhideElements(ICollection<ElementId> ids) { foreach (var id in ids) HiddenIds.Remove(id); }
        public void HideElementsTemporary(ICollection<ElementId> ids) { foreach (var id in ids) _tempHidden.Add(id); }
        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            foreach (var e in Document.Elements.Where(e => !ids.Contains(e.Id))) _tempHidden.Add(e.Id);
        }
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => _tempHidden.Clear();
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => _tempHidden.Count > 0;
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) => Overrides[id] = o;
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => Overrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        public ICollection<ElementId> GetFilters() => Filters.ToList();
        public void AddFilter(ElementId id) { if (!Filters.Contains(id)) Filters.Add(id); }
        public void RemoveFilter(ElementId id) => Filters.Remove(id);
        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings o) => Overrides[id] = o;
        public void SetFilterVisibility(ElementId id, bool visible) { if (visible) HiddenIds.Remove(id); else HiddenIds.Add(id); }
        public bool GetFilterVisibility(ElementId id) => !HiddenIds.Contains(id);
        public bool GetCategoryHidden(ElementId id) => HiddenIds.Contains(id);
        public void SetCategoryHidden(ElementId id, bool hide) { if (hide) HiddenIds.Add(id); else HiddenIds.Remove(id); }
        public bool CanCategoryBeHidden(ElementId id) => true;
        public IList<ElementId> GetDependentViewIds() => new List<ElementId>();
        public ElementId GetPrimaryViewId() => ElementId.InvalidElementId;
        public bool IsCallout { get; set; }
        public bool IsAssemblyView { get; set; }
        public void ConvertToIndependent() { }
        public TemporaryViewModes TemporaryViewModes { get; } = new TemporaryViewModes();
        /// <summary>One region covering the whole crop box, projected by the view's own axes.</summary>
        public IList<TransformWithBoundary> GetModelToProjectionTransforms()
        {
            var t = Transform.Identity;
            t.BasisX = new XYZ(RightDirection.X, UpDirection.X, ViewDirection.X);
            t.BasisY = new XYZ(RightDirection.Y, UpDirection.Y, ViewDirection.Y);
            t.BasisZ = new XYZ(RightDirection.Z, UpDirection.Z, ViewDirection.Z);
            t.Origin = -t.OfVector(Origin);
            return new List<TransformWithBoundary> { new TransformWithBoundary(t, null) };
        }
    }
    public partial class TransformWithBoundary
    {
        readonly Transform _t; readonly CurveLoop _boundary;
        internal TransformWithBoundary(Transform t, CurveLoop boundary) { _t = t; _boundary = boundary; }
        public Transform GetModelToProjectionTransform() => _t;
        public CurveLoop GetBoundary() => _boundary;
    }
    public enum PartsVisibility { ShowPartsOnly, ShowOriginalOnly, ShowPartsAndOriginal }
    public enum TemporaryViewMode { RevealHiddenElements, TemporaryHideIsolate, WorksharingDisplay, RevealConstraints }
    public partial class TemporaryViewModes
    {
        public bool IsModeActive(TemporaryViewMode mode) => false;
        public void DeactivateAllModes() { }
    }

    public partial class ViewPlan : View
    {
        public ViewPlan(Document document, string name, Level level) : base(document, ViewType.FloorPlan, name) { GenLevel = level; }
        public PlanViewRange GetViewRange() => new PlanViewRange();
    }
    public partial class PlanViewRange
    {
        public ElementId GetLevelId(PlanViewPlane plane) => ElementId.InvalidElementId;
        public double GetOffset(PlanViewPlane plane) => 0;
    }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }
    public partial class ViewSection : View
    {
        public ViewSection(Document document, string name) : base(document, ViewType.Section, name) { }
    }
    public partial class ViewDrafting : View
    {
        public ViewDrafting(Document document, string name) : base(document, ViewType.DraftingView, name) { }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D : View
    {
        ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(10, 10, 10), XYZ.BasisZ, new XYZ(-1, -1, -1).Normalize());
        BoundingBoxXYZ _sectionBox;
        public View3D(Document document, string name) : base(document, ViewType.ThreeD, name) { }
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => new View3D(document, "{3D}");
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => new View3D(document, "3D View") { IsPerspective = true };
        public bool IsPerspective { get; set; }
        public bool IsLocked { get; set; }
        public bool IsSectionBoxActive { get => _sectionBox != null; set { if (!value) _sectionBox = null; } }
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D o) => _orientation = o;
        public ViewOrientation3D GetSavedOrientation() => _orientation;
        public BoundingBoxXYZ GetSectionBox() => _sectionBox ?? new BoundingBoxXYZ();
        public void SetSectionBox(BoundingBoxXYZ box) => _sectionBox = box;
        public void SaveOrientationAndLock() => IsLocked = true;
        public void Unlock() => IsLocked = false;
        public bool CanBeLocked() => true;
    }

    public partial class ViewSheet : View
    {
        public ViewSheet(Document document, string number, string name) : base(document, ViewType.DrawingSheet, name)
        {
            Category = document.Settings.Categories.Get(BuiltInCategory.OST_Sheets);
            SheetNumber = number;
            AddParameter("Sheet Number", number, BuiltInParameter.SHEET_NUMBER);
            AddParameter("Sheet Name", name, BuiltInParameter.SHEET_NAME);
        }
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId) => new ViewSheet(document, "", "Unnamed");
        public string SheetNumber { get; set; }
        public bool IsPlaceholder { get; set; }
        public ICollection<ElementId> GetAllViewports() =>
            Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
        public IList<ElementId> GetAllRevisionIds() => new List<ElementId>();
        public ElementId GetCurrentRevision() => ElementId.InvalidElementId;
        public ICollection<ElementId> GetAdditionalRevisionIds() => new List<ElementId>();
    }

    public partial class Viewport : Element
    {
        public Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ center) : base(document)
        {
            SheetId = sheetId; ViewId = viewId; _center = center;
            OwnerViewId = sheetId; ViewSpecific = true;
        }
        public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point) => new Viewport(document, sheetId, viewId, point);
        public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId) =>
            !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);
        XYZ _center;
        public ElementId SheetId { get; }
        public ElementId ViewId { get; }
        public ViewportRotation Rotation { get; set; } = ViewportRotation.None;
        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ c) => _center = c;
        public Outline GetBoxOutline()
        {
            var v = Document.GetElement(ViewId) as View;
            var w = v == null ? 1 : (v.Outline.Max.U - v.Outline.Min.U) / 2;
            var h = v == null ? 1 : (v.Outline.Max.V - v.Outline.Min.V) / 2;
            return new Outline(new XYZ(_center.X - w, _center.Y - h, 0), new XYZ(_center.X + w, _center.Y + h, 0));
        }
        public Outline GetLabelOutline() => GetBoxOutline();
        public Transform GetProjectionToSheetTransform() => Transform.CreateTranslation(_center);
        public ElementId GetTypeIdOrInvalid() => TypeId;
    }
    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public partial class ViewSet : IEnumerable
    {
        readonly List<View> _views = new List<View>();
        public ViewSet() { }
        internal ViewSet(IEnumerable<View> views) { _views.AddRange(views); }
        public int Size => _views.Count;
        public bool IsEmpty => _views.Count == 0;
        public bool Insert(View v) { if (_views.Contains(v)) return false; _views.Add(v); return true; }
        public bool Contains(View v) => _views.Contains(v);
        public void Erase(View v) => _views.Remove(v);
        public void Clear() => _views.Clear();
        public IEnumerator GetEnumerator() => _views.GetEnumerator();
        public ViewSetIterator ForwardIterator() => new ViewSetIterator(_views);
    }
    public partial class ViewSetIterator : IEnumerator
    {
        readonly List<View> _items; int _i = -1;
        internal ViewSetIterator(List<View> items) { _items = items; }
        public object Current => _items[_i];
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
    }

    public partial class ElementSet : IEnumerable
    {
        readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element e) { if (_items.Contains(e)) return false; _items.Add(e); return true; }
        public bool Contains(Element e) => _items.Contains(e);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Level : DatumPlane
    {
        public Level(Document document, string name, double elevation) : base(document)
        {
            Name = name; Elevation = elevation; ProjectElevation = elevation;
            Category = document.Settings.Categories.Get(BuiltInCategory.OST_Levels);
        }
        public double Elevation { get; set; }
        public double ProjectElevation { get; set; }
        public static Level Create(Document document, double elevation) => new Level(document, "Level", elevation);
    }

    public partial class Grid : DatumPlane
    {
        public Grid(Document document, string name, Curve curve) : base(document)
        {
            Name = name; Curve = curve; Category = document.Settings.Categories.Get(BuiltInCategory.OST_Grids);
        }
        public Curve Curve { get; }
        public bool IsCurved => Curve is not Line;
    }

    public partial class Phase : Element
    {
        public Phase(Document document, string name) : base(document) { Name = name; document.Phases.Insert(this); }
    }
    public partial class PhaseArray : IEnumerable
    {
        readonly List<Phase> _items = new List<Phase>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Phase get_Item(int i) => _items[i];
        public void Insert(Phase p) => _items.Add(p);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public partial class PhaseFilter : Element
    {
        public PhaseFilter(Document document, string name) : base(document) { Name = name; }
        public ElementOnPhaseStatus GetPhaseStatusPresentation(ElementOnPhaseStatus status) => status;
    }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        public static Color InvalidColorValue => new Color(0, 0, 0) { IsValid = false };
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; private set; }
    }

    public partial class Material : Element
    {
        public Material(Document document, string name) : base(document)
        {
            Name = name; Category = document.Settings.Categories.Get(BuiltInCategory.OST_Materials);
        }
        public Color Color { get; set; } = new Color(128, 128, 128);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public string MaterialClass { get; set; } = "";
        public string MaterialCategory { get; set; } = "";
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public bool UseRenderAppearanceForShading { get; set; }
    }

    public partial class FamilySymbol : ElementType
    {
        public FamilySymbol(Document document, Family family, string name) : base(document) { Family = family; Name = name; FamilyName = family?.Name ?? ""; }
        public Family Family { get; }
        public bool IsActive { get; set; } = true;
        public void Activate() => IsActive = true;
    }
    public partial class Family : Element
    {
        public Family(Document document, string name) : base(document) { Name = name; }
        public Category FamilyCategory { get; set; }
        public bool IsInPlace { get; set; }
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public partial class Instance : Element
    {
        public Instance(Document document) : base(document) { }
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
        public Transform GetTotalTransform() => Transform;
    }
    public partial class FamilyInstance : Instance
    {
        public FamilyInstance(Document document, FamilySymbol symbol) : base(document)
        {
            Symbol = symbol; TypeId = symbol?.Id ?? ElementId.InvalidElementId; Category = symbol?.Family?.FamilyCategory;
            Name = symbol?.Name ?? "";
        }
        public FamilySymbol Symbol { get; set; }
        public Element Host { get; set; }
        public Architecture.Room Room { get; set; }
        public Architecture.Room FromRoom { get; set; }
        public Architecture.Room ToRoom { get; set; }
        public Element SuperComponent { get; set; }
        public bool Mirrored { get; set; }
        public bool FacingFlipped { get; set; }
        public bool HandFlipped { get; set; }
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public ICollection<ElementId> GetSubComponentIds() =>
            Document.Elements.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList();
        public Architecture.Room get_Room(Phase phase) => Room;
        public Architecture.Room get_FromRoom(Phase phase) => FromRoom;
        public Architecture.Room get_ToRoom(Phase phase) => ToRoom;
        public GeometryElement GetOriginalGeometry(Options options) => Geometry;
    }

    public partial class SpatialElement : Element
    {
        public SpatialElement(Document document) : base(document) { }
        public double Area { get; set; }
        public string Number { get; set; } = "";
        public Level Level => Document.GetElement(LevelId) as Level;
        public IList<IList<BoundarySegment>> Boundary { get; set; } = new List<IList<BoundarySegment>>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary;
    }
    public partial class BoundarySegment
    {
        public BoundarySegment(Curve curve, ElementId elementId) { _curve = curve; ElementId = elementId; }
        readonly Curve _curve;
        public ElementId ElementId { get; }
        public ElementId LinkElementId { get; set; } = ElementId.InvalidElementId;
        public Curve GetCurve() => _curve;
    }
    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
        public bool StoreFreeBoundaryFaces { get; set; }
    }
    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }
    public partial class SpatialElementGeometryCalculator
    {
        readonly Document _doc;
        public SpatialElementGeometryCalculator(Document document) { _doc = document; }
        public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { _doc = document; }
        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement element) =>
            new SpatialElementGeometryResults(element.Geometry?.OfType<Solid>().FirstOrDefault() ?? new Solid(new Face[0]));
        public static bool CanCalculateGeometry(SpatialElement element) => true;
    }
    public partial class SpatialElementGeometryResults
    {
        readonly Solid _solid;
        internal SpatialElementGeometryResults(Solid solid) { _solid = solid; }
        public Solid GetGeometry() => _solid;
    }
    public partial class Area : SpatialElement { public Area(Document document) : base(document) { Category = document.Settings.Categories.Get(BuiltInCategory.OST_Areas); } }

    public partial class ElevationMarker : Element
    {
        public ElevationMarker(Document document) : base(document) { }
        public int CurrentViewCount => 0;
        public ElementId GetViewId(int index) => ElementId.InvalidElementId;
    }

    public partial class Wall { public Wall(Document document) : base(document) { Category = document.Settings.Categories.Get(BuiltInCategory.OST_Walls); } }
    public partial class Floor { public Floor(Document document) : base(document) { Category = document.Settings.Categories.Get(BuiltInCategory.OST_Floors); } }
    public partial class Part : Element { public Part(Document document) : base(document) { Category = document.Settings.Categories.Get(BuiltInCategory.OST_Parts); } }
    public partial class BasePoint : Element
    {
        public BasePoint(Document document, bool shared) : base(document)
        {
            IsShared = shared;
            Category = document.Settings.Categories.Get(shared ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint);
            BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = XYZ.Zero }; // Revit boxes a base point at its position
        }
        public bool IsShared { get; }
        public XYZ Position { get; set; } = XYZ.Zero;
        public XYZ SharedPosition { get; set; } = XYZ.Zero;
        public static BasePoint GetProjectBasePoint(Document document) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault(b => !b.IsShared) ?? new BasePoint(document, false);
        public static BasePoint GetSurveyPoint(Document document) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault(b => b.IsShared) ?? new BasePoint(document, true);
    }

    public partial class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
        }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }
    public partial class ProjectLocation : Element
    {
        public ProjectLocation(Document document, string name) : base(document) { Name = name; document.ProjectLocations.Insert(this); }
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
        public Transform GetTotalTransform() =>
            Transform.CreateRotation(XYZ.BasisZ, -Position.Angle) * Transform.CreateTranslation(new XYZ(-Position.EastWest, -Position.NorthSouth, -Position.Elevation));
        public ProjectLocation Duplicate(string name) => new ProjectLocation(Document, name) { Position = Position };
    }
    public partial class ProjectLocationSet : IEnumerable
    {
        readonly List<ProjectLocation> _items = new List<ProjectLocation>();
        public int Size => _items.Count;
        public void Insert(ProjectLocation l) => _items.Add(l);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public partial class SiteLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Elevation { get; set; }
        public double TimeZone { get; set; }
        public string PlaceName { get; set; } = "";
        public string GeoCoordinateSystemId { get; set; } = "";
    }

    public partial class GraphicsStyle : Element
    {
        public GraphicsStyle(Document document, Category category) : base(document) { GraphicsStyleCategory = category; Name = category?.Name ?? ""; }
        public Category GraphicsStyleCategory { get; }
        public GraphicsStyleType GraphicsStyleType { get; set; }
    }

    public partial class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) => this;
        public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    }

    public partial class FillPatternElement : Element
    {
        public FillPatternElement(Document document, string name) : base(document) { Name = name; }
        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            document.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name);
        public FillPattern GetFillPattern() => new FillPattern { IsSolidFill = Name.Contains("Solid") };
    }
    public partial class FillPattern { public bool IsSolidFill { get; set; } }
    public enum FillPatternTarget { Drafting, Model }

    public partial class ColorFillSchemeEntry
    {
        public Color Color { get; set; }
        public bool IsVisible { get; set; } = true;
        public string GetStringValue() => StringValue;
        public string StringValue { get; set; }
    }

    public partial class ImportInstance : Instance { public ImportInstance(Document document) : base(document) { } public bool IsLinked { get; set; } }
    public partial class PrintSetting : Element, IPrintSetting
    {
        public PrintSetting(Document document, string name) : base(document) { Name = name; }
        public PrintParameters PrintParameters { get; } = new PrintParameters();
    }
}
