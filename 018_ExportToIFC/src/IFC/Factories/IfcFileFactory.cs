/*
 * Wraps one IFC engine model handle for a single output path. The constructor copies the schema
 * file for the chosen IFC version to a temporary file, opens a model on that copy and fills the
 * file header. The Create* methods then add entity instances to the same model and link them
 * through attribute and aggregate handles. Save writes the model to the constructor's path.
 * Dispose, or the finalizer, closes the model and disposes the schema copy, then sets the handle
 * to zero, so Save must be called before Dispose.
 */
using System.Text;
using amazon.lib;
using ExportToIFC.Common;
using ExportToIFC.IFC.Utils;
using ExportToIFC.IfcEngine;
using IfcEngine;
using vim;

namespace ExportToIFC.IFC.Factories;

public class IfcFileFactory
    : IDisposable
{
    private bool _disposed;
    /// <summary>
    /// The temporary schema copy the model was opened from. It is kept for the model's lifetime and
    /// disposed only after the model is closed.
    /// </summary>
    private readonly TempFile _tempSchemaFile;
    private readonly string _path;
    /// <summary>
    /// Native model handle that every Create* call and Save use; Dispose sets it back to
    /// IntPtr.Zero.
    /// </summary>
    private IntPtr _file;

    /// <summary>
    /// The model must exist before the header is written into it. If CreateModel throws, _file
    /// stays zero, so the finalizer's Dispose(false) returns early without touching the unassigned
    /// temp file.
    /// </summary>
    public IfcFileFactory(string path, IfcContext context)
    {
        _path = path;
        _file = CreateModel(context.IfcType, out _tempSchemaFile);
        CreateHeader(path, _file, context);
    }

    ~IfcFileFactory()
    {
        Dispose(false);
    }
    
    /// <summary>
    /// Creates an entity by name and throws when the engine hands back a zero handle. The optional
    /// init delegate runs only after creation succeeds, so attributes set inside it target a valid
    /// instance. An exception thrown from init propagates, and the instance is already part of the
    /// model by then.
    /// </summary>
    public IntPtr CreateInstance(string strInstance, Action<IntPtr>? init)
    {
        var instance = Engine.sdaiCreateInstanceBN(_file, strInstance);
        if (instance == IntPtr.Zero)
        {
            throw new Exception($"Can't create an instance of {strInstance}.");
        }

        init?.Invoke(instance);

        return instance;
    }

    public IntPtr CreateInstance(string strInstance)
    {
        return CreateInstance(strInstance, null);
    }

    /// <summary>
    /// Returns the RelatedObjects aggregate rather than the relationship itself, so the caller
    /// appends children to it with sdaiAppend. Each call stamps a fresh GlobalId from
    /// CompressedGuidFactory.
    /// </summary>
    public IntPtr CreateRelAggregates(string strName, string strDescription, IntPtr ifcRelatingObjectInstance, IntPtr ifcOwnerHistoryInstance)
    {
        var ifcRelAggregates = CreateInstance("IFCRELAGGREGATES");
        Engine.sdaiPutAttrBN(ifcRelAggregates, "GlobalId", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
        Engine.sdaiPutAttrBN(ifcRelAggregates, "OwnerHistory", Engine.sdaiINSTANCE, ifcOwnerHistoryInstance);
        Engine.sdaiPutAttrBN(ifcRelAggregates, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(strName));
        Engine.sdaiPutAttrBN(ifcRelAggregates, "Description", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(strDescription));
        Engine.sdaiPutAttrBN(ifcRelAggregates, "RelatingObject", Engine.sdaiINSTANCE, ifcRelatingObjectInstance);

        return Engine.sdaiCreateAggrBN(ifcRelAggregates, "RelatedObjects");
    }

    /// <summary>
    /// Single-child variant: it builds the same relationship and appends the one related instance
    /// itself, returning nothing.
    /// </summary>
    public void CreateRelAggregates(string strName, string strDescription, IntPtr ifcRelatingObjectInstance, IntPtr ifcRelatedObjectInstance, IntPtr ifcOwnerHistoryInstance)
    {
        var ifcRelAggregates = CreateInstance("IFCRELAGGREGATES");
        Engine.sdaiPutAttrBN(ifcRelAggregates, "GlobalId", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
        Engine.sdaiPutAttrBN(ifcRelAggregates, "OwnerHistory", Engine.sdaiINSTANCE, ifcOwnerHistoryInstance);
        Engine.sdaiPutAttrBN(ifcRelAggregates, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(strName));
        Engine.sdaiPutAttrBN(ifcRelAggregates, "Description", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(strDescription));
        Engine.sdaiPutAttrBN(ifcRelAggregates, "RelatingObject", Engine.sdaiINSTANCE, ifcRelatingObjectInstance);

        var aggregate = Engine.sdaiCreateAggrBN(ifcRelAggregates, "RelatedObjects");
        // The handle is passed as a 64-bit integer because this sdaiAppend overload takes the
        // instance value as a long.
        var value = ifcRelatedObjectInstance.ToInt64();

        Engine.sdaiAppend(aggregate, Engine.sdaiINSTANCE, value);
    }

    /// <summary>
    /// The caller receives the empty Representations aggregate through the out parameter and fills
    /// it, while the shape instance is returned for use as a product's representation.
    /// </summary>
    public IntPtr CreateProductDefinitionShape(out IntPtr ifcAggrRepresentations)
    {
        var instance = CreateInstance("IFCPRODUCTDEFINITIONSHAPE");
        ifcAggrRepresentations = Engine.sdaiCreateAggrBN(instance, "Representations");
        return instance;
    }

    public IntPtr CreateCartesianPointInstance(double x, double y, double z)
    {
        // The three coordinates are appended in x, y, z order, and that order is the point's
        // coordinate order in the file.
        var point = CreateInstance("IFCCARTESIANPOINT");
        var aggregate = Engine.sdaiCreateAggrBN(point, "Coordinates");

        Engine.sdaiAppend(aggregate, Engine.sdaiREAL, ref x);
        Engine.sdaiAppend(aggregate, Engine.sdaiREAL, ref y);
        Engine.sdaiAppend(aggregate, Engine.sdaiREAL, ref z);


        return point;
    }

    public IntPtr CreateCartesianPointInstance(Vector3d point)
    {
        return CreateCartesianPointInstance(point.x, point.y, point.z);
    }

    public IntPtr CreateDirectionInstance(double x, double y, double z)
    {
        var instance = CreateInstance("IFCDIRECTION");
        var aggregate = Engine.sdaiCreateAggrBN(instance, "DirectionRatios");

        Engine.sdaiAppend(aggregate, Engine.sdaiREAL, ref x);
        Engine.sdaiAppend(aggregate, Engine.sdaiREAL, ref y);
        Engine.sdaiAppend(aggregate, Engine.sdaiREAL, ref z);

        return instance;
    }

    public IntPtr CreateDirectionInstance(Vector3d point)
    {
        return CreateDirectionInstance(point.x, point.y, point.z);
    }

    /// <summary>
    /// The relative placement is built from the matrix through CreateAxis2Placement3DInstance, and
    /// the parent placement handle is stored as given.
    /// </summary>
    public IntPtr CreateLocalPlacementInstance(ralveto.Matrix4 matrix, IntPtr iPlacementRelativeTo)
    {
        var ifcLocalPlacement = CreateInstance("IFCLOCALPLACEMENT");

        Engine.sdaiPutAttrBN(ifcLocalPlacement, "PlacementRelTo", Engine.sdaiINSTANCE, iPlacementRelativeTo);
        Engine.sdaiPutAttrBN(ifcLocalPlacement, "RelativePlacement", Engine.sdaiINSTANCE, CreateAxis2Placement3DInstance(matrix));

        return ifcLocalPlacement;
    }

    /// <summary>
    /// Reads the matrix by rows: the fourth row (_41.._43) becomes the Location, the third row the
    /// Axis and the first row the RefDirection; the second row is not read. For an identity matrix
    /// this gives Location (0,0,0), Axis (0,0,1) and RefDirection (1,0,0). Rows are passed as they
    /// are, without normalising.
    /// </summary>
    public IntPtr CreateAxis2Placement3DInstance(ralveto.Matrix4 matrix)
    {
        var axis = CreateInstance("IFCAXIS2PLACEMENT3D");

        Engine.sdaiPutAttrBN(axis, "Location", Engine.sdaiINSTANCE,
            CreateCartesianPointInstance(matrix._41, matrix._42, matrix._43));

        Engine.sdaiPutAttrBN(axis, "Axis", Engine.sdaiINSTANCE,
            CreateDirectionInstance(matrix._31, matrix._32, matrix._33));

        Engine.sdaiPutAttrBN(axis, "RefDirection", Engine.sdaiINSTANCE,
            CreateDirectionInstance(matrix._11, matrix._12, matrix._13));

        return axis;
    }

    /// <summary>
    /// Only Location is set here; Axis and RefDirection are left unset.
    /// </summary>
    public IntPtr CreateAxis2Placement3DInstance(double x, double y, double z)
    {
        return CreateInstance("IFCAXIS2PLACEMENT3D", instance =>
        {
            var ifcCartesianPointInstance = CreateCartesianPointInstance(x, y, z);
            Engine.sdaiPutAttrBN(instance, "Location", Engine.sdaiINSTANCE, ifcCartesianPointInstance);
        });
    }

    /// <summary>
    /// Engine-supplied timestamp for this model, used as an integer creation date.
    /// </summary>
    public long GetTimestamp()
    {
        return Engine.getTimeStamp(_file);
    }

    /// <summary>
    /// Like CreateRelAggregates, this returns the RelatedElements aggregate so the caller appends
    /// the contained elements.
    /// </summary>
    public IntPtr CreateRelContainedInSpatialStructure(string strName, string strDescription, IntPtr ifcRelatingObjectInstance, IntPtr ifcOwnerHistoryInstance)
    {
        var ifcRelContainedInSpatialStructure = CreateInstance("IFCRELCONTAINEDINSPATIALSTRUCTURE");
        Engine.sdaiPutAttrBN(ifcRelContainedInSpatialStructure, "GlobalId", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
        Engine.sdaiPutAttrBN(ifcRelContainedInSpatialStructure, "OwnerHistory", Engine.sdaiINSTANCE, ifcOwnerHistoryInstance);
        Engine.sdaiPutAttrBN(ifcRelContainedInSpatialStructure, "Name", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(strName));
        Engine.sdaiPutAttrBN(ifcRelContainedInSpatialStructure, "Description", Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(strDescription));
        Engine.sdaiPutAttrBN(ifcRelContainedInSpatialStructure, "RelatingStructure", Engine.sdaiINSTANCE, ifcRelatingObjectInstance);

        return Engine.sdaiCreateAggrBN(ifcRelContainedInSpatialStructure, "RelatedElements");
    }

    public void Save()
    {
        // The path is encoded as UTF-16 bytes to match the Unicode variant of the save call.
        Engine.sdaiSaveModelBNUnicode(_file, Encoding.Unicode.GetBytes(_path));
        Log.Write($"Model saved into {_path}");
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// SuppressFinalize runs only on the explicit Dispose path. The _disposed and zero-handle
    /// checks make repeated calls harmless: the model is closed once, and the temp file is disposed
    /// only after that close.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
            GC.SuppressFinalize(this);

        if (_disposed)
            return;

        if (_file == IntPtr.Zero)
            return;

        Engine.sdaiCloseModel(_file);

        _file = IntPtr.Zero;
        _tempSchemaFile.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// The schema name is first tried as a relative path, which File.Exists resolves against the
    /// current directory. Otherwise the name is joined to the application base directory. For IFC4
    /// that means "IFC4.exp" in the working directory, falling back to BaseDirectory/IFC4.exp. The
    /// fallback is not checked here; CreateModel checks it.
    /// </summary>
    private static string GetIfcSchemaFilePath(ArgsExportIFC.IFCType ifcType)
    {
        var schemaName = GetIfcSchemaName(ifcType);
        var schemaPath = File.Exists(schemaName)
            ? schemaName
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schemaName);

        return schemaPath;
    }

    /// <summary>
    /// Any IFCType other than IFC4 and IFC2x3 throws ArgumentOutOfRangeException, so the
    /// constructor fails before a model exists.
    /// </summary>
    private static string GetIfcSchemaName(ArgsExportIFC.IFCType ifcType)
    {
        return ifcType switch
        {
            ArgsExportIFC.IFCType.IFC4 => "IFC4.exp",
            ArgsExportIFC.IFCType.IFC2x3 => "IFC2X3_TC1.exp",
            _ => throw new ArgumentOutOfRangeException(nameof(ifcType), ifcType, "Chosen IFC type is unsupported")
        };
    }

    /// <summary>
    /// Header entries are addressed by an item index and a sub-index. Values typed sdaiSTRING are
    /// passed as .NET strings, and values typed sdaiUNICODE as UTF-16 byte arrays.
    /// </summary>
    private static void CreateHeader(string path, IntPtr fileInstance, IfcContext context)
    {
        Engine.SetSPFFHeaderItem(fileInstance, 0, 0, Engine.sdaiUNICODE, Encoding.Unicode.GetBytes("ViewDefinition [CoordinationView]"));
        Engine.SetSPFFHeaderItem(fileInstance, 0, 1, Engine.sdaiSTRING, string.Empty);

        // 2_;_1
        Engine.SetSPFFHeaderItem(fileInstance, 1, 0, Engine.sdaiSTRING, "2;1");

        // Filename = filename
        Engine.SetSPFFHeaderItem(fileInstance, 2, 0, Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(Path.GetFileName(path)));

        // TimeStamp = 2008-02-12 T03:22:40
        Engine.SetSPFFHeaderItem(fileInstance, 3, 0, Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(DateTime.Now.ToString("s")));

        // String concatenation treats a null first or last name as empty. When both are null, the
        // entry is a single space.
        Engine.SetSPFFHeaderItem(fileInstance, 4, 0, Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(context.UserInfo.firstname + " " + context.UserInfo.lastname));
        Engine.SetSPFFHeaderItem(fileInstance, 4, 1, Engine.sdaiSTRING, string.Empty);
        Engine.SetSPFFHeaderItem(fileInstance, 5, 0, Engine.sdaiUNICODE, Encoding.Unicode.GetBytes(context.UserInfo.company ?? string.Empty));

        // This entry changes with the ExportHierarchy setting.
        var modelApp = context.IfcExportSettings.ExportHierarchy ? "Evvirel Hierarchic" : "Evvirel";
        Engine.SetSPFFHeaderItem(fileInstance, 6, 0, Engine.sdaiSTRING, modelApp);
        Engine.SetSPFFHeaderItem(fileInstance, 7, 0, Engine.sdaiSTRING, AppDomain.CurrentDomain.FriendlyName + " " + ralveto.Utils.ProductVerWeb);

        Engine.SetSPFFHeaderItem(fileInstance, 8, 0, Engine.sdaiSTRING, string.Empty);

        // The schema identifier entry is filled from the same IFCType that picked the schema file.
        Engine.SetSPFFHeaderItem(fileInstance, 9, 0, Engine.sdaiSTRING, GetVersionAsString(context.IfcType));
        Engine.SetSPFFHeaderItem(fileInstance, 9, 1, Engine.sdaiSTRING, string.Empty);
    }

    /// <summary>
    /// This function returns "UNKNOWN" instead of throwing. From the constructor that branch is not
    /// reached, because CreateModel has already thrown for unsupported types.
    /// </summary>
    private static string GetVersionAsString(ArgsExportIFC.IFCType ifcType)
    {
        return ifcType switch
        {
            ArgsExportIFC.IFCType.IFC4 => "IFC4",
            ArgsExportIFC.IFCType.IFC2x3 => "IFC2X3",
            _ => "UNKNOWN"
        };
    }

    /// <summary>
    /// Throws IOException when the resolved schema file is missing. The model is opened from a
    /// temporary copy of the schema, not from the found file, and the copy is returned through the
    /// out parameter so the caller owns its disposal. A zero handle from the engine raises an
    /// Exception.
    /// </summary>
    private static IntPtr CreateModel(ArgsExportIFC.IFCType ifcType, out TempFile tempSchemaFile)
    {
        var schemaPath = GetIfcSchemaFilePath(ifcType);
        if (File.Exists(schemaPath) == false)
        {
            throw new IOException($"Schema file `{schemaPath}` does not exist.");
        }

        tempSchemaFile = TempFile.FromFile(schemaPath);

        var fileInstance = Engine.sdaiCreateModelBNUnicode(null, Encoding.Unicode.GetBytes(tempSchemaFile.Path));
        if (fileInstance == IntPtr.Zero)
        {
            throw new Exception("Can't create a model.");
        }

        return fileInstance;
    }
}
