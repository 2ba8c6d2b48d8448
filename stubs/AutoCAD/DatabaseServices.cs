// Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD .NET API), part 1: the in-memory drawing
// database, object ids, handles, transactions, symbol tables, dictionaries and layouts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Gigameters = 17, Astronomical = 18, LightYears = 19, Parsecs = 20,
        USSurveyFeet = 21, USSurveyInch = 22, USSurveyYard = 23, USSurveyMile = 24,
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override bool Equals(object obj) => obj is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>Identifies an object of a database; in the stand-in, the database plus the object's handle.</summary>
    public struct ObjectId : IComparable<ObjectId>
    {
        private readonly Database m_db;
        private readonly long m_handle;
        internal ObjectId(Database db, long handle) { m_db = db; m_handle = handle; }
        public ObjectId(IntPtr oldId) { m_db = null; m_handle = oldId.ToInt64(); }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => m_db == null || m_handle == 0;
        public bool IsValid => !IsNull && m_db.Contains(m_handle);
        public bool IsErased => !IsNull && m_db.Find(m_handle) is DBObject o && o.IsErased;
        public Handle Handle => new Handle(m_handle);
        public Database Database => m_db;
        public IntPtr OldIdPtr => new IntPtr(m_handle);
        public RXClass ObjectClass => IsNull ? null : m_db.Find(m_handle)?.GetRXClass();
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            var o = IsNull ? null : m_db.Find(m_handle);
            if (o == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (o.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            return o;
        }
        public DBObject Open(OpenMode mode) => GetObject(mode);

        public static bool operator ==(ObjectId a, ObjectId b) => a.m_handle == b.m_handle && (a.m_handle == 0 || ReferenceEquals(a.m_db, b.m_db));
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object obj) => obj is ObjectId id && id == this;
        public override int GetHashCode() => m_handle.GetHashCode();
        public int CompareTo(ObjectId other) => m_handle.CompareTo(other.m_handle);
        public override string ToString() => "(" + m_handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            if (MinPoint == MaxPoint && MinPoint == Point3d.Origin && p != Point3d.Origin && !m_set) { MinPoint = p; MaxPoint = p; m_set = true; return; }
            m_set = true;
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        private bool m_set;
        public void TransformBy(Matrix3d m)
        {
            var a = MinPoint; var b = MaxPoint; m_set = false; MinPoint = MaxPoint = Point3d.Origin;
            foreach (var x in new[] { a.X, b.X }) foreach (var y in new[] { a.Y, b.Y }) foreach (var z in new[] { a.Z, b.Z }) AddPoint(new Point3d(x, y, z).TransformBy(m));
        }
        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public enum DxfCode { Invalid = -9999, Start = 0, Text = 1, XTextString = 2, BlockName = 2, LayerName = 8, Real = 40, Int16 = 70, Int32 = 90, ExtendedDataRegAppName = 1001, ExtendedDataAsciiString = 1000, ExtendedDataReal = 1040, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071, SoftPointerId = 330, HardPointerId = 340 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => $"({TypeCode},{Value})";
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> m_values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { m_values.AddRange(values); }
        public void Add(TypedValue value) => m_values.Add(value);
        public TypedValue[] AsArray() => m_values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => m_values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Base of every object stored in a database.</summary>
    public abstract class DBObject : Drawable
    {
        private readonly Dictionary<string, ResultBuffer> m_xdata = new Dictionary<string, ResultBuffer>();
        protected DBObject() { }
        protected internal DBObject(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }

        public ObjectId ObjectId { get; internal set; }
        public override ObjectId Id => ObjectId;
        public ObjectId OwnerId { get; set; }
        public Database Database => ObjectId.Database;
        public Handle Handle => ObjectId.Handle;
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; private set; } = true;
        public ObjectId ExtensionDictionary { get; private set; }
        public override bool IsPersistent => !ObjectId.IsNull;

        public void UpgradeOpen() { IsWriteEnabled = true; }
        public void Erase() => Erase(true);
        public void Erase(bool erasing) { IsErased = erasing; }
        public void Close() { }
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var d = new DBDictionary();
            ExtensionDictionary = Database.AddObject(d, ObjectId);
        }

        /// <summary>Extended data: a buffer starting with the registered application name (1001).</summary>
        public ResultBuffer XData
        {
            get
            {
                if (m_xdata.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var v in m_xdata.Values) foreach (var t in v) rb.Add(t);
                return rb;
            }
            set
            {
                if (value == null) return;
                string app = null; ResultBuffer cur = null;
                foreach (var t in value)
                {
                    if (t.TypeCode == (short)DxfCode.ExtendedDataRegAppName) { app = (string)t.Value; cur = new ResultBuffer(); m_xdata[app] = cur; }
                    cur?.Add(t);
                }
            }
        }
    }

    /// <summary>The in-memory drawing: all objects by handle, with the standard tables and dictionaries.</summary>
    public sealed class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        private long m_nextHandle = 1;
        private readonly Dictionary<string, object> m_vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Database() : this(true, false) { }
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (!buildDefaultDrawing) return;
            var bt = new BlockTable(); BlockTableId = AddObject(bt, ObjectId.Null);
            var lt = new LayerTable(); LayerTableId = AddObject(lt, ObjectId.Null);
            TextStyleTableId = AddObject(new TextStyleTable(), ObjectId.Null);
            LinetypeTableId = AddObject(new LinetypeTable(), ObjectId.Null);
            ViewTableId = AddObject(new ViewTable(), ObjectId.Null);
            ViewportTableId = AddObject(new ViewportTable(), ObjectId.Null);
            RegAppTableId = AddObject(new RegAppTable(), ObjectId.Null);
            var nod = new DBDictionary(); NamedObjectsDictionaryId = AddObject(nod, ObjectId.Null);
            var layouts = new DBDictionary(); LayoutDictionaryId = AddObject(layouts, NamedObjectsDictionaryId); nod.SetAt("ACAD_LAYOUT", layouts);
            var mats = new DBDictionary(); MaterialDictionaryId = AddObject(mats, NamedObjectsDictionaryId); nod.SetAt("ACAD_MATERIAL", mats);
            var vs = new DBDictionary(); VisualStyleDictionaryId = AddObject(vs, NamedObjectsDictionaryId); nod.SetAt("ACAD_VISUALSTYLE", vs);
            // a new drawing holds AutoCAD's standard visual styles
            foreach (var style in new[] { "2dWireframe", "Wireframe", "Hidden", "Realistic", "Conceptual", "Shaded", "Shaded with edges", "Shades of Gray", "Sketchy", "X-Ray" })
                vs.SetAt(style, new DBVisualStyle { Name = style });
            var layer0 = new LayerTableRecord { Name = "0" }; lt.Add(layer0); Clayer = layer0.ObjectId;
            var cont = new LinetypeTableRecord { Name = "Continuous" }; ((LinetypeTable)LinetypeTableId.GetObject(OpenMode.ForWrite)).Add(cont);
            ((TextStyleTable)TextStyleTableId.GetObject(OpenMode.ForWrite)).Add(new TextStyleTableRecord { Name = "Standard" });
            ((ViewportTable)ViewportTableId.GetObject(OpenMode.ForWrite)).Add(new ViewportTableRecord { Name = "*Active" });
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace }; bt.Add(ms);
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace }; bt.Add(ps);
            var model = new Layout { LayoutName = "Model", TabOrder = 0, ModelType = true }; AddObject(model, LayoutDictionaryId); layouts.SetAt("Model", model);
            model.BlockTableRecordId = ms.ObjectId; ms.LayoutId = model.ObjectId;
            var l1 = new Layout { LayoutName = "Layout1", TabOrder = 1 }; AddObject(l1, LayoutDictionaryId); layouts.SetAt("Layout1", l1);
            l1.BlockTableRecordId = ps.ObjectId; ps.LayoutId = l1.ObjectId;
            CurrentSpaceId = ms.ObjectId;
            Insunits = UnitsValue.Millimeters;
        }

        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (!obj.ObjectId.IsNull) return obj.ObjectId;
            long h = m_nextHandle++;
            m_objects[h] = obj;
            obj.ObjectId = new ObjectId(this, h);
            obj.OwnerId = owner;
            return obj.ObjectId;
        }
        internal bool Contains(long handle) => m_objects.ContainsKey(handle);
        internal DBObject Find(long handle) => m_objects.TryGetValue(handle, out var o) ? o : null;

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId ViewTableId { get; }
        public ObjectId ViewportTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId MaterialDictionaryId { get; }
        public ObjectId VisualStyleDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId CurrentViewportTableRecordId => ((ViewportTable)ViewportTableId.GetObject(OpenMode.ForRead))["*Active"];
        public ObjectId Clayer { get; set; }
        /// <summary>The drawing's GeoLocationData, or Null when it has none.</summary>
        public ObjectId GeoDataObject { get; internal set; }
        public string Filename { get; set; } = "";
        public string OriginalFileName { get; set; } = "";
        public UnitsValue Insunits { get; set; }
        public bool TileMode { get; set; } = true;
        public Point3d Extmin { get; set; } = Point3d.Origin;
        public Point3d Extmax { get; set; } = Point3d.Origin;
        public Point2d Plimmin { get; set; } = Point2d.Origin;
        public Point2d Plimmax { get; set; } = new Point2d(420, 297);
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo();
        public int ApproxNumObjects => m_objects.Count;

        public object GetVariable(string name) => m_vars.TryGetValue(name, out var v) ? v : null;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
            => m_objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = GetObjectId(false, objHandle, 0);
            return !id.IsNull;
        }

        /// <summary>The xref graph: this drawing as root, one node per external-reference block.</summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            var graph = new XrefGraph();
            var root = new XrefGraphNode(System.IO.Path.GetFileNameWithoutExtension(Filename), BlockTableId, this, XrefStatus.Resolved);
            graph.Add(root);
            foreach (ObjectId id in (BlockTable)BlockTableId.GetObject(OpenMode.ForRead))
            {
                var btr = (BlockTableRecord)id.GetObject(OpenMode.ForRead);
                if (btr.IsFromExternalReference)
                {
                    var n = new XrefGraphNode(btr.Name, btr.ObjectId, btr.XrefDatabase, btr.XrefStatus);
                    graph.Add(n); root.AddChild(n);
                }
            }
            return graph;
        }

        public void ReadDwgFile(string fileName, System.IO.FileShare mode, bool allowCPConversion, string password)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Runtime.Exception(ErrorStatus.eNullFileName);
            if (!System.IO.File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound);
            Filename = fileName; OriginalFileName = fileName;
        }
        public void SaveAs(string fileName, DwgVersion version)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Runtime.Exception(ErrorStatus.eNullFileName);
            // the drawing stays in memory; its file is written so the drawing counts as saved there
            System.IO.File.WriteAllText(fileName, "AutoCAD drawing (stand-in): " + ApproxNumObjects + " objects\n");
            Filename = fileName;
        }
        public void CloseInput(bool closeFile) { }

        /// <summary>Every live object of the given managed type (a helper for the stand-in's host).</summary>
        public IEnumerable<T> ObjectsOfType<T>() where T : DBObject => m_objects.Values.OfType<T>().Where(o => !o.IsErased);
    }

    public enum DwgVersion { Current = 0, AC1800 = 1, AC1021 = 2, AC1024 = 3, AC1027 = 4, AC1032 = 5, Newest = 5 }

    public sealed class DatabaseSummaryInfo
    {
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Author { get; set; } = "";
        public string Comments { get; set; } = "";
        public string RevisionNumber { get; set; } = "";
        public Dictionary<string, string> CustomProperties { get; } = new Dictionary<string, string>();
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
        public static HostApplicationServicesCurrent Current { get; } = new HostApplicationServicesCurrent();
    }

    public sealed class HostApplicationServicesCurrent
    {
        public string FindFile(string fileName, Database db, FindFileHint hint) => System.IO.File.Exists(fileName) ? fileName : throw new Runtime.Exception(ErrorStatus.FileNotFound);
        public string UserRegistryProductRootKey { get; set; } = @"Software\Autodesk\AutoCAD\R24.0\ACAD-4101:409";
        public string Product => "AutoCAD";
        public string Program => "acad";
        public string CompanyName => "Autodesk";
    }

    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ArxApplication = 7, FontMapFile = 8, UnderlayFile = 9 }

    public class TransactionManager
    {
        private readonly Database m_db;
        private readonly Stack<Transaction> m_stack = new Stack<Transaction>();
        internal TransactionManager(Database db) { m_db = db; }
        public Transaction StartTransaction() { var t = new Transaction(this); m_stack.Push(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(null);
        internal void End(Transaction t) { if (m_stack.Count > 0 && m_stack.Peek() == t) m_stack.Pop(); }
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
    }

    /// <summary>Objects opened in a transaction are the live objects; Abort undoes nothing in the stand-in,
    /// except that objects added through it are erased again.</summary>
    public class Transaction : DisposableWrapper
    {
        private readonly TransactionManager m_tm;
        private readonly List<DBObject> m_added = new List<DBObject>();
        private bool m_done;
        internal Transaction(TransactionManager tm) { m_tm = tm; }
        public TransactionManager TransactionManager => m_tm;
        public virtual DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => id.GetObject(mode, openErased);
        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) m_added.Add(obj); }
        public virtual void Commit() { m_done = true; m_tm?.End(this); }
        public virtual void Abort()
        {
            if (!m_done) foreach (var o in m_added) o.Erase();
            m_done = true; m_tm?.End(this);
        }
        protected override void Dispose(bool disposing)
        {
            if (!m_done) Abort();
            base.Dispose(disposing);
        }
    }

    public class OpenCloseTransaction : Transaction
    {
        public OpenCloseTransaction() : base(null) { }
        internal OpenCloseTransaction(TransactionManager tm) : base(tm) { }
    }

    /// <summary>Base of the symbol tables: records by name, in insertion order.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>, IEnumerable
    {
        private readonly List<ObjectId> m_ids = new List<ObjectId>();
        public bool Has(string name) => !this[name].IsNull;
        public bool Has(ObjectId id) => m_ids.Contains(id);
        public ObjectId this[string name]
        {
            get
            {
                foreach (var id in m_ids)
                    if (id.GetObject(OpenMode.ForRead) is SymbolTableRecord r && !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) return id;
                return ObjectId.Null;
            }
        }
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, record.Name);
            var id = Database.AddObject(record, ObjectId);
            m_ids.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => m_ids.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class ViewTable : SymbolTable { }
    public sealed class ViewportTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
        public double TextSize { get; set; }
    }
    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
    }
    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 297;
        public double Width { get; set; } = 420;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        public bool PerspectiveEnabled { get; set; }
        public double LensLength { get; set; } = 50;
        public bool FrontClipEnabled { get; set; }
        public bool BackClipEnabled { get; set; }
        public double FrontClipDistance { get; set; }
        public double BackClipDistance { get; set; }
        public bool FrontClipAtEye { get; set; }
        public ObjectId VisualStyleId { get; set; }
    }
    public sealed class ViewTableRecord : AbstractViewTableRecord
    {
        public bool IsPaperspaceView { get; set; }
        public string CategoryName { get; set; } = "";
    }
    public sealed class ViewportTableRecord : AbstractViewTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsHidden { get; set; }
        public bool IsLocked { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public ObjectId MaterialId { get; set; }
        public Colors.Transparency Transparency { get; set; }
        public string Description { get; set; } = "";
    }

    public enum XrefStatus { NotAnXref = 0, Resolved = 1, Unloaded = 2, Unreferenced = 3, FileNotFound = 4, Unresolved = 5 }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> m_entities = new List<ObjectId>();
        private readonly List<ObjectId> m_references = new List<ObjectId>();

        public Point3d Origin { get; set; }
        public ObjectId LayoutId { get; set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        public bool IsDynamicBlock { get; set; }
        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
        public bool IsFromOverlayReference { get; set; }
        public bool IsUnloaded => XrefStatus == XrefStatus.Unloaded;
        public string PathName { get; set; } = "";
        public XrefStatus XrefStatus { get; set; } = XrefStatus.NotAnXref;
        public Database XrefDatabase { get; set; }
        public string Comments { get; set; } = "";

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            var id = Database.AddObject(entity, ObjectId);
            entity.OwnerId = ObjectId;
            m_entities.Add(id);
            if (entity is BlockReference br && br.BlockTableRecord.Database == Database)
                ((BlockTableRecord)br.BlockTableRecord.GetObject(OpenMode.ForWrite)).m_references.Add(id);
            return id;
        }
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) => new ObjectIdCollection(m_references.Where(i => !i.IsErased).ToArray());
        public IEnumerator<ObjectId> GetEnumerator() => m_entities.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class XrefGraph
    {
        private readonly List<XrefGraphNode> m_nodes = new List<XrefGraphNode>();
        internal void Add(XrefGraphNode n) => m_nodes.Add(n);
        public XrefGraphNode RootNode => m_nodes.Count > 0 ? m_nodes[0] : null;
        public XrefGraphNode GetXrefNode(int index) => m_nodes[index];
        public XrefGraphNode GetXrefNode(string name) => m_nodes.FirstOrDefault(n => n.Name == name);
        public XrefGraphNode GetXrefNode(ObjectId btrId) => m_nodes.FirstOrDefault(n => n.BlockTableRecordId == btrId);
        public bool IsEmpty => m_nodes.Count == 0;
    }

    public sealed class XrefGraphNode
    {
        private readonly List<XrefGraphNode> m_children = new List<XrefGraphNode>();
        internal XrefGraphNode(string name, ObjectId btrId, Database db, XrefStatus status) { Name = name; BlockTableRecordId = btrId; Database = db; XrefStatus = status; }
        internal void AddChild(XrefGraphNode n) => m_children.Add(n);
        public string Name { get; }
        public ObjectId BlockTableRecordId { get; }
        public Database Database { get; }
        public XrefStatus XrefStatus { get; }
        public bool IsNested => false;
        public int NumOut => m_children.Count;
        public XrefGraphNode Out(int index) => m_children[index];
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>A visual style of the drawing's ACAD_VISUALSTYLE dictionary.</summary>
    public class DBVisualStyle : DBObject
    {
        public string Name { get; set; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>, IEnumerable
    {
        private readonly List<DBDictionaryEntry> m_entries = new List<DBDictionaryEntry>();
        public int Count => m_entries.Count;
        public bool Contains(string key) => m_entries.Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        public bool Contains(ObjectId id) => m_entries.Any(e => e.Value == id);
        public ObjectId GetAt(string key)
        {
            foreach (var e in m_entries) if (string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)) return e.Value;
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
        }
        public ObjectId this[string key] => GetAt(key);
        public ObjectId SetAt(string key, DBObject value)
        {
            if (value.ObjectId.IsNull) { if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase); Database.AddObject(value, ObjectId); }
            m_entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            m_entries.Add(new DBDictionaryEntry(key, value.ObjectId));
            return value.ObjectId;
        }
        public void Remove(string key) => m_entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => m_entries.Where(e => !e.Value.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings() { }
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; set; }
        public string PlotConfigurationName { get; set; } = "None";
        public string CanonicalMediaName { get; set; } = "ISO_A3_(420.00_x_297.00_MM)";
        public string CurrentStyleSheet { get; set; } = "";
        public PlotRotation PlotRotation { get; set; }
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public PlotPaperUnit PlotPaperUnits { get; set; } = PlotPaperUnit.Millimeters;
        public Extents2d PlotWindowArea { get; set; }
        public bool PlotCentered { get; set; }
        public bool UseStandardScale { get; set; } = true;
        public StdScaleType StdScaleType { get; set; } = StdScaleType.ScaleToFit;
        public void CopyFrom(PlotSettings other)
        {
            PlotConfigurationName = other.PlotConfigurationName; CanonicalMediaName = other.CanonicalMediaName; PlotRotation = other.PlotRotation;
            PlotType = other.PlotType; PlotPaperUnits = other.PlotPaperUnits; CurrentStyleSheet = other.CurrentStyleSheet;
        }
    }

    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public sealed class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();
        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            ps.PlotConfigurationName = plotDeviceName;
            if (mediaName != null) ps.CanonicalMediaName = mediaName;
        }
        public System.Collections.Specialized.StringCollection GetPlotDeviceList()
            => new System.Collections.Specialized.StringCollection { "None", "DWF6 ePlot.pc3", "PublishToWeb PNG.pc3", "DWG To PDF.pc3" };
        public System.Collections.Specialized.StringCollection GetCanonicalMediaNameList(PlotSettings ps)
            => new System.Collections.Specialized.StringCollection { ps.CanonicalMediaName };
    }

    public sealed class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        public string LayoutName { get; set; } = "";
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public Point2d Limits { get; set; }
        public Extents3d Extents { get; set; }
        /// <summary>Viewport ids of the layout's block, the overall paper-space viewport first.</summary>
        public ObjectIdCollection GetViewports()
        {
            var ids = new ObjectIdCollection();
            if (BlockTableRecordId.IsNull) return ids;
            foreach (ObjectId id in (BlockTableRecord)BlockTableRecordId.GetObject(OpenMode.ForRead))
                if (id.GetObject(OpenMode.ForRead) is Viewport) ids.Add(id);
            return ids;
        }
        public void Initialize() { }
    }

    public sealed class LayoutEventArgs : EventArgs
    {
        public LayoutEventArgs(ObjectId id, string name) { Id = id; Name = name; }
        public ObjectId Id { get; }
        public string Name { get; }
    }
    public delegate void LayoutEventHandler(object sender, LayoutEventArgs e);

    /// <summary>Layouts of the working database; the current one switches with CurrentLayout.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        private Database Db => HostApplicationServices.WorkingDatabase;
        private DBDictionary Layouts => (DBDictionary)Db.LayoutDictionaryId.GetObject(OpenMode.ForRead);
        private string m_current = "Model";
        public string CurrentLayout
        {
            get => m_current;
            set
            {
                if (!Layouts.Contains(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, value);
                m_current = value;
                var l = (Layout)Layouts.GetAt(value).GetObject(OpenMode.ForRead);
                Db.TileMode = l.ModelType;
                Db.CurrentSpaceId = l.BlockTableRecordId;
                LayoutSwitched?.Invoke(this, new LayoutEventArgs(l.ObjectId, value));
            }
        }
        public bool LayoutExists(string name) => Layouts.Contains(name);
        public ObjectId CreateLayout(string name)
        {
            if (LayoutExists(name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, name);
            var bt = (BlockTable)Db.BlockTableId.GetObject(OpenMode.ForWrite);
            var btr = new BlockTableRecord { Name = "*Paper_Space" + Layouts.Count };
            bt.Add(btr);
            var l = new Layout { LayoutName = name, TabOrder = Layouts.Count, BlockTableRecordId = btr.ObjectId };
            ((DBDictionary)Db.LayoutDictionaryId.GetObject(OpenMode.ForWrite)).SetAt(name, l);
            btr.LayoutId = l.ObjectId;
            return l.ObjectId;
        }
        public event LayoutEventHandler LayoutSwitched;
    }
}
