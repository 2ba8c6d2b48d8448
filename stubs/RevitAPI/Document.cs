// Stand-in for the Revit API (RevitAPI.dll): ids, elements, parameters and the in-memory document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(int id) { Value = id; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        /// <summary>The id as older Revit versions give it.</summary>
        public int IntegerValue => (int)Value;
        /// <summary>The id as Revit 2024 and later give it.</summary>
        public long Value { get; }
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId e && Equals(e);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
        public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
    }

    public partial class Category
    {
        public Category(string name, BuiltInCategory builtIn) { Name = name; BuiltInCategory = builtIn; Id = new ElementId(builtIn); }
        public string Name { get; set; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public Category Parent { get; set; }
        public Material Material { get; set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public bool HasMaterialQuantities { get; set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public bool IsCuttable { get; set; }
        public static Category GetCategory(Document doc, BuiltInCategory builtIn) => doc.Settings.Categories.Get(builtIn);
        public static Category GetCategory(Document doc, ElementId id) => doc.Settings.Categories.Cast<Category>().FirstOrDefault(c => c.Id == id);
    }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public partial class CategoryNameMap : IEnumerable
    {
        readonly Dictionary<string, Category> _map = new Dictionary<string, Category>();
        public int Size => _map.Count;
        public bool IsEmpty => _map.Count == 0;
        public bool Contains(string name) => _map.ContainsKey(name);
        public Category get_Item(string name) => _map.TryGetValue(name, out var c) ? c : null;
        public void Insert(string name, Category c) => _map[name] = c;
        public IEnumerator GetEnumerator() => _map.Values.GetEnumerator();
    }

    public partial class Categories : CategoryNameMap
    {
        readonly Dictionary<BuiltInCategory, Category> _list = new Dictionary<BuiltInCategory, Category>();
        public Category Get(BuiltInCategory builtIn)
        {
            if (!_list.TryGetValue(builtIn, out var c))
            {
                _list[builtIn] = c = new Category(builtIn.ToString().Replace("OST_", ""), builtIn) { CategoryType = TypeOf(builtIn) };
                Insert(c.Name, c);
            }
            return c;
        }
        public Category get_Item(BuiltInCategory builtIn) => Get(builtIn);
        static CategoryType TypeOf(BuiltInCategory c)
        {
            switch (c)
            {
                case BuiltInCategory.OST_Views: case BuiltInCategory.OST_Sheets: case BuiltInCategory.OST_Materials:
                case BuiltInCategory.OST_ColorFillSchema: case BuiltInCategory.OBJECTS_OFF:
                    return CategoryType.Internal;
                case BuiltInCategory.OST_Viewers: case BuiltInCategory.OST_TitleBlocks: case BuiltInCategory.OST_Levels:
                case BuiltInCategory.OST_Grids:
                    return CategoryType.Annotation;
                default:
                    return CategoryType.Model;
            }
        }
    }

    public partial class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public partial class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId("");
        public ForgeTypeId GetGroupTypeId() => GroupTypeId ?? Autodesk.Revit.DB.GroupTypeId.IdentityData;
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GroupTypeId { get; set; }
        public BuiltInParameterGroup ParameterGroup { get; set; }
    }
    public partial class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter builtIn) : base(name) { BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
        public bool Visible { get; set; } = true;
    }
    public enum BuiltInParameterGroup { INVALID = -1, PG_IDENTITY_DATA = -5000100, PG_CONSTRAINTS, PG_GEOMETRY, PG_OTHER }

    public partial class Parameter
    {
        object _value;
        public Parameter(string name, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Definition = new InternalDefinition(name, builtIn);
            Set(value);
            Id = new ElementId(builtIn == BuiltInParameter.INVALID ? name.GetHashCode() & 0x7fffffff : (long)builtIn);
        }
        public Definition Definition { get; }
        public ElementId Id { get; }
        public Element Element { get; internal set; }
        public StorageType StorageType { get; private set; }
        public bool HasValue => _value != null;
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public Guid GUID { get; set; }
        public bool UserModifiable { get; set; } = true;
        public string AsString() => _value as string;
        public string AsValueString() => _value switch
        {
            null => null,
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(),
            _ => _value.ToString(),
        };
        public int AsInteger() => _value is int i ? i : 0;
        public double AsDouble() => _value is double d ? d : 0.0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        public ForgeTypeId GetUnitTypeId() => new ForgeTypeId("autodesk.unit.unit:feet");
        public bool Set(string v) { _value = v; StorageType = StorageType.String; return true; }
        public bool Set(int v) { _value = v; StorageType = StorageType.Integer; return true; }
        public bool Set(double v) { _value = v; StorageType = StorageType.Double; return true; }
        public bool Set(ElementId v) { _value = v; StorageType = StorageType.ElementId; return true; }
        internal void Set(object v)
        {
            switch (v)
            {
                case null: _value = null; StorageType = StorageType.None; break;
                case string s: Set(s); break;
                case int i: Set(i); break;
                case bool b: Set(b ? 1 : 0); break;
                case double d: Set(d); break;
                case ElementId e: Set(e); break;
                default: Set(v.ToString()); break;
            }
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> Items = new List<Parameter>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(Items);
    }
    public partial class ParameterSetIterator : IEnumerator
    {
        readonly List<Parameter> _items; int _i = -1;
        internal ParameterSetIterator(List<Parameter> items) { _items = items; }
        public object Current => _items[_i];
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
    }
    public partial class ParameterMap : IEnumerable
    {
        readonly ParameterSet _set;
        internal ParameterMap(ParameterSet set) { _set = set; }
        public int Size => _set.Size;
        public bool Contains(string name) => _set.Items.Any(p => p.Definition.Name == name);
        public Parameter this[string name] => _set.Items.FirstOrDefault(p => p.Definition.Name == name);
        public IEnumerator GetEnumerator() => _set.GetEnumerator();
    }

    /// <summary>An element of the in-memory document: id, name, category, parameters and geometry.</summary>
    public partial class Element : IDisposable
    {
        static long _nextUnique;
        internal readonly ParameterSet ParameterSet = new ParameterSet();
        public Element(Document document)
        {
            Document = document;
            document?.Add(this);
            UniqueId = Guid.NewGuid().ToString() + "-" + (++_nextUnique).ToString("x8");
        }
        public Document Document { get; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; } = "";
        public string UniqueId { get; set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific { get; set; }
        public bool Pinned { get; set; }
        public bool IsValidObject => Document != null && Document.Contains(Id);
        public Location Location { get; set; }
        public ElementId AssemblyInstanceId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ParameterSet Parameters => ParameterSet;
        public ParameterMap ParametersMap => new ParameterMap(ParameterSet);
        /// <summary>Geometry the in-memory model gives this element.</summary>
        public GeometryElement Geometry { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();

        public ElementId GetTypeId() => TypeId;
        public Parameter AddParameter(string name, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            var p = ParameterSet.Items.FirstOrDefault(x => x.Definition.Name == name);
            if (p == null) { p = new Parameter(name, value, builtIn) { Element = this }; ParameterSet.Items.Add(p); }
            else p.Set(value);
            return p;
        }
        public Parameter LookupParameter(string name) => ParameterSet.Items.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => ParameterSet.Items.Where(p => p.Definition.Name == name).ToList();
        public IList<Parameter> GetOrderedParameters() => ParameterSet.Items.ToList();
        public Parameter get_Parameter(BuiltInParameter builtIn) =>
            ParameterSet.Items.FirstOrDefault(p => ((InternalDefinition)p.Definition).BuiltInParameter == builtIn);
        public Parameter get_Parameter(Guid guid) => ParameterSet.Items.FirstOrDefault(p => p.GUID == guid);
        public Parameter get_Parameter(Definition definition) => ParameterSet.Items.FirstOrDefault(p => p.Definition.Name == definition?.Name);
        public Parameter GetParameter(ForgeTypeId id) => ParameterSet.Items.FirstOrDefault(p => p.Definition.Name == id?.TypeId);
        public GeometryElement get_Geometry(Options options) => Geometry;
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox ?? Geometry?.GetBoundingBox();
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => returnPaintMaterials ? new List<ElementId>() : MaterialIds.ToList();
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => 0.0;
        public double GetMaterialVolume(ElementId materialId) => 0.0;
        public ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e != this && (e as FamilyInstance)?.Host == this && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId) => ElementOnPhaseStatus.Existing;
        public Entity GetEntity(ExtensibleStorage.Schema schema) => Entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();
        public void SetEntity(Entity entity) => Entities[entity.Schema?.GUID ?? Guid.Empty] = entity;
        internal readonly Dictionary<Guid, Entity> Entities = new Dictionary<Guid, Entity>();
        public bool CanBeHidden(View view) => true;
        public bool IsHidden(View view) => view != null && view.HiddenIds.Contains(Id);
        public void Dispose() { }
    }
    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Temporary, Future }

    public partial class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
        public string FamilyName { get; set; } = "";
    }

    public partial class ProjectInfo : Element
    {
        public ProjectInfo(Document document) : base(document) { Category = document.Settings.Categories.Get(BuiltInCategory.OBJECTS_OFF); }
        public string Number { get; set; } = "";
        public string Address { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string BuildingName { get; set; } = "";
        public string Author { get; set; } = "";
        public string OrganizationName { get; set; } = "";
        public string Status { get; set; } = "";
        public string IssueDate { get; set; } = "";
    }

    /// <summary>The in-memory model: a list of elements looked up by id.</summary>
    public partial class Document : IDisposable
    {
        readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        long _nextId = 100000;
        public Document(Autodesk.Revit.ApplicationServices.Application application = null, string pathName = "")
        {
            Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
            PathName = pathName ?? "";
            Title = Path.GetFileNameWithoutExtension(PathName);
            ProjectInformation = new ProjectInfo(this) { Name = "Project Information" };
            PrintManager = new PrintManager(this);
            Application.OpenDocuments.Insert(this);
        }
        internal IEnumerable<Element> Elements => _elements.Values;
        internal bool Contains(ElementId id) => id != null && _elements.ContainsKey(id.Value);
        internal void Add(Element e)
        {
            e.Id = new ElementId(_nextId++);
            _elements[e.Id.Value] = e;
        }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsDetached { get; set; }
        public bool IsLinked { get; set; }
        public bool IsModified { get; set; }
        public bool IsModifiable { get; internal set; }
        public bool IsReadOnly { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public bool IsValidObject { get; internal set; } = true;
        public bool IsModelInCloud { get; set; }
        public bool IsCloudModel => IsModelInCloud;
        public string CreationGUID { get; } = Guid.NewGuid().ToString();
        public View ActiveView { get; set; }
        public ProjectInfo ProjectInformation { get; }
        public Settings Settings { get; } = new Settings();
        public PrintManager PrintManager { get; }
        public ProjectLocation ActiveProjectLocation { get; set; }
        public SiteLocation SiteLocation { get; set; } = new SiteLocation();
        public ProjectLocationSet ProjectLocations { get; } = new ProjectLocationSet();
        public PhaseArray Phases { get; } = new PhaseArray();
        public Units Units { get; set; } = new Units(UnitSystem.Metric);
        public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.METRIC;
        public Family OwnerFamily { get; set; }
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
        internal string CentralPath { get; set; }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        public ICollection<ElementId> Delete(ElementId id)
        {
            if (!_elements.Remove(id.Value)) return new List<ElementId>();
            return new List<ElementId> { id };
        }
        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();
        public Units GetUnits() => Units;
        public void Regenerate() { }
        public bool Close() => Close(false);
        public bool Close(bool saveModified)
        {
            IsValidObject = false;
            Application.CloseDocument(this);
            return true;
        }
        public void Save() { IsModified = false; }
        public void Save(SaveOptions options) => Save();
        public void SaveAs(string path) { PathName = path; Title = Path.GetFileNameWithoutExtension(path); IsModified = false; }
        public void SaveAs(string path, SaveAsOptions options) => SaveAs(path);
        public void SaveAs(ModelPath path, SaveAsOptions options) => SaveAs(path.Path);
        public ModelPath GetWorksharingCentralModelPath() => new ModelPath(CentralPath ?? PathName);
        public ModelPath GetCloudModelPath() => new ModelPath(PathName);
        public string GetCloudModelUrn() => "";
        public WorksetTable GetWorksetTable() => _worksets ??= new WorksetTable(this);
        WorksetTable _worksets;
        public WorksetId GetWorksetId(ElementId id) => GetElement(id)?.WorksetId ?? WorksetId.InvalidWorksetId;
        public ICollection<ElementId> GetPrintSettingIds() => new FilteredElementCollector(this).OfClass(typeof(PrintSetting)).ToElementIds();
        public IList<ElementId> GetDefaultElementTypeId(ElementTypeGroup group) => new List<ElementId>();
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group, int unused) => ElementId.InvalidElementId;
        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options) => ExportSheetFile(folder, name, views, ".dwf");
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options) => ExportSheetFile(folder, name, views, ".dwfx");
        public bool Export(string folder, IList<ElementId> views, PDFExportOptions options) =>
            ExportSheetFile(folder, options?.FileName ?? Title, new ViewSet(views.Select(GetElement).OfType<View>()), ".pdf");
        public void Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) =>
            ExportSheetFile(folder, name, new ViewSet(views.Select(GetElement).OfType<View>()), ".dwg");
        public void ExportImage(ImageExportOptions options)
        {
            var path = options.FilePath;
            if (string.IsNullOrEmpty(path)) return;
            foreach (var id in options.GetViewsAndSheets().DefaultIfEmpty(ActiveView?.Id))
            {
                var view = GetElement(id) as View;
                var file = ImageExportOptions.GetFileName(this, id) ?? path;
                File.WriteAllText(Path.ChangeExtension(path + (view != null ? " - " + view.Name : ""), ".jpg"), "image of " + view?.Name);
            }
        }
        /// <summary>Writes one file per export, a page per view at its title block's sheet size (ISO A3 without one) with
        /// its number and name (the in-memory model has nothing to draw); a DWG names the views it holds.</summary>
        bool ExportSheetFile(string folder, string name, ViewSet views, string ext)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name + (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? "" : ext));
            var pages = views.Cast<View>().Select(v =>
            {
                var titleBlock = new FilteredElementCollector(this, v.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
                return (v is ViewSheet s ? s.SheetNumber + " - " + s.Name : v.Name,
                    titleBlock?.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() * 304.8 ?? 420, titleBlock?.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() * 304.8 ?? 297);
            }).ToList();
            if (ext == ".dwg") File.WriteAllLines(path, pages.Select(p => p.Item1));
            else StandIn.SheetFiles.Write(path, pages);
            return true;
        }
        public IList<Element> GetChangedElements() => new List<Element>();
        public void Dispose() { }
        public event EventHandler<Events.DocumentChangedEventArgs> DocumentChanged;
    }
    public enum ElementTypeGroup { TitleBlock, ViewType3D, ViewTypeFloorPlan }
    public enum DisplayUnit { IMPERIAL, METRIC }
    public partial class SaveOptions { public bool Compact { get; set; } }
    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public bool Compact { get; set; }
        public int MaximumBackups { get; set; }
        WorksharingSaveAsOptions _ws;
        public void SetWorksharingOptions(WorksharingSaveAsOptions options) => _ws = options;
        public WorksharingSaveAsOptions GetWorksharingOptions() => _ws;
    }
    public partial class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
        public bool ClearTransmitted { get; set; }
        public SimpleWorksetConfiguration OpenWorksetsDefault { get; set; }
    }
    public enum SimpleWorksetConfiguration { AllEditable, AllWorksets, LastViewed, AskUserToSpecify }
}
