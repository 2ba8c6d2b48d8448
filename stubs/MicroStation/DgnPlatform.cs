// Stand-in for Bentley.DgnPlatformNET (MicroStation CONNECT .NET API): an in-memory design file with its
// models, model index, levels, view groups and views, named views, attachments (references) and the
// element graphics walk that hands an element's facets and curves to an ElementGraphicsProcessor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.DgnPlatformNET
{
    public enum StatusInt { Success = 0, Error = 32768 }
    public enum BentleyStatus { Success = 0, Error = 32768 }
    public enum DgnModelType { Normal = 0, Sheet = 1, Drawing = 3 }
    public enum DgnModelSections { None = 0, ControlElements = 1, GraphicElements = 2, Dictionary = 4, Model = 6, All = 7 }
    public enum ViewGroupStatus { Success = 0, Error = 1 }
    public enum MSRenderMode { Wireframe = 0, CrossSection = 1, Wiremesh = 2, HiddenLine = 3, SolidFill = 4, ConstantShade = 5, SmoothShade = 6, Phong = 7, RayTrace = 8 }
    public enum FillDisplay { Never = 0, ByView = 1, Always = 2, Blanking = 3 }
    public enum DgnElementClass { Primary = 0, PatternComponent = 1, Construction = 2, Dimension = 3, PrimaryRule = 4, LinearPatterned = 5, ConstructionRule = 6 }
    public enum MSElementType
    {
        None = 0, CellLibraryHeader = 1, CellHeader = 2, Line = 3, LineString = 4, GroupData = 5, Shape = 6, TextNode = 7, DigSetData = 8,
        DgnStoreComponent = 9, LevelSymb = 10, Curve = 11, ComplexString = 12, ComplexShape = 14, Ellipse = 15, Arc = 16, Text = 17,
        Surface = 18, Solid = 19, BsplinePole = 21, PointString = 22, Cone = 23, BsplineSurface = 24, BsplineBoundary = 25,
        BsplineKnot = 26, BsplineCurve = 27, BsplineWeight = 28, Dimension = 33, SharedCellDefinition = 34, SharedCell = 35,
        MultiLine = 36, Attribute = 37, DgnStoreHeader = 38, Type44 = 44, MicroStation = 66, RasterHeader = 87, RasterComponent = 88,
        RasterReference = 90, RasterReferenceComponent = 91, RasterHierarchy = 92, RasterHierarchyComponent = 93, RasterFrame = 94,
        TableEntry = 95, TableHeader = 96, ViewGroup = 97, View = 98, LevelMask = 99, ReferenceAttach = 100, MatrixHeader = 101,
        MatrixIntegerData = 102, MatrixDoubleData = 103, MeshHeader = 105, ExtendedElement = 106, ExtendedNonGraphic = 107,
        ReferenceOverride = 108, NamedGroupHeader = 110, NamedGroupComponent = 111, ReferenceAttachment = 100, ExtendedGraphics = 106
    }
    /// <summary>Standard unit numbers as MicroStation numbers them.</summary>
    public enum StandardUnit
    {
        None = 0, EnglishMiles = 2000, EnglishYards = 2025, EnglishFeet = 2125, EnglishInches = 2100, EnglishRods = 2050,
        EnglishSurveyFeet = 2126, MetricKilometers = 1050, MetricMeters = 1100, MetricDecimeters = 1110, MetricCentimeters = 1125,
        MetricMillimeters = 2075, MetricMicrometers = 1150
    }

    public struct ElementId : IEquatable<ElementId>
    {
        readonly long value;
        public ElementId(ref long id) { value = id; }
        public static explicit operator ElementId(long id) => new ElementId(ref id);
        public static explicit operator ElementId(int id) { long v = id; return new ElementId(ref v); }
        public static explicit operator ElementId(ulong id) { long v = (long)id; return new ElementId(ref v); }
        public static explicit operator long(ElementId id) => id.value;
        public static explicit operator ulong(ElementId id) => (ulong)id.value;
        public static bool operator ==(ElementId a, ElementId b) => a.value == b.value;
        public static bool operator !=(ElementId a, ElementId b) => a.value != b.value;
        public bool Equals(ElementId o) => value == o.value;
        public override bool Equals(object o) => o is ElementId e && e.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    public struct LevelId : IEquatable<LevelId>
    {
        readonly uint value;
        public LevelId(uint id) { value = id; }
        public static explicit operator LevelId(uint id) => new LevelId(id);
        public static explicit operator LevelId(int id) => new LevelId((uint)id);
        public static explicit operator uint(LevelId id) => id.value;
        public static explicit operator int(LevelId id) => (int)id.value;
        public static bool operator ==(LevelId a, LevelId b) => a.value == b.value;
        public static bool operator !=(LevelId a, LevelId b) => a.value != b.value;
        public bool Equals(LevelId o) => value == o.value;
        public override bool Equals(object o) => o is LevelId e && e.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    public class UnitDefinition
    {
        public StandardUnit IsStandardUnit { get; }
        public UnitDefinition(StandardUnit unit) { IsStandardUnit = unit; }
        public string Label => IsStandardUnit.ToString();
    }

    public struct ModelId : IEquatable<ModelId>
    {
        readonly int value;
        public ModelId(int id) { value = id; }
        public static implicit operator int(ModelId id) => id.value;
        public static explicit operator ModelId(int id) => new ModelId(id);
        public bool Equals(ModelId o) => value == o.value;
        public override bool Equals(object o) => o is ModelId m && m.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }

    public class ModelInfo
    {
        public SheetDefinition SheetDefinition { get; set; } = new SheetDefinition();
        public SheetDefinition GetSheetDefinition() => SheetDefinition;
        public double AnnotationScaleFactor { get; set; } = 1;
        public bool IsUseAnnotationScaleOn { get; set; }
        public string Name { get; set; } = "Default";
        /// <summary>Units of resolution per storage unit.</summary>
        public double UorPerStorage { get; set; } = 10000;
        public double UorPerMeter => UorPerStorage / StorageUnitMeters;
        public double UorPerMaster => UorPerStorage * MasterUnitMeters / StorageUnitMeters;
        public DPoint3d GlobalOrigin { get; set; }
        public StandardUnit StorageUnit { get; set; } = StandardUnit.MetricMeters;
        public StandardUnit MasterUnit { get; set; } = StandardUnit.MetricMeters;
        public UnitDefinition GetStorageUnit() => new UnitDefinition(StorageUnit);
        public UnitDefinition GetMasterUnit() => new UnitDefinition(MasterUnit);
        double StorageUnitMeters => Meters(StorageUnit);
        double MasterUnitMeters => Meters(MasterUnit);
        internal static double Meters(StandardUnit u)
        {
            switch (u)
            {
                case StandardUnit.MetricMillimeters: return 0.001;
                case StandardUnit.MetricCentimeters: return 0.01;
                case StandardUnit.MetricDecimeters: return 0.1;
                case StandardUnit.MetricKilometers: return 1000;
                case StandardUnit.EnglishFeet: case StandardUnit.EnglishSurveyFeet: return 0.3048;
                case StandardUnit.EnglishInches: return 0.0254;
                case StandardUnit.EnglishYards: return 0.9144;
                case StandardUnit.EnglishRods: return 5.0292;
                case StandardUnit.EnglishMiles: return 1609.344;
                default: return 1;
            }
        }
    }

    public class DgnAttachmentLoadOptions
    {
        public bool LoadCaches { get; }
        public bool LoadRasterRefs { get; }
        public bool LoadUndisplayed { get; }
        public DgnAttachmentLoadOptions(bool loadCaches, bool loadRasterRefs, bool loadUndisplayed) { LoadCaches = loadCaches; LoadRasterRefs = loadRasterRefs; LoadUndisplayed = loadUndisplayed; }
    }

    public class DgnAttachmentCollection : IEnumerable<DgnAttachment>
    {
        readonly List<DgnAttachment> items;
        internal DgnAttachmentCollection(IEnumerable<DgnAttachment> a) { items = a.ToList(); }
        public int Count => items.Count;
        public IEnumerator<DgnAttachment> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public abstract class DgnModelRef
    {
        public abstract DgnFile GetDgnFile();
        public abstract DgnModel GetDgnModel();
        public virtual ModelInfo GetModelInfo() => GetDgnModel()?.Info;
        public virtual DgnModelType ModelType => GetDgnModel()?.Type ?? DgnModelType.Normal;
        public readonly List<DgnAttachment> Attachments = new List<DgnAttachment>();
        public StatusInt ReadAndLoadDgnAttachments(DgnAttachmentLoadOptions options) => StatusInt.Success;
        public DgnAttachmentCollection GetDgnAttachments() => new DgnAttachmentCollection(Attachments);
        public LevelCache GetFileLevelCache() => GetDgnFile()?.Levels;
        public LevelCache GetLevelCache() => GetDgnFile()?.Levels;
        public DgnAttachment CreateDgnAttachment(DgnModel model, string logicalName)
        {
            var a = new DgnAttachment(this, model) { LogicalName = logicalName };
            Attachments.Add(a);
            return a;
        }
    }

    public class DgnModel : DgnModelRef
    {
        public enum DgnFillLevel { NotFilled = 0, GraphicElementsLoaded = 1, ModelRangeCalculated = 2 }
        internal readonly DgnFile file;
        internal readonly ModelInfo Info;
        internal DgnModelType Type;
        readonly int modelId;
        readonly List<Element> elements = new List<Element>();
        internal DgnModel(DgnFile file, string name, DgnModelType type, int id) { this.file = file; Info = new ModelInfo { Name = name }; Type = type; modelId = id; }
        public override DgnFile GetDgnFile() => file;
        public override DgnModel GetDgnModel() => this;
        public override ModelInfo GetModelInfo() => Info;
        public override DgnModelType ModelType => Type;
        public string ModelName => Info.Name;
        public int GetModelId() => modelId;
        public bool Is3d { get; set; } = true;
        public bool TreatAs3d => Is3d && Type != DgnModelType.Sheet;
        /// <summary>The range of the model's graphic elements.</summary>
        public StatusInt GetRange(out DRange3d range)
        {
            range = DRange3d.NullRange;
            foreach (var e in GetGraphicElements()) { var r = DRange3d.NullRange; if (e.GetRange(ref r)) { range.Extend(r.Low); range.Extend(r.High); } }
            return range.IsNull ? StatusInt.Error : StatusInt.Success;
        }
        public DgnFillLevel IsFilled(DgnModelSections sections) => DgnFillLevel.GraphicElementsLoaded | DgnFillLevel.ModelRangeCalculated;
        public StatusInt FillSections(DgnModelSections sections) => StatusInt.Success;
        public uint GetElementCount(DgnModelSections sections) => (uint)elements.Count(e => !e.IsDeleted && (sections != DgnModelSections.GraphicElements || e.IsGraphics));
        public IEnumerable<Element> GetGraphicElements() => elements.Where(e => !e.IsDeleted && e.IsGraphics).ToList();
        public IEnumerable<Element> GetElements() => elements.Where(e => !e.IsDeleted).ToList();
        public Element FindElementById(ElementId id) => elements.FirstOrDefault(e => e.ElementId == id);
        internal void AddElement(Element e)
        {
            if (e.ElementId == (ElementId)0L) e.ElementId = (ElementId)file.NextElementId++;
            e.Model = this;
            if (!elements.Contains(e)) elements.Add(e);
            e.IsDeleted = false;
        }
    }

    public class DgnAttachment : DgnModelRef
    {
        readonly DgnModelRef parent;
        readonly DgnModel model;
        internal DgnAttachment(DgnModelRef parent, DgnModel model) { this.parent = parent; this.model = model; }
        public override DgnFile GetDgnFile() => model?.GetDgnFile();
        public override DgnModel GetDgnModel() => model;
        public string AttachFileName => model == null ? MissingFileName : System.IO.Path.GetFileName(model.GetDgnFile().GetFileName());
        public string MissingFileName { get; set; } = "";
        public string AttachModelName => model?.ModelName;
        public string LogicalName { get; set; } = "";
        public bool IsMissingFile => model == null;
        public bool IsDisplayed { get; set; } = true;
        public bool DoNotDisplayAsNested { get; set; }
        public int NestDepth { get; set; } = 1;
        public DTransform3d TransformToParent { get; set; } = DTransform3d.Identity;
        public double StoredScale { get; set; } = 1;
        public bool Is3d => model?.Is3d ?? true;
        public DMatrix3d Rotation { get; set; } = DMatrix3d.Identity;
        public DMatrix3d GetRotation() => Rotation;
        public DMatrix3d GetClipRotMatrix() => Rotation;
        public DPoint3d RefOrigin { get; set; }
        public DPoint3d MasterOrigin { get; set; }
        public DPoint3d GetRefOrigin() => RefOrigin;
        public void GetMasterOrigin(ref DPoint3d origin) => origin = MasterOrigin;
        public readonly List<DPoint2d> ClipPoints = new List<DPoint2d>();
        public int ClipPointCount => ClipPoints.Count;
        public DPoint2d[] GetClipPoints() => ClipPoints.ToArray();
        public DgnAttachment GetParentDgnAttachment() => parent as DgnAttachment;
        public bool GetTransformToParent(out DTransform3d transform, bool includeScale) { transform = TransformToParent; return true; }
    }

    /// <summary>A list of elements to display or operate on together.</summary>
    public class ElementAgendaDisplayable : List<Element> { }

    public class SheetUnits { public double Numerator { get; set; } = 1; public double Denominator { get; set; } = 1; }

    /// <summary>The sheet properties of a sheet model: its paper form, origin and size (in storage units).</summary>
    public class SheetDefinition
    {
        public string FormName { get; set; } = "ANSI A";
        public DPoint2d Origin { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public SheetUnits Units { get; set; } = new SheetUnits();
        public SheetUnits GetUnits() => Units;
        public void GetSize(out double width, out double height) { width = Width; height = Height; }
    }

    public class ModelIndex
    {
        public string Name { get; internal set; }
        public int Id { get; internal set; }
        public DgnModelType ModelType { get; internal set; }
        public string Description { get; internal set; } = "";
        public bool IsHidden { get; internal set; }
    }

    public class LevelHandle
    {
        public LevelId LevelId { get; internal set; }
        public string Name { get; internal set; }
        public string DisplayName => Name;
        public bool Frozen { get; set; }
        public bool Status => true;
        public double Transparency { get; set; }
        public bool OverrideColorOn { get; set; }
        public uint OverrideColor { get; set; }
        internal DgnFile File;
        public LevelDefinitionColor GetOverrideColor() => new LevelDefinitionColor(OverrideColor, File);
    }

    public class LevelCache
    {
        internal DgnFile file;
        readonly List<LevelHandle> handles = new List<LevelHandle>();
        public IEnumerable<LevelHandle> GetHandles() => handles.ToList();
        public LevelHandle GetLevel(LevelId id) => handles.FirstOrDefault(h => h.LevelId == id);
        public LevelHandle GetLevelByName(string name) => handles.FirstOrDefault(h => h.Name == name);
        public LevelHandle CreateLevel(string name)
        {
            var h = GetLevelByName(name);
            if (h != null) return h;
            h = new LevelHandle { Name = name, LevelId = (LevelId)(uint)(handles.Count + 64), File = file };
            handles.Add(h);
            return h;
        }
    }

    public class ViewFlags
    {
        public bool Constructs { get; set; } = true;
        public bool NoClipVolume { get; set; } = true;
        public bool LevelSymbology { get; set; }
    }

    public struct CameraInformation
    {
        public double FocalLength { get; set; }
        public double LensAngle { get; set; }
        public DPoint3d Position { get; set; }
    }

    public class ViewGeometryInformation
    {
        public CameraInformation CameraInformation { get; set; }
        public ViewFlags ViewFlags { get; set; } = new ViewFlags();
        /// <summary>The view's extent (width, height, depth) in storage units.</summary>
        public DVector3d Extent { get; set; } = new DVector3d(1000, 1000, 1000);
    }

    public class DisplayStyle
    {
        static int nextIndex = 1;
        public string Name { get; }
        public int Index { get; internal set; }
        public MSRenderMode DisplayMode { get; set; } = MSRenderMode.SmoothShade;
        internal readonly DgnFile File;
        public DisplayStyle(DgnFile file, string name) { File = file; Name = name; if (name == "Wireframe") DisplayMode = MSRenderMode.Wireframe; }
        internal static int NewIndex() => nextIndex++;
    }

    public static class DisplayStyleManager
    {
        public static DisplayStyle EnsureDisplayStyleIsInFile(DisplayStyle style, DgnFile file)
        {
            var s = file.DisplayStyles.FirstOrDefault(d => d.Name == style.Name);
            if (s == null) { style.Index = DisplayStyle.NewIndex(); file.DisplayStyles.Add(style); s = style; }
            return s;
        }
    }

    public class ViewInformation
    {
        readonly ViewGroup group;
        readonly IntPtr native;
        static long nextNative = 0x1000;
        internal ViewInformation(ViewGroup group, int number) { this.group = group; ViewNumber = number; native = new IntPtr(System.Threading.Interlocked.Increment(ref nextNative)); }
        public int ViewNumber { get; }
        public DMatrix3d Rotation { get; set; } = DMatrix3d.Identity;
        public ViewFlags ViewFlags => geometry.ViewFlags;
        readonly ViewGeometryInformation geometry = new ViewGeometryInformation();
        public DisplayStyle DisplayStyle { get; set; }
        public DisplayStyle GetDisplayStyle() => DisplayStyle;
        public ViewGeometryInformation GetGeometryInformation() => geometry;
        public DgnModel GetRootModel(bool loadIfNeeded) => group.RootModel;
        public void EnsureLevelMaskCoverage() { }
        public bool TreatViewAs3D() => group.RootModel?.TreatAs3d ?? true;
        /// <summary>Levels switched off in this view.</summary>
        public readonly HashSet<LevelId> HiddenLevels = new HashSet<LevelId>();
        public StatusInt GetLevelDisplay(ref bool isDisplayed, DgnModelRef modelRef, LevelId level) { isDisplayed = !HiddenLevels.Contains(level); return StatusInt.Success; }
        public unsafe void* GetNativeP() => native.ToPointer();
        public ViewGroup ViewGroup => group;
    }

    public class ViewGroup
    {
        public string Name { get; set; }
        internal DgnModel RootModel;
        readonly ViewInformation[] views = new ViewInformation[8];
        internal readonly bool[] open = new bool[8];
        public ViewGroup(string name, DgnModel root) { Name = name; RootModel = root; for (int i = 0; i < 8; i++) views[i] = new ViewInformation(this, i); open[0] = true; }
        public DgnModel GetFirstRootModel() => RootModel;
        public bool AllViewsOneModel(out ModelId modelId) { modelId = new ModelId(RootModel?.GetModelId() ?? -1); return RootModel != null; }
        public ViewInformation GetViewInformation(int index) => index >= 0 && index < 8 ? views[index] : null;
        public bool IsViewOpen(int index) => index >= 0 && index < 8 && open[index];
        public void SetViewOpen(int index, bool isOpen) => open[index] = isOpen;
        public int FindFirstOpenView(out int index)
        {
            index = Array.IndexOf(open, true);
            if (index < 0) index = 0;
            return index;
        }
    }

    public class ViewGroupCollection : IEnumerable<ViewGroup>
    {
        readonly DgnFile file;
        internal ViewGroupCollection(DgnFile file) { this.file = file; }
        public ViewGroup GetActive() => file.ActiveViewGroup ?? file.ViewGroups.FirstOrDefault();
        public ViewGroupStatus MakeActive(ViewGroup group, bool redraw)
        {
            if (!file.ViewGroups.Contains(group)) return ViewGroupStatus.Error;
            file.ActiveViewGroup = group;
            return ViewGroupStatus.Success;
        }
        public IEnumerator<ViewGroup> GetEnumerator() => file.ViewGroups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NamedView
    {
        static long nextNative = 0x100000;
        readonly IntPtr native = new IntPtr(System.Threading.Interlocked.Increment(ref nextNative));
        public string Name { get; set; }
        public Element ClipElement { get; set; }
        public unsafe void* GetNativeP() => native.ToPointer();
    }

    public class NamedViewCollection : IEnumerable<NamedView>
    {
        readonly List<NamedView> items;
        internal NamedViewCollection(List<NamedView> items) { this.items = items; }
        public IEnumerator<NamedView> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class DgnFile
    {
        readonly string fileName;
        internal long NextElementId = 1000;
        internal readonly List<DgnModel> Models = new List<DgnModel>();
        internal readonly List<ViewGroup> ViewGroups = new List<ViewGroup>();
        internal readonly List<NamedView> NamedViews = new List<NamedView>();
        internal readonly List<DisplayStyle> DisplayStyles = new List<DisplayStyle>();
        internal ViewGroup ActiveViewGroup;
        public readonly LevelCache Levels = new LevelCache();
        public DgnFile(string fileName) { this.fileName = fileName; Levels.file = this; }
        public bool IsOpen => Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile() == this;
        public int LastActiveModelId { get; set; } = -1;
        public string GetDocument() => fileName;
        public readonly DgnColorMap ColorMap = new DgnColorMap();
        public DgnColorMap GetColorMap() => ColorMap;
        public DgnModel LoadRootModelById(out StatusInt status, int id) { var m = LoadRootModelById(id); status = m == null ? StatusInt.Error : StatusInt.Success; return m; }
        public string GetFileName() => fileName;
        public DgnModel CreateModel(string name, DgnModelType type)
        {
            var m = new DgnModel(this, name, type, Models.Count);
            Models.Add(m);
            if (type != DgnModelType.Sheet && ViewGroups.Count == 0) ViewGroups.Add(new ViewGroup("Views", m));
            return m;
        }
        public DgnModel LoadRootModelById(int id) => Models.FirstOrDefault(m => m.GetModelId() == id);
        public IEnumerable<ModelIndex> GetModelIndexCollection()
            => Models.Select(m => new ModelIndex { Name = m.ModelName, Id = m.GetModelId(), ModelType = m.ModelType }).ToList();
        public ViewGroupCollection GetViewGroups() => new ViewGroupCollection(this);
        public NamedViewCollection GetNamedViews() => new NamedViewCollection(NamedViews);
        public LevelCache GetLevelCache() => Levels;
        public void AddViewGroup(ViewGroup g) => ViewGroups.Add(g);
        public void AddNamedView(NamedView v) => NamedViews.Add(v);
    }

    public class TransformInfo
    {
        public DTransform3d Transform { get; }
        public TransformInfo(DTransform3d transform) { Transform = transform; }
    }

    public class ElementDisplayParameters
    {
        public LevelId LevelId { get; set; }
        public LevelId Level => LevelId;
        public Material Material { get; set; }
        /// <summary>The line colour as transparency-blue-green-red bytes when IsLineColorTBGR.</summary>
        public uint LineColorTBGR { get; set; }
        public bool IsLineColorTBGR { get; set; } = true;
        public uint LineColor { get; set; }
        public uint FillColor { get; set; }
        public int LineWeight { get; set; }
        public double Transparency { get; set; }
        public FillDisplay FillDisplay { get; set; } = FillDisplay.Never;
        public DgnElementClass ElementClass { get; set; } = DgnElementClass.Primary;
        public MaterialId MaterialId { get; set; }
    }

    public class MaterialId
    {
        public string Name { get; set; }
        public MaterialId(string name) { Name = name; }
    }

    public class ElementMatSymbology { public uint FillColor { get; set; } public uint LineColor { get; set; } }

    /// <summary>Receives an element's graphics; the element graphics walk calls it.</summary>
    public abstract class ElementGraphicsProcessor
    {
        public virtual void AnnounceElementDisplayParameters(ElementDisplayParameters displayParams) { }
        public virtual void AnnounceElementMatSymbology(ElementMatSymbology matSymb) { }
        public virtual void AnnounceIdentityTransform() { }
        public virtual void AnnounceTransform(DTransform3d trans) { }
        public virtual FacetOptions GetFacetOptions() => new FacetOptions();
        public virtual bool ProcessAsFacets(bool isPolyface) => false;
        public virtual bool ProcessAsBody(bool isCurved) => false;
        public virtual bool ExpandPatterns() => false;
        public virtual bool WantClipping() => false;
        public virtual BentleyStatus ProcessCurvePrimitive(CurvePrimitive curve, bool isClosed, bool isFilled) => BentleyStatus.Error;
        public virtual BentleyStatus ProcessCurveVector(CurveVector curves, bool isFilled) => BentleyStatus.Error;
        public virtual BentleyStatus ProcessSolidPrimitive(SolidPrimitive primitive) => BentleyStatus.Error;
        public virtual BentleyStatus ProcessSurface(MSBsplineSurface surface) => BentleyStatus.Error;
        public virtual BentleyStatus ProcessFacets(PolyfaceHeader meshData, bool filled) => BentleyStatus.Error;
    }

    public static class ElementGraphicsOutput
    {
        /// <summary>Hands the element's geometry to the processor: display parameters, transform, then
        /// curves (as curve vectors) and solids/meshes (as facets when the processor asks for facets).</summary>
        public static void Process(Element element, ElementGraphicsProcessor processor)
        {
            var de = element as DisplayableElement;
            processor.AnnounceElementDisplayParameters(de?.GetElementDisplayParameters(false) ?? new ElementDisplayParameters { LevelId = element.LevelId });
            processor.AnnounceElementMatSymbology(new ElementMatSymbology());
            processor.AnnounceIdentityTransform();
            processor.GetFacetOptions();
            foreach (var g in element.Geometry)
            {
                switch (g)
                {
                    case CurveVector cv:
                        if (processor.ProcessCurveVector(cv, false) != BentleyStatus.Success)
                            foreach (var c in cv) processor.ProcessCurvePrimitive(c, false, false);
                        break;
                    case SolidPrimitive sp:
                        if (processor.ProcessSolidPrimitive(sp) != BentleyStatus.Success && processor.ProcessAsFacets(false))
                            processor.ProcessFacets(sp.ToPolyface(), true);
                        break;
                    case PolyfaceHeader pf:
                        if (processor.ProcessAsFacets(true)) processor.ProcessFacets(pf, true);
                        break;
                }
            }
        }
    }

    public class ElementPropertiesGetter : IDisposable
    {
        readonly Element element;
        public ElementPropertiesGetter(Element element) { this.element = element; }
        public LevelId Level => element.LevelId;
        public uint Color => (element as DisplayableElement)?.GetElementDisplayParameters(false).LineColor ?? 0;
        public void Dispose() { }
    }

    public class ElementPropertiesSetter
    {
        double? transparency; LevelId? level;
        public void SetTransparency(double t) => transparency = t;
        public void SetLevel(LevelId l) => level = l;
        public bool Apply(Element element)
        {
            if (level.HasValue) element.LevelId = level.Value;
            if (transparency.HasValue && element is DisplayableElement de) de.DisplayParameters.Transparency = transparency.Value;
            return true;
        }
    }

    /// <summary>The point-cloud view of a point-cloud element (the same element).</summary>
    public class PointCloudQuery : Element
    {
        readonly PointCloudElement element;
        PointCloudQuery(PointCloudElement e) : base(e.ElementType) { element = e; ElementId = e.ElementId; Description = e.Description; Model = e.DgnModel; }
        public static PointCloudQuery GetAsPointCloudQuery(Element e) => e is PointCloudElement pc ? new PointCloudQuery(pc) : null;
        public override string TypeName => element.TypeName;
        public new IntPtr GetNativeElementRef() => element.GetNativeElementRef();
    }
}
