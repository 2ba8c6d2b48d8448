// Stand-in for the Navisworks API (Autodesk.Navisworks.Api.dll): the application, documents, models,
// model items with their properties and geometry, saved items and viewpoints, over an in-memory model
// that the host (a test or example) fills.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public class NativeHandle { }

    public static class Application
    {
        static Document mainDocument;
        public static Document MainDocument => mainDocument;
        public static Document ActiveDocument => mainDocument;
        public static bool IsAutomated { get; set; }
        public static ApplicationParts.ApplicationGui Gui { get; } = new ApplicationParts.ApplicationGui();
        public static ApplicationParts.ApplicationPlugins Plugins { get; } = new ApplicationParts.ApplicationPlugins();
        public static ApplicationParts.ApplicationVersion Version { get; } = new ApplicationParts.ApplicationVersion();
        public static event EventHandler<DocumentEventArgs> DocumentAdded;
        public static event EventHandler ActiveDocumentChanged;

        /// <summary>The host opens a document: it becomes the main and active one.</summary>
        public static Document Open(Document doc)
        {
            mainDocument = doc;
            DocumentAdded?.Invoke(null, new DocumentEventArgs(doc));
            ActiveDocumentChanged?.Invoke(null, EventArgs.Empty);
            return doc;
        }

        public static void Close() { mainDocument = null; }

        /// <summary>Lets queued window messages run (the progress windows' repaint).</summary>
        public static void DoEvents() => System.Windows.Forms.Application.DoEvents();
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class FileSaveEventArgs : EventArgs
    {
        public FileSaveEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Miles, Micrometers, Mils, Microinches }

    public class Document : IDisposable
    {
        public Document()
        {
            Models = new DocumentModels(this);
            CurrentSelection = new DocumentCurrentSelection();
            SelectionSets = new DocumentSelectionSets();
            SavedViewpoints = new DocumentSavedViewpoints();
            CurrentViewpoint = new DocumentCurrentViewpoint();
            ActiveView = new View(this);
            Grids = new DocumentGrids();
            Title = "Untitled";
        }

        string fileName;
        public string FileName
        {
            get => fileName;
            set { if (fileName == value) return; fileName = value; FileNameChanged?.Invoke(this, EventArgs.Empty); }
        }
        public string CurrentFileName => fileName;
        public string Title { get; set; }
        public Units Units { get; set; } = Units.Meters;
        public bool IsClear => Models.Count == 0;
        public bool IsReadOnly { get; set; }
        public DocumentModels Models { get; }
        public DocumentCurrentSelection CurrentSelection { get; }
        public DocumentSelectionSets SelectionSets { get; }
        public DocumentSavedViewpoints SavedViewpoints { get; }
        public DocumentCurrentViewpoint CurrentViewpoint { get; }
        public DocumentGrids Grids { get; }
        public View ActiveView { get; }
        public DocumentTool Tool { get; } = new DocumentTool();
        /// <summary>The sheets and models of the document (SheetInfo items).</summary>
        public DocumentInfo DocumentInfo { get; } = new DocumentInfo();
        public SheetInfo ActiveSheet => DocumentInfo.Children.OfType<SheetInfo>().FirstOrDefault(s => s.Id == activeSheetId) ?? DocumentInfo.Children.OfType<SheetInfo>().FirstOrDefault() ?? defaultSheet;
        readonly SheetInfo defaultSheet = new SheetInfo("default", SheetType.ModelBase) { DisplayName = "3D" };
        string activeSheetId;
        public void SetActiveSheet(string id) => activeSheetId = id;
        public BoundingBox3D GetBoundingBox(bool ignoreHidden)
        {
            BoundingBox3D b = null;
            foreach (var m in Models) { var x = m.RootItem.BoundingBox(ignoreHidden); b = b == null ? x : b.Extend(x); }
            return b ?? new BoundingBox3D();
        }
        /// <summary>An image of the current view (the stand-in draws the items' boxes from above).</summary>
        public System.Drawing.Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, int flags) => ActiveView.GenerateImage(style, width, height);
        Interop.LcOpState state;
        /// <summary>The native state of the document.</summary>
        public Interop.LcOpState State => state ?? (state = new Interop.LcOpState(this));

        /// <summary>The document's clash data (a DocumentClash; Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash makes it).</summary>
        public object Clash { get; set; }

        public event EventHandler FileNameChanged;
        public event EventHandler<FileSaveEventArgs> FileSaving;
        public event EventHandler<FileSaveEventArgs> FileSaved;
        public event EventHandler ModelsChanged;
        internal void RaiseModelsChanged() => ModelsChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Saves the document (the stand-in only records the name and raises the events).</summary>
        public void SaveFile(string name)
        {
            FileSaving?.Invoke(this, new FileSaveEventArgs(name));
            FileName = name;
            FileSaved?.Invoke(this, new FileSaveEventArgs(name));
        }

        public void Dispose() { }
    }

    public class DocumentInfo : GroupItem { }

    /// <summary>A sheet's kind: the 3D model sheet (ModelBase, seen as View3d) or a 2D sheet.</summary>
    public enum SheetType { Sheet2d = 0, ModelBase = 1, View3d = ModelBase }

    public class SheetInfo : SavedItem
    {
        public SheetInfo(string id, SheetType type) { Id = id; SheetType = type; }
        public string Id { get; }
        public SheetType SheetType { get; }
    }

    public enum Tool { None = 0, Select = 1, SelectBox = 2, Walk = 3, Orbit = 4, Pan = 5, Zoom = 6, ZoomBox = 7, Examine = 8, Animation = 9, Section = 10 }

    /// <summary>The document's current tool.</summary>
    public class DocumentTool
    {
        public Tool Value { get; set; } = Tool.Select;
    }

    public class DocumentGrids
    {
        public List<GridSystem> Systems { get; } = new List<GridSystem>();
        public GridSystem ActiveSystem { get; set; }
    }

    public class GridLevel
    {
        public GridLevel(string name, double elevation) { DisplayName = name; Elevation = elevation; }
        public string DisplayName { get; }
        public double Elevation { get; }
    }
    public class GridLine
    {
        /// <summary>A grid line through Point along Direction (plan, Z ignored).</summary>
        public GridLine(string name, Point3D point, Vector3D direction) { DisplayName = name; Point = point; Direction = direction; }
        public string DisplayName { get; }
        public Point3D Point { get; }
        public Vector3D Direction { get; }
        internal double DistanceTo(Point3D p)
        {
            var d = new Vector3D(Direction.X, Direction.Y, 0).Normalize();
            var v = new Vector3D(p.X - Point.X, p.Y - Point.Y, 0);
            return Math.Abs(v.X * d.Y - v.Y * d.X);
        }
    }
    public class GridLevelCollection : System.Collections.ObjectModel.Collection<GridLevel> { }
    public class GridIntersection
    {
        public GridLevel Level { get; set; }
        public GridLine Line1 { get; set; }
        public GridLine Line2 { get; set; }
        public Point3D Position { get; set; }
    }
    public class GridSystem
    {
        /// <summary>Levels by rising elevation.</summary>
        public GridLevelCollection Levels { get; } = new GridLevelCollection();
        public List<GridLine> Lines { get; } = new List<GridLine>();
        /// <summary>The level the point is on (the highest at or below it) and the two nearest crossing lines; null when the grid has no such.</summary>
        public GridIntersection ClosestIntersection(Point3D p)
        {
            var level = Levels.Where(l => l.Elevation <= p.Z).OrderByDescending(l => l.Elevation).FirstOrDefault() ?? Levels.OrderBy(l => l.Elevation).FirstOrDefault();
            var lines = Lines.OrderBy(l => l.DistanceTo(p)).ToList();
            if (level == null || lines.Count < 2) return null;
            var second = lines.Skip(1).FirstOrDefault(l => Math.Abs(l.Direction.Normalize().Cross(lines[0].Direction.Normalize()).Length) > 1e-6);
            if (second == null) return null;
            return new GridIntersection { Level = level, Line1 = lines[0], Line2 = second, Position = p };
        }
        public string DisplayName { get; set; }
        public Transform3D Transform { get; set; } = Transform3D.Identity;
        public Vector3D Origin { get; set; } = new Vector3D();
    }

    public class Model
    {
        public Model(string fileName, ModelItem rootItem)
        {
            FileName = fileName; SourceFileName = fileName; RootItem = rootItem;
            rootItem.SetModel(this);
        }
        public string FileName { get; set; }
        public string SourceFileName { get; set; }
        public string Creator { get; set; } = "";
        public Guid Guid { get; set; } = Guid.NewGuid();
        public Guid SourceGuid { get; set; } = Guid.NewGuid();
        public ModelItem RootItem { get; }
        public Units Units { get; set; } = Units.Meters;
        public Transform3D Transform { get; set; } = Transform3D.Identity;
        public Document Document { get; internal set; }
        // The model's axes; the Has flags tell whether its source file set them (else the defaults: Y front and north, Z up).
        UnitVector3D front = new UnitVector3D(0, 1, 0), up = new UnitVector3D(0, 0, 1), north = new UnitVector3D(0, 1, 0);
        public bool HasFrontVector { get; private set; }
        public bool HasUpVector { get; private set; }
        public bool HasNorthVector { get; private set; }
        public UnitVector3D FrontVector { get => front; set { front = value; HasFrontVector = true; } }
        public UnitVector3D UpVector { get => up; set { up = value; HasUpVector = true; } }
        public UnitVector3D NorthVector { get => north; set { north = value; HasNorthVector = true; } }
        public UnitVector3D RightVector => new UnitVector3D(front.Cross(up));
        public Point3D SurveyPoint { get; set; }
        public bool IsHidden { get; set; }
        public Model Parent { get; set; }
        public bool IsTransformReflected => Transform.Linear.Determinant < 0;
    }

    public class ModelItem : IEquatable<ModelItem>
    {
        readonly List<ModelItem> children = new List<ModelItem>();
        Model model;

        public ModelItem(string displayName, string classDisplayName = "", string className = "")
        {
            DisplayName = displayName; ClassDisplayName = classDisplayName; ClassName = className;
            InstanceGuid = Guid.NewGuid();
            // Every item has the Item category: its name, type and GUID.
            PropertyCategories.Add(PropertyCategoryNames.Item, "Item")
                .Add(DataPropertyNames.ItemName, "Name", VariantData.FromDisplayString(displayName))
                .Add(DataPropertyNames.ItemType, "Type", VariantData.FromDisplayString(classDisplayName))
                .Add(DataPropertyNames.ItemGuid, "GUID", VariantData.FromDisplayString(InstanceGuid.ToString()));
        }

        public string DisplayName { get; set; }
        public string ClassDisplayName { get; set; }
        public string ClassName { get; set; }
        public Guid InstanceGuid { get; set; }
        public ModelItem Parent { get; private set; }
        public ModelItemEnumerableCollection Children => new ModelItemEnumerableCollection(children);
        public ModelItemEnumerableCollection Descendants => new ModelItemEnumerableCollection(children.SelectMany(c => c.DescendantsAndSelf));
        public ModelItemEnumerableCollection DescendantsAndSelf => new ModelItemEnumerableCollection(new[] { this }.Concat(children.SelectMany(c => c.DescendantsAndSelf)));
        public ModelItemEnumerableCollection Ancestors => new ModelItemEnumerableCollection(AncestorsOf(this));
        public ModelItemEnumerableCollection AncestorsAndSelf => new ModelItemEnumerableCollection(new[] { this }.Concat(AncestorsOf(this)));
        static IEnumerable<ModelItem> AncestorsOf(ModelItem i) { for (var p = i.Parent; p != null; p = p.Parent) yield return p; }
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();
        public ModelGeometry Geometry { get; set; }
        /// <summary>The items that are instances of the same thing as this one (this one first).</summary>
        public ModelItemEnumerableCollection Instances => new ModelItemEnumerableCollection(instanceGroup ?? new List<ModelItem> { this });
        List<ModelItem> instanceGroup;
        /// <summary>Makes the items instances of one another.</summary>
        public static void MakeInstances(params ModelItem[] items) { var g = items.ToList(); foreach (var i in items) i.instanceGroup = g; }
        public bool HasGeometry => Geometry != null;
        public bool IsHidden { get; set; }
        public bool IsRequired { get; set; }
        public bool IsCollection { get; set; }
        public bool IsComposite { get; set; }
        public bool IsInsert { get; set; }
        public bool IsLayer { get; set; }
        public bool IsGroup => children.Count > 0 && !IsInsert;
        public bool IsFrozen { get; set; }
        public bool HasModel => model != null && model.RootItem == this;
        public Model Model => model;
        public Model OwnerModel { get { for (var i = this; i != null; i = i.Parent) if (i.model != null) return i.model; return null; } }
        public int InstanceHashCode => InstanceGuid.GetHashCode();
        /// <summary>Transform from this item's space to the world: the parents' transforms composed.</summary>
        public Transform3D Transform { get; set; } = Transform3D.Identity;

        internal void SetModel(Model m) { model = m; }

        public ModelItem Add(ModelItem child) { child.Parent = this; children.Add(child); return child; }

        public BoundingBox3D BoundingBox() => BoundingBox(true);
        public BoundingBox3D BoundingBox(bool ignoreHidden)
        {
            BoundingBox3D bb = null;
            foreach (var i in DescendantsAndSelf)
            {
                if (ignoreHidden && i.IsHidden) continue;
                if (i.Geometry?.BoundingBox == null) continue;
                bb = bb == null ? i.Geometry.BoundingBox : bb.Extend(i.Geometry.BoundingBox);
            }
            return bb ?? new BoundingBox3D();
        }

        public ModelItem FindFirstGeometry() => DescendantsAndSelf.FirstOrDefault(i => i.HasGeometry);

        public bool Equals(ModelItem other) => ReferenceEquals(this, other);
        public override string ToString() => DisplayName;
    }

    public class ModelItemEnumerableCollection : IEnumerable<ModelItem>
    {
        readonly IEnumerable<ModelItem> items;
        public ModelItemEnumerableCollection(IEnumerable<ModelItem> items) { this.items = items ?? Enumerable.Empty<ModelItem>(); }
        public ModelItem First => items.FirstOrDefault();
        public bool IsEmpty => !items.Any();
        public int Count => items.Count();
        public IEnumerator<ModelItem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public ModelItemEnumerableCollection Where(Func<ModelItem, bool> predicate) => new ModelItemEnumerableCollection(items.Where(predicate));
        public ModelItemEnumerableCollection Where(SearchCondition condition) => new ModelItemEnumerableCollection(items.Where(condition.Matches));
        public void CopyTo(ICollection<ModelItem> c) { foreach (var i in items) c.Add(i); }
    }

    public class ModelItemCollection : Collection<ModelItem>
    {
        public ModelItemCollection() { }
        public ModelItemCollection(IEnumerable<ModelItem> items) { AddRange(items); }
        public void AddRange(IEnumerable<ModelItem> items) { foreach (var i in items) Add(i); }
        public void CopyFrom(IEnumerable<ModelItem> items) { Clear(); AddRange(items); }
        public ModelItem First => Count > 0 ? this[0] : null;
        public bool IsEmpty => Count == 0;
        public ModelItemEnumerableCollection DescendantsAndSelf => new ModelItemEnumerableCollection(this.SelectMany(i => i.DescendantsAndSelf));
        public ModelItemEnumerableCollection Descendants => new ModelItemEnumerableCollection(this.SelectMany(i => i.Descendants));
        public Interop.LcOaPathLinkVector InternalGetPaths() => new Interop.LcOaPathLinkVector(this);
        public BoundingBox3D BoundingBox()
        {
            BoundingBox3D bb = null;
            foreach (var i in this) { var b = i.BoundingBox(); bb = bb == null ? b : bb.Extend(b); }
            return bb ?? new BoundingBox3D();
        }
    }

    public enum VariantDataType
    {
        None, Boolean, DateTime, Double, DoubleAngle, DoubleArea, DoubleLength, DoubleVolume,
        DisplayString, IdentifierString, Int32, NamedConstant, Point2D, Point3D,
    }

    public class NamedConstant
    {
        public NamedConstant(string name) : this(name, name) { }
        public NamedConstant(string name, string displayName) { Name = name; DisplayName = displayName ?? name; }
        public NamedConstant(int value, string name, string displayName = null) { Value = value; Name = name; DisplayName = displayName ?? name; }
        public int Value { get; }
        public string Name { get; }
        public string DisplayName { get; }
    }

    public class VariantData
    {
        readonly object value;
        VariantData(VariantDataType type, object value) { DataType = type; this.value = value; }
        public VariantDataType DataType { get; }
        public bool IsNone => DataType == VariantDataType.None;
        public bool IsDisplayString => DataType == VariantDataType.DisplayString;
        public bool IsIdentifierString => DataType == VariantDataType.IdentifierString;
        public bool IsDouble => DataType == VariantDataType.Double;
        public bool IsInt32 => DataType == VariantDataType.Int32;
        public bool IsBoolean => DataType == VariantDataType.Boolean;

        public static VariantData FromDisplayString(string s) => new VariantData(VariantDataType.DisplayString, s);
        public static VariantData FromIdentifierString(string s) => new VariantData(VariantDataType.IdentifierString, s);
        public static VariantData FromDouble(double d) => new VariantData(VariantDataType.Double, d);
        public static VariantData FromDoubleLength(double d) => new VariantData(VariantDataType.DoubleLength, d);
        public static VariantData FromDoubleArea(double d) => new VariantData(VariantDataType.DoubleArea, d);
        public static VariantData FromDoubleVolume(double d) => new VariantData(VariantDataType.DoubleVolume, d);
        public static VariantData FromDoubleAngle(double d) => new VariantData(VariantDataType.DoubleAngle, d);
        public static VariantData FromInt32(int i) => new VariantData(VariantDataType.Int32, i);
        public static VariantData FromBoolean(bool b) => new VariantData(VariantDataType.Boolean, b);
        public static VariantData FromDateTime(DateTime d) => new VariantData(VariantDataType.DateTime, d);
        public static VariantData FromNamedConstant(NamedConstant c) => new VariantData(VariantDataType.NamedConstant, c);
        public static VariantData FromPoint3D(Point3D p) => new VariantData(VariantDataType.Point3D, p);
        public static VariantData FromNone() => new VariantData(VariantDataType.None, null);

        public string ToDisplayString() => DataType == VariantDataType.NamedConstant ? ((NamedConstant)value).DisplayName : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        public string ToIdentifierString() => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        public double ToDouble() => Convert.ToDouble(value);
        public double ToDoubleLength() => Convert.ToDouble(value);
        public double ToDoubleArea() => Convert.ToDouble(value);
        public double ToDoubleVolume() => Convert.ToDouble(value);
        public double ToDoubleAngle() => Convert.ToDouble(value);
        public int ToInt32() => Convert.ToInt32(value);
        public bool ToBoolean() => Convert.ToBoolean(value);
        public DateTime ToDateTime() => (DateTime)value;
        public NamedConstant ToNamedConstant() => (NamedConstant)value;
        public Point3D ToPoint3D() => (Point3D)value;
        public override string ToString() => DataType + ":" + ToDisplayString();
    }

    public class DataProperty
    {
        public DataProperty(string name, string displayName, VariantData value) { Name = name; DisplayName = displayName ?? name; Value = value; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public VariantData Value { get; set; }
        public string CombinedName => Name;
    }

    public class DataPropertyCollection : Collection<DataProperty>
    {
        public DataProperty FindPropertyByName(string name) => this.FirstOrDefault(p => p.Name == name);
        public DataProperty FindPropertyByDisplayName(string name) => this.FirstOrDefault(p => p.DisplayName == name);
    }

    public class PropertyCategory
    {
        public PropertyCategory(string name, string displayName = null) { Name = name; DisplayName = displayName ?? name; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();
        public PropertyCategory Add(string name, string displayName, VariantData value) { Properties.Add(new DataProperty(name, displayName, value)); return this; }
        public DataProperty FindPropertyByName(string name) => Properties.FindPropertyByName(name);
        public DataProperty FindPropertyByDisplayName(string name) => Properties.FindPropertyByDisplayName(name);
    }

    public class PropertyCategoryCollection : Collection<PropertyCategory>
    {
        public PropertyCategory FindCategoryByName(string name) => this.FirstOrDefault(c => c.Name == name);
        public PropertyCategory FindCategoryByDisplayName(string name) => this.FirstOrDefault(c => c.DisplayName == name);
        public DataProperty FindPropertyByName(string categoryName, string propertyName) => FindCategoryByName(categoryName)?.FindPropertyByName(propertyName);
        public DataProperty FindPropertyByDisplayName(string categoryName, string propertyName) => FindCategoryByDisplayName(categoryName)?.FindPropertyByDisplayName(propertyName);
        public PropertyCategory Add(string name, string displayName = null) { var c = new PropertyCategory(name, displayName); Add(c); return c; }
    }

    [Flags]
    public enum PrimitiveTypes { None = 0, Triangles = 1, Lines = 2, Points = 4, SnapPoints = 8, Text = 16, Solids = 32 }

    /// <summary>An item's geometry: a triangle list in the item's space, its colour and transparency.</summary>
    public class ModelGeometry
    {
        public ModelGeometry(ModelItem item, double[] positions, int[] triangles)
        {
            Item = item; Positions = positions; Triangles = triangles; item.Geometry = this;
            if (item.PropertyCategories.FindCategoryByName(PropertyCategoryNames.Geometry) == null)
                item.PropertyCategories.Add(PropertyCategoryNames.Geometry, "Geometry");
            // The Item category's icon of a geometry node.
            var itemCat = item.PropertyCategories.FindCategoryByName(PropertyCategoryNames.Item) ?? item.PropertyCategories.Add(PropertyCategoryNames.Item, "Item");
            if (itemCat.FindPropertyByName(DataPropertyNames.ItemIcon) == null)
                itemCat.Add(DataPropertyNames.ItemIcon, "Icon", VariantData.FromNamedConstant(new NamedConstant(DataPropertyNames.ItemIcon + ":8", "Geometry")));
            OriginalColor = ActiveColor = PermanentColor = new Color(0.7, 0.7, 0.7);
        }
        public ModelItem Item { get; }
        /// <summary>x,y,z per vertex, item space.</summary>
        public double[] Positions { get; }
        /// <summary>three vertex indices per triangle.</summary>
        public int[] Triangles { get; }
        public PrimitiveTypes PrimitiveTypes => Triangles.Length > 0 ? PrimitiveTypes.Triangles : PrimitiveTypes.None;
        public int PrimitiveCount => Triangles.Length / 3;
        public int FragmentCount { get; set; } = 1;
        public Color OriginalColor { get; set; }
        public Color ActiveColor { get; set; }
        public Color PermanentColor { get; set; }
        public double OriginalTransparency { get; set; }
        public double ActiveTransparency { get; set; }
        public double PermanentTransparency { get; set; }
        public bool IsSolid { get; set; } = true;
        /// <summary>The move the user applied to this geometry (identity when none).</summary>
        public Transform3D PermanentOverrideTransform { get; set; } = Transform3D.Identity;
        public BoundingBox3D BoundingBox
        {
            get
            {
                if (Positions.Length < 3) return null;
                var w = Item.Transform;
                var pts = Enumerable.Range(0, Positions.Length / 3).Select(i => w.Apply(new Point3D(Positions[3 * i], Positions[3 * i + 1], Positions[3 * i + 2]))).ToList();
                return new BoundingBox3D(new Point3D(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new Point3D(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }
    }

    public class Color : IEquatable<Color>
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        public double R { get; } public double G { get; } public double B { get; }
        public static Color Red => new Color(1, 0, 0);
        public static Color Green => new Color(0, 1, 0);
        public static Color Blue => new Color(0, 0, 1);
        public static Color White => new Color(1, 1, 1);
        public static Color Black => new Color(0, 0, 0);
        public static Color FromByteRGB(byte r, byte g, byte b) => new Color(r / 255.0, g / 255.0, b / 255.0);
        public byte[] ToByteRGB() => new[] { (byte)Math.Round(R * 255), (byte)Math.Round(G * 255), (byte)Math.Round(B * 255) };
        public bool Equals(Color o) => o != null && R == o.R && G == o.G && B == o.B;
        public override bool Equals(object o) => Equals(o as Color);
        public override int GetHashCode() => (R, G, B).GetHashCode();
        public override string ToString() => $"{R},{G},{B}";
    }
}
