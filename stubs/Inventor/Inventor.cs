// Stand-in for the Autodesk Inventor API (Autodesk.Inventor.Interop.dll) and stdole's IPictureDisp:
// the members the Inventor add-in calls, over a small in-memory model the test or example host fills in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace stdole
{
    public interface IPictureDisp { }
}

namespace Inventor
{
    public enum EventTimingEnum { kBefore = 18689, kAfter = 18690, kAbort = 18691 }
    public enum HandlingCodeEnum { kEventNotHandled = 1, kEventHandled = 2, kEventCanceled = 3 }
    public enum CommandTypesEnum { kShapeEditCmdType = 1, kQueryOnlyCmdType = 2, kFileOperationsCmdType = 4, kNonShapeEditCmdType = 8 }
    public enum ButtonDisplayEnum { kAlwaysDisplayText = 1, kDisplayTextInLearningMode = 2, kNoTextWithIcon = 3 }
    public enum AppearanceSourceTypeEnum { kFaceHasNoOverrideApperance = 1, kFaceOverrideAppearance = 2, kFaceOverrideLocalColor = 3 }
    public enum AssetValueTypeEnum { kAssetValueTypeBoolean = 1, kAssetValueTypeColor = 2, kAssetValueTypeFloat = 3, kAssetValueTypeReference = 4, kAssetValueTextureType = 5, kAssetValueTypeInteger = 6, kAssetValueTypeString = 7 }
    public enum ValueTypeEnum { kStringType = 1, kIntegerType = 2, kDoubleType = 3, kBooleanType = 4 }
    public enum UnitsTypeEnum { kDefaultDisplayMassUnits = 1, kDefaultDisplayLengthUnits = 2, kCentimeterLengthUnits = 3, kMillimeterLengthUnits = 4, kInchLengthUnits = 5, kFootLengthUnits = 6, kMeterLengthUnits = 7 }
    public enum IOMechanismEnum { kFileBrowseIOMechanism = 1, kUnspecifiedIOMechanism = 2 }
    public enum PrintRangeEnum { kPrintAllSheets = 1, kPrintCurrentSheet = 2, kPrintSheetRange = 3 }
    public enum ViewOrientationTypeEnum { kDefaultViewOrientation = 1, kIsoTopRightViewOrientation = 2, kIsoTopLeftViewOrientation = 3, kIsoBottomRightViewOrientation = 4, kIsoBottomLeftViewOrientation = 5 }
    public enum ObjectTypeEnum { kComponentOccurrenceObject = 1, kComponentOccurrenceProxyObject = 2, kSurfaceBodyObject = 3, kViewObject = 4 }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);
    public delegate void UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler(NameValueMap Context);
    public delegate void ApplicationEventsSink_OnApplicationOptionChangeEventHandler(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void ApplicationEventsSink_OnCloseDocumentEventHandler(_Document DocumentObject, string FullDocumentName, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void ApplicationEventsSink_OnActivateDocumentEventHandler(_Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    /// <summary>The add-in's entry points, called by Inventor.</summary>
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
        void Deactivate();
        void ExecuteCommand(int CommandID);
        object Automation { get; }
    }

    public class ApplicationAddInSite
    {
        public Application Application { get; set; } = new Application();
    }

    /// <summary>A list indexed from 1, as Inventor's collections are.</summary>
    public class InvList<T> : IEnumerable
    {
        public readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public virtual T this[int index] => Items[index - 1];
        public void AddItem(T item) => Items.Add(item);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class NameValueMap : IEnumerable
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public int Count => values.Count;
        public object this[string name] { get => values.TryGetValue(name, out var v) ? v : null; set => values[name] = value; }
        public object get_Value(string name) => this[name];
        public void set_Value(string name, object value) => this[name] = value;
        public void Add(string Name, object Value) => values[Name] = Value;
        public IEnumerator GetEnumerator() => values.GetEnumerator();
    }

    public class Application
    {
        public Document ActiveDocument { get; set; }
        public View ActiveView { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; } = new SoftwareVersion();
        public ThemeManager ThemeManager { get; } = new ThemeManager();
        public UserInterfaceManager UserInterfaceManager { get; } = new UserInterfaceManager();
        public CommandManager CommandManager { get; } = new CommandManager();
        public TransientGeometry TransientGeometry { get; } = new TransientGeometry();
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public Documents Documents { get; }
        public ApplicationAddIns ApplicationAddIns { get; } = new ApplicationAddIns();
        public ApplicationEvents ApplicationEvents { get; } = new ApplicationEvents();
        public Application() { Documents = new Documents(this); }
    }

    public class ApplicationEvents
    {
        public event ApplicationEventsSink_OnApplicationOptionChangeEventHandler OnApplicationOptionChange;
        public event ApplicationEventsSink_OnCloseDocumentEventHandler OnCloseDocument;
        public event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;
        public HandlingCodeEnum RaiseActivateDocument(_Document doc, EventTimingEnum timing)
        { var h = HandlingCodeEnum.kEventNotHandled; OnActivateDocument?.Invoke(doc, timing, new NameValueMap(), out h); return h; }
        public HandlingCodeEnum RaiseCloseDocument(_Document doc, EventTimingEnum timing)
        { var h = HandlingCodeEnum.kEventNotHandled; OnCloseDocument?.Invoke(doc, doc.FullFileName, timing, new NameValueMap(), out h); return h; }
        public HandlingCodeEnum RaiseApplicationOptionChange(EventTimingEnum timing)
        { var h = HandlingCodeEnum.kEventNotHandled; OnApplicationOptionChange?.Invoke(timing, new NameValueMap(), out h); return h; }
    }

    public class SoftwareVersion { public string DisplayName { get; set; } = "2020"; }
    public class Theme { public string Name { get; set; } = "LightTheme"; }
    public class ThemeManager { public Theme ActiveTheme { get; set; } = new Theme(); }

    public class UserInterfaceManager
    {
        public Ribbons Ribbons { get; } = new Ribbons();
        public UserInterfaceEvents UserInterfaceEvents { get; } = new UserInterfaceEvents();
    }
    public class UserInterfaceEvents
    {
        public event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler OnResetRibbonInterface;
        public void RaiseResetRibbonInterface() => OnResetRibbonInterface?.Invoke(new NameValueMap());
    }
    public class Ribbons : IEnumerable
    {
        readonly Dictionary<string, Ribbon> ribbons = new Dictionary<string, Ribbon>();
        public Ribbon this[string name] { get { if (!ribbons.TryGetValue(name, out var r)) ribbons[name] = r = new Ribbon { InternalName = name }; return r; } }
        public IEnumerator GetEnumerator() => ribbons.Values.GetEnumerator();
    }
    public class Ribbon { public string InternalName; public RibbonTabs RibbonTabs { get; } = new RibbonTabs(); }
    public class RibbonTabs
    {
        readonly Dictionary<string, RibbonTab> tabs = new Dictionary<string, RibbonTab>();
        public RibbonTab this[string name] { get { if (!tabs.TryGetValue(name, out var t)) tabs[name] = t = new RibbonTab(); return t; } }
    }
    public class RibbonTab { public RibbonPanels RibbonPanels { get; } = new RibbonPanels(); }
    public class RibbonPanels : InvList<RibbonPanel>
    {
        public RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false)
        { var p = new RibbonPanel { DisplayName = DisplayName, InternalName = InternalName, ClientId = ClientId }; AddItem(p); return p; }
    }
    public class RibbonPanel { public string DisplayName, InternalName, ClientId; public CommandControls CommandControls { get; } = new CommandControls(); }
    public class CommandControl { public ControlDefinition ControlDefinition; }
    public class CommandControls : InvList<CommandControl>
    {
        public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false)
        { var c = new CommandControl { ControlDefinition = ButtonDefinition }; AddItem(c); return c; }
    }

    public class CommandManager { public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions(); }
    public class ControlDefinition
    {
        public string DisplayName { get; set; }
        public string InternalName { get; set; }
        public bool Enabled { get; set; } = true;
        public int Executed;
        public virtual void Execute() { Executed++; }
    }
    public class ButtonDefinition : ControlDefinition
    {
        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
        public stdole.IPictureDisp StandardIcon { get; set; }
        public stdole.IPictureDisp LargeIcon { get; set; }
        public string DescriptionText, ToolTipText, ClientId;
        public CommandTypesEnum Classification;
        public ButtonDisplayEnum ButtonDisplay;
        public override void Execute() { base.Execute(); OnExecute?.Invoke(new NameValueMap()); }
    }
    public class ControlDefinitions : IEnumerable
    {
        readonly List<ControlDefinition> defs = new List<ControlDefinition>();
        public int Count => defs.Count;
        public ControlDefinition this[string internalName]
        {
            get
            {
                var d = defs.FirstOrDefault(x => x.InternalName == internalName);
                if (d == null) { d = new ControlDefinition { InternalName = internalName, DisplayName = internalName }; defs.Add(d); }
                return d;
            }
        }
        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, object ClientId = null, string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null, ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode)
        {
            var b = new ButtonDefinition { DisplayName = DisplayName, InternalName = InternalName, Classification = Classification, ClientId = ClientId as string, DescriptionText = DescriptionText, ToolTipText = ToolTipText, StandardIcon = StandardIcon as stdole.IPictureDisp, LargeIcon = LargeIcon as stdole.IPictureDisp, ButtonDisplay = ButtonDisplay };
            defs.RemoveAll(x => x.InternalName == InternalName); defs.Add(b); return b;
        }
        public IEnumerator GetEnumerator() => defs.GetEnumerator();
    }

    // ---- geometry ----
    public class Point
    {
        public double X { get; set; } public double Y { get; set; } public double Z { get; set; }
        public double DistanceTo(Point Point) => Math.Sqrt((X - Point.X) * (X - Point.X) + (Y - Point.Y) * (Y - Point.Y) + (Z - Point.Z) * (Z - Point.Z));
    }
    public class Vector { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }
    public class UnitVector : Vector { }
    public class Matrix
    {
        // row-major 4x4, 1-based access through Cell
        public double[,] m = new double[4, 4] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
        public double get_Cell(int row, int col) => m[row - 1, col - 1];
        public void set_Cell(int row, int col, double v) => m[row - 1, col - 1] = v;
        public double this[int row, int col] { get => get_Cell(row, col); set => set_Cell(row, col, value); }
        public Vector Translation { get => new Vector { X = m[0, 3], Y = m[1, 3], Z = m[2, 3] }; set { m[0, 3] = value.X; m[1, 3] = value.Y; m[2, 3] = value.Z; } }
        static double[,] Mul(double[,] a, double[,] b)
        { var r = new double[4, 4]; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i, j] += a[i, k] * b[k, j]; return r; }
        public void PreMultiplyBy(Matrix other) { m = Mul(other.m, m); }
        public void PostMultiplyBy(Matrix other) { m = Mul(m, other.m); }
        public void SetToIdentity() { m = new Matrix().m; }
        /// <summary>Rotation by angle (radians) about the axis through center.</summary>
        public void SetToRotation(double Angle, Vector Axis, Point Center)
        {
            double len = Math.Sqrt(Axis.X * Axis.X + Axis.Y * Axis.Y + Axis.Z * Axis.Z);
            double x = Axis.X / len, y = Axis.Y / len, z = Axis.Z / len, c = Math.Cos(Angle), s = Math.Sin(Angle), t = 1 - c;
            var r = new double[3, 3] { { t * x * x + c, t * x * y - s * z, t * x * z + s * y }, { t * x * y + s * z, t * y * y + c, t * y * z - s * x }, { t * x * z - s * y, t * y * z + s * x, t * z * z + c } };
            SetToIdentity();
            double[] p = { Center.X, Center.Y, Center.Z };
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) m[i, j] = r[i, j]; m[i, 3] = p[i] - (r[i, 0] * p[0] + r[i, 1] * p[1] + r[i, 2] * p[2]); }
        }
    }
    public class TransientGeometry
    {
        public Matrix CreateMatrix() => new Matrix();
        public Vector CreateVector(double X = 0, double Y = 0, double Z = 0) => new Vector { X = X, Y = Y, Z = Z };
        public UnitVector CreateUnitVector(double X = 0, double Y = 0, double Z = 1)
        { double l = Math.Sqrt(X * X + Y * Y + Z * Z); if (l == 0) l = 1; return new UnitVector { X = X / l, Y = Y / l, Z = Z / l }; }
        public Point CreatePoint(double X = 0, double Y = 0, double Z = 0) => new Point { X = X, Y = Y, Z = Z };
    }
    public class Camera
    {
        public Point Eye { get; set; } = new Point { Z = 10 };
        public Point Target { get; set; } = new Point();
        public UnitVector UpVector { get; set; } = new UnitVector { Y = 1 };
        public bool Perspective { get; set; }
        public ViewOrientationTypeEnum ViewOrientationType { get; set; } = ViewOrientationTypeEnum.kDefaultViewOrientation;
        public double Width { get; set; } = 10; public double Height { get; set; } = 10;
        public void GetExtents(out double Width, out double Height) { Width = this.Width; Height = this.Height; }
        public void SetExtents(double Width, double Height) { this.Width = Width; this.Height = Height; }
        public int Applied;
        public void Apply() { Applied++; }
        public void ApplyWithoutTransition() { Applied++; }
        public void Fit() { }
    }
    public class View
    {
        public string Caption { get; set; } = "View";
        public ObjectTypeEnum Type => ObjectTypeEnum.kViewObject;
        public Camera Camera { get; set; } = new Camera();
        public int Width { get; set; } = 640; public int Height { get; set; } = 480;
        public _Document Document { get; set; }
        public void Update() { }
        public void Activate() { }
        public void Fit() { }
        public void SaveAsBitmap(string FileName, int Width = 0, int Height = 0) { new System.Drawing.Bitmap(Math.Max(1, Width == 0 ? this.Width : Width), Math.Max(1, Height == 0 ? this.Height : Height)).Save(FileName); }
    }
    public class Views : InvList<View> { }

    // ---- documents ----
    public class UnitsOfMeasure
    {
        public string MassUnits { get; set; } = "kg";
        public string LengthUnits { get; set; } = "cm";
        public string GetStringFromType(UnitsTypeEnum UnitsType) => UnitsType == UnitsTypeEnum.kDefaultDisplayMassUnits ? MassUnits : LengthUnits;
        public string GetStringFromValue(double Value, object UnitsSpecifier) => Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + UnitsSpecifier;
    }
    public class Property { public string Name { get; set; } public string DisplayName { get; set; } public object Value { get; set; } }
    public class PropertySet : InvList<Property> { public string Name { get; set; } public string DisplayName { get; set; } }
    public class PropertySets : InvList<PropertySet> { }
    public class Attribute { public string Name { get; set; } public object Value { get; set; } public ValueTypeEnum ValueType { get; set; } }
    public class AttributeSet : InvList<Attribute> { public string Name { get; set; } }
    public class AttributeSets : InvList<AttributeSet> { }
    public class SelectSet : IEnumerable
    {
        public readonly List<object> Items = new List<object>();
        public int Count => Items.Count;
        public void Clear() => Items.Clear();
        public void Select(object Entity) { if (Entity is IEnumerable e && !(Entity is string)) foreach (var o in e) Items.Add(o); else Items.Add(Entity); }
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
    public class ObjectCollection : InvList<object> { }

    /// <summary>Reference keys are the object's path as bytes; strings are their base64.</summary>
    public class ReferenceKeyManager
    {
        internal readonly Dictionary<string, object> bound = new Dictionary<string, object>();
        public string KeyToString(ref byte[] ReferenceKey) => Convert.ToBase64String(ReferenceKey ?? new byte[0]);
        public void StringToKey(string ReferenceKeyString, ref byte[] ReferenceKey) { ReferenceKey = Convert.FromBase64String(ReferenceKeyString ?? ""); }
        public int CreateKeyContext() => 0;
        public bool CanBindKeyToObject(ref byte[] ReferenceKey, object KeyContext, out object Objects, out object MatchType)
        {
            MatchType = null;
            return bound.TryGetValue(KeyToString(ref ReferenceKey), out Objects);
        }
        public void Register(byte[] key, object o) => bound[KeyToString(ref key)] = o;
    }

    public interface _Document
    {
        string FullFileName { get; }
        string FullDocumentName { get; }
        string DisplayName { get; }
        Views Views { get; }
        PropertySets PropertySets { get; }
        UnitsOfMeasure UnitsOfMeasure { get; }
        SelectSet SelectSet { get; }
        ReferenceKeyManager ReferenceKeyManager { get; }
        DocumentsEnumerator AllReferencedDocuments { get; }
        void Close(bool SkipSave = false);
    }
    public class DocumentsEnumerator : InvList<Document> { }
    public class Document : _Document
    {
        public string FullFileName { get; set; } = "";
        public string FullDocumentName => FullFileName;
        public string DisplayName { get; set; } = "Document";
        public Views Views { get; } = new Views();
        public PropertySets PropertySets { get; } = new PropertySets();
        public UnitsOfMeasure UnitsOfMeasure { get; } = new UnitsOfMeasure();
        public SelectSet SelectSet { get; } = new SelectSet();
        public ReferenceKeyManager ReferenceKeyManager { get; } = new ReferenceKeyManager();
        public DocumentsEnumerator AllReferencedDocuments { get; } = new DocumentsEnumerator();
        public bool Closed;
        public void Close(bool SkipSave = false) { Closed = true; }
        public void Activate() { }
    }
    public class MassProperties
    {
        public double Mass { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }
        public Point CenterOfMass { get; set; } = new Point();
    }
    public class ComponentDefinition
    {
        public object Document { get; set; }
        public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies();
        public MassProperties MassProperties { get; } = new MassProperties();
        public ComponentOccurrences Occurrences { get; } = new ComponentOccurrences();
    }
    public class PartComponentDefinition : ComponentDefinition { public WorkSurfaces WorkSurfaces { get; } = new WorkSurfaces(); }
    public class AssemblyComponentDefinition : ComponentDefinition { }
    public class ComponentDefinitions : InvList<ComponentDefinition> { }
    public class PartDocument : Document
    {
        public PartComponentDefinition ComponentDefinition { get; } = new PartComponentDefinition();
        public ComponentDefinitions ComponentDefinitions { get; } = new ComponentDefinitions();
        public PartDocument() { ComponentDefinitions.AddItem(ComponentDefinition); ComponentDefinition.Document = this; }
    }
    public class AssemblyDocument : Document
    {
        public AssemblyComponentDefinition ComponentDefinition { get; } = new AssemblyComponentDefinition();
        public ComponentDefinitions ComponentDefinitions { get; } = new ComponentDefinitions();
        public AssemblyDocument() { ComponentDefinitions.AddItem(ComponentDefinition); ComponentDefinition.Document = this; }
    }
    public class DrawingDocument : Document
    {
        public Sheets Sheets { get; } = new Sheets();
        public Sheet ActiveSheet { get; set; }
        public ComponentDefinitions AutoCADBlockDefinitions { get; } = new ComponentDefinitions();
    }
    public class Sheets : InvList<Sheet> { }
    public class Sheet
    {
        public string Name { get; set; } = "Sheet:1";
        public string _DisplayName => Name;
        public byte[] Key = new byte[0];
        public DrawingViews DrawingViews { get; } = new DrawingViews();
        public DrawingDocument Parent { get; set; }
        public bool ExcludeFromPrinting { get; set; }
        public string Revision { get; set; } = "";
        public double Width { get; set; } = 42; public double Height { get; set; } = 29.7;
        public void GetReferenceKey(ref byte[] ReferenceKey, int KeyContext = 0) { ReferenceKey = Key; }
        public void Activate() { if (Parent != null) Parent.ActiveSheet = this; }
    }
    public class DrawingViews : InvList<DrawingView> { }
    public class DocumentDescriptor { public string FullDocumentName { get; set; } }
    public class FileDescriptor { public string FullFileName { get; set; } }
    public class DrawingView
    {
        public string Name { get; set; }
        public FileDescriptor ReferencedFile { get; set; } = new FileDescriptor();
        public DocumentDescriptor ReferencedDocumentDescriptor { get; set; } = new DocumentDescriptor();
        public Matrix SheetToModelTransform { get; set; } = new Matrix();
        public Matrix DrawingViewToModelTransform { get; set; } = new Matrix();
        public Camera Camera { get; set; } = new Camera();
        public double Scale { get; set; } = 1;
        public Point Center { get; set; } = new Point();
        public double Width { get; set; } = 10; public double Height { get; set; } = 10;
    }
    public class Documents : InvList<Document>
    {
        readonly Application app;
        public Documents(Application app) { this.app = app; }
        public _Document Open(string FullDocumentName, bool OpenVisible = true)
        {
            var d = Items.FirstOrDefault(x => string.Equals(x.FullFileName, FullDocumentName, StringComparison.OrdinalIgnoreCase));
            if (d == null) throw new System.IO.FileNotFoundException("Document not found", FullDocumentName);
            if (OpenVisible) app.ActiveDocument = d;
            return d;
        }
    }

    // ---- appearance ----
    public class AssetValue { public string Name { get; set; } public string DisplayName { get; set; } public virtual AssetValueTypeEnum ValueType { get; set; } }
    public class Asset : AssetValue, IEnumerable
    {
        public readonly List<AssetValue> Values = new List<AssetValue>();
        public string CategoryName { get; set; } = "";
        public int Count => Values.Count;
        public AssetValue this[string name] => Values.FirstOrDefault(v => v.Name == name);
        public IEnumerator GetEnumerator() => Values.GetEnumerator();
    }
    public class AssetTexture : IEnumerable
    {
        public readonly List<AssetValue> Values = new List<AssetValue>();
        public IEnumerator GetEnumerator() => Values.GetEnumerator();
    }
    public class Color { public byte Red { get; set; } public byte Green { get; set; } public byte Blue { get; set; } public double Opacity { get; set; } = 1; }
    public class ColorAssetValue : AssetValue
    {
        public override AssetValueTypeEnum ValueType { get => AssetValueTypeEnum.kAssetValueTypeColor; set { } }
        public Color Value { get; set; } = new Color();
        public AssetTexture ConnectedTexture { get; set; }
        public bool HasConnectedTexture => ConnectedTexture != null;
    }
    public class FloatAssetValue : AssetValue { public override AssetValueTypeEnum ValueType { get => AssetValueTypeEnum.kAssetValueTypeFloat; set { } } public double Value { get; set; } }
    public class BooleanAssetValue : AssetValue { public override AssetValueTypeEnum ValueType { get => AssetValueTypeEnum.kAssetValueTypeBoolean; set { } } public bool Value { get; set; } }
    public class StringAssetValue : AssetValue { public string Value { get; set; } }
    public class FilenameAssetValue : AssetValue { public string Value { get; set; } }
    public class ReferenceAssetValue : AssetValue { public override AssetValueTypeEnum ValueType { get => AssetValueTypeEnum.kAssetValueTypeReference; set { } } public Asset Value { get; set; } }
    public class TextureAssetValue : AssetValue { public override AssetValueTypeEnum ValueType { get => AssetValueTypeEnum.kAssetValueTextureType; set { } } public AssetTexture Value { get; set; } = new AssetTexture(); }

    // ---- bodies and occurrences ----
    public class Face
    {
        public Asset Appearance { get; set; }
        public AppearanceSourceTypeEnum AppearanceSourceType { get; set; } = AppearanceSourceTypeEnum.kFaceHasNoOverrideApperance;
        /// <summary>The facets of this face: coordinates and normals (x,y,z each), 1-based triangle indices, uv pairs.</summary>
        public double[] Coords = new double[0], Normals = new double[0], UVs = new double[0];
        public int[] Indices = new int[0];
        public void GetExistingFacetsAndTextureMap(double Tolerance, ref int VertexCount, ref int FacetCount, ref double[] VertexCoordinates, ref double[] NormalVectors, ref int[] VertexIndices, ref double[] TextureCoordinates)
        {
            VertexCount = Coords.Length / 3; FacetCount = Indices.Length / 3;
            VertexCoordinates = Coords; NormalVectors = Normals; VertexIndices = Indices; TextureCoordinates = UVs;
        }
        public void CalculateFacetsAndTextureMap(double Tolerance, out int VertexCount, out int FacetCount, out double[] VertexCoordinates, out double[] NormalVectors, out int[] VertexIndices, out double[] TextureCoordinates)
        {
            VertexCount = Coords.Length / 3; FacetCount = Indices.Length / 3;
            VertexCoordinates = Coords; NormalVectors = Normals; VertexIndices = Indices; TextureCoordinates = UVs;
        }
    }
    public class Faces : InvList<Face> { }
    public class PartFeature { public string Name { get; set; } public Asset Appearance { get; set; } }
    public class SurfaceBody
    {
        public string Name { get; set; } = "";
        public ObjectTypeEnum Type => ObjectTypeEnum.kSurfaceBodyObject;
        public bool Visible { get; set; } = true;
        public Faces Faces { get; } = new Faces();
        public Asset Appearance { get; set; }
        public PartFeature CreatedByFeature { get; set; }
        public AttributeSets AttributeSets { get; set; }
        public ComponentDefinition ComponentDefinition { get; set; }
        public double[] FacetTolerances = new[] { 0.01 };
        public void GetExistingFacetTolerances(out int ToleranceCount, out double[] Tolerances) { ToleranceCount = FacetTolerances.Length; Tolerances = FacetTolerances; }
    }
    public class SurfaceBodies : InvList<SurfaceBody> { }
    public class WorkSurface { public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies(); }
    public class WorkSurfaces : InvList<WorkSurface> { }
    public class ComponentOccurrence
    {
        public string Name { get; set; } = "";
        public string _DisplayName => Name;
        public ObjectTypeEnum Type { get; set; } = ObjectTypeEnum.kComponentOccurrenceObject;
        public bool Visible { get; set; } = true;
        public bool Suppressed { get; set; }
        public Matrix Transformation { get; set; } = new Matrix();
        public ComponentDefinition Definition { get; set; }
        public MassProperties MassProperties => Definition?.MassProperties;
        public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies();
        public ComponentOccurrencesEnumerator SubOccurrences { get; } = new ComponentOccurrencesEnumerator();
        public Asset Appearance { get; set; }
        public byte[] Key = new byte[0];
        public void GetReferenceKey(ref byte[] ReferenceKey, int KeyContext = 0) { ReferenceKey = Key; }
    }
    public class ComponentOccurrences : InvList<ComponentOccurrence> { }
    public class ComponentOccurrencesEnumerator : InvList<ComponentOccurrence> { }
    public class OccurrencePatternElement { public ComponentOccurrencesEnumerator Components { get; } = new ComponentOccurrencesEnumerator(); }
    public class OccurrencePatternElements : InvList<OccurrencePatternElement> { }
    public class RectangularOccurrencePattern { public OccurrencePatternElements OccurrencePatternElements { get; set; } = new OccurrencePatternElements(); }

    // ---- translators ----
    public class TranslationContext { public IOMechanismEnum Type { get; set; } }
    public class DataMedium { public string FileName { get; set; } }
    public class TransientObjects
    {
        public TranslationContext CreateTranslationContext() => new TranslationContext();
        public NameValueMap CreateNameValueMap() => new NameValueMap();
        public DataMedium CreateDataMedium() => new DataMedium();
        public ObjectCollection CreateObjectCollection() => new ObjectCollection();
    }
    public class ApplicationAddIn { public string ClassIdString { get; set; } public bool Activated { get; set; } = true; }
    /// <summary>A translator writes the document to Medium.FileName (here, a drawing: a PDF with a blank page of each
    /// printed sheet's size (cm) in the options' sheet range, all sheets without one).</summary>
    public class TranslatorAddIn : ApplicationAddIn
    {
        public readonly List<string> Written = new List<string>();
        public bool get_HasSaveCopyAsOptions(object SourceObject, TranslationContext Context, NameValueMap Options) => true;
        public void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData)
        {
            var pages = new List<Sheet>();
            if (SourceObject is DrawingDocument drawing)
                for (int i = 1; i <= drawing.Sheets.Count; i++)
                    if (!(Options?["Custom_Begin_Sheet"] is int first && Options["Custom_End_Sheet"] is int last) || (i >= first && i <= last))
                        pages.Add(drawing.Sheets[i]);
            var pdf = new System.Text.StringBuilder("%PDF-1.4\n% " + ((SourceObject as Document)?.DisplayName ?? "") + "\n");
            pdf.Append("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [" +
                string.Join(" ", pages.Select((_, i) => (i + 3) + " 0 R")) + "] /Count " + pages.Count + " >> endobj\n");
            for (int i = 0; i < pages.Count; i++)
                pdf.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 {1:0.##} {2:0.##}] >> endobj\n",
                    i + 3, pages[i].Width / 2.54 * 72, pages[i].Height / 2.54 * 72));
            System.IO.File.WriteAllText(TargetData.FileName, pdf.Append("trailer << /Root 1 0 R >>\n%%EOF\n").ToString());
            Written.Add(TargetData.FileName);
        }
    }
    public class ApplicationAddIns : IEnumerable
    {
        public readonly List<ApplicationAddIn> Items = new List<ApplicationAddIn> { new TranslatorAddIn { ClassIdString = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}" } };
        public ItemByIdAccessor ItemById => new ItemByIdAccessor(this);
        public ApplicationAddIn get_ItemById(string ClassIdString) => ItemById[ClassIdString];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        public class ItemByIdAccessor
        {
            readonly ApplicationAddIns owner; internal ItemByIdAccessor(ApplicationAddIns o) { owner = o; }
            public ApplicationAddIn this[string id] => owner.Items.FirstOrDefault(a => string.Equals(a.ClassIdString, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
