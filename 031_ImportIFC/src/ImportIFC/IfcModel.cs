/*
 * Opens an IFC file through the native IFC engine and collects every product instance into Items,
 * keyed by instance handle. To pick the schema, the constructor reads the schema name from the
 * file header, matches it to an EXPRESS file next to the assembly and reopens the model with that
 * file. It also saves the file's global placement and caches some entity handles. Load must be
 * called next: it walks the IFCPRODUCT subtype tree, adds space boundaries and sets the output
 * format. RetrieveVerticesAndIndicesCount and GetAvailablePositionings then work on that open
 * model.
 */
using amazon.lib;
using IfcEngine;
using ImportIFC.RDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using vim;

namespace ImportIFC;

public class IfcModel
{
  /// <summary>
  /// Entity handles fetched on each open; RetrieveObjects compares against them to choose a
  /// circle-segment count for whole subtrees.
  /// </summary>
  private IntPtr _ifcDistributionElementTypePtr;
  private IntPtr _ifcElectricalElementTypePtr;
  private IntPtr _ifcElementAssemblyTypePtr;
  private IntPtr _ifcElementComponentTypePtr;
  private IntPtr _ifcEquipmentElementTypePtr;
  private IntPtr _ifcFeatureElementTypePtr;
  private IntPtr _ifcFurnishingElementTypePtr;
  private IntPtr _ifcReinforcingElementTypePtr;
  private IntPtr _ifcTransportElementTypePtr;
  private IntPtr _ifcVirtualElementTypePtr;
  /// <summary>
  /// Filled from the file's global placement when the model opens. GetAvailablePositionings reads
  /// entries 0 and 1 as an XY rotation and entries 9 to 11 as a translation. If the open fails, the
  /// starting value stays.
  /// </summary>
  private readonly double[] _resetMatrix = [1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0];

  /// <summary>
  /// Only the IFC2 fallback in GetSchemaPath changes this, to Ifc2x3.
  /// </summary>
  public IfcVersion Version { get; private set; } = IfcVersion.Ifc4;

  /// <summary>
  /// Keyed by native instance handle, so reaching the same instance twice makes Dictionary.Add
  /// throw.
  /// </summary>
  public Dictionary<IntPtr, IfcItem> Items { get; } = [];

  public IfcModel(string ifcFilePath)
  {
    FilePath = ifcFilePath;
    // If the file is missing or cannot be opened, ModelPtr is left zero with no error. An unknown
    // schema throws NotSupportedException instead.
    LoadIfcFileInfo(ifcFilePath);
  }

  public IntPtr ModelPtr { get; private set; }

  public string FilePath { get; }

  public void Load()
  {
    var ifcProductType = Engine.sdaiGetEntity(ModelPtr, Encoding.Unicode.GetBytes("IFCPRODUCT"));
    // 36 is the default segment count for the product tree; RetrieveObjects overrides it for some
    // subtrees.
    RetrieveObjects(ModelPtr, ifcProductType, 36);
    RetrieveObjects(ModelPtr, "IFCRELSPACEBOUNDARY", 36);
    SetFormat();
  }

  public void RetrieveVerticesAndIndicesCount(IfcItem ifcItem)
  {
    if (ifcItem.Instance == IntPtr.Zero)
    {
      return;
    }

    // A non-zero face count marks the item as already processed, so the engine call is skipped.
    if (ifcItem.PrimitivesForFacesCount > 0)
    {
      return;
    }

    Engine.setFilter(ModelPtr, 2, 2);
    Engine.circleSegments(ifcItem.CircleSegments, 5);
    var vCount = 0L;
    var iCount = 0L;
    var tCount = 0L;
    Engine.CalculateInstance(ifcItem.Instance, ref vCount, ref iCount, ref tCount);
    ifcItem.VerticesCount = vCount;
    ifcItem.IndicesCount = iCount;
  }

  public IEnumerable<Positioning> GetAvailablePositionings(double scale)
  {
    // Translation is the saved offset divided by scale; for example, an X entry of 5000 with scale
    // 1000 gives 5.
    var resetTransform = new ralveto.Matrix4(false)
    {
      _14 = _resetMatrix[9] / scale,
      _24 = _resetMatrix[10] / scale,
      _34 = _resetMatrix[11] / scale
    };

    // This is a rotation about Z built from entries 0 and 1. With the starting values 1 and 0 it
    // is the identity.
    ralveto.Matrix4 fix = new(false);
    fix.SetBasisX(_resetMatrix[0], -_resetMatrix[1], 0.0);
    fix.SetBasisY(_resetMatrix[1], _resetMatrix[0], 0.0);
    fix.SetBasisZ(0, 0, 1);

    Transform_d transform_d;
    if (App.parent_transform != null)
    {
      // A parent transform takes precedence and is cleared, so only one call uses it and later
      // calls fall back to the file placement.
      transform_d = new Transform_d(App.parent_transform, true, true);
      App.parent_transform = null;
      Log.Write("Parent CAD transform found and will setUp");
    }
    else
    {
      transform_d = new Transform_d(resetTransform * fix, true, false);
    }

    Log.Write($"Site Location: {transform_d}");
    return
    [
      new Positioning { Name = "SiteLocation", Transform = transform_d },
      new Positioning { Name = "Origin", Transform = Transform_d.CreateIdentity() }
    ];
  }

  #region Private methods

  private void LoadIfcFileInfo(string strPath)
  {
    if (!File.Exists(strPath))
    {
      return;
    }

    if (ModelPtr != IntPtr.Zero)
    {
      Engine.sdaiCloseModel(ModelPtr);
      ModelPtr = IntPtr.Zero;
    }

    // Switches engine strings to UTF-16, matching the Encoding.Unicode bytes passed for paths and
    // entity names.
    Engine.setStringUnicode(new IntPtr(1));

    // Open the file with no schema as the first thing we do is check the schema
    ModelPtr = Engine.sdaiOpenModelBNUnicode(0, Encoding.Unicode.GetBytes(strPath), null);
    if (ModelPtr == IntPtr.Zero)
    {
      return;
    }

    // Get the schema from the file we are importing.
    _ = Engine.GetSPFFHeaderItem(ModelPtr, 9, 0, Engine.sdaiUNICODE, out var schemaPtrTmp);
    var schemaVersion = Marshal.PtrToStringUni(schemaPtrTmp) ?? string.Empty;

    // Close the file and open with the good schema.
    Engine.sdaiCloseModel(ModelPtr);
    ModelPtr = IntPtr.Zero;

    // An empty header value still goes through the lookup. If no .exp file results, the exception
    // propagates out of the constructor.
    var schemaFilePath = GetSchemaPath(schemaVersion);
    if (string.IsNullOrEmpty(schemaFilePath) || !File.Exists(schemaFilePath))
    {
      Log.Write("Unsupported IFC version");
      throw new NotSupportedException($"IFC schema {schemaVersion} is not supported");
    }

    ModelPtr = Engine.sdaiOpenModelBNUnicode(0, Encoding.Unicode.GetBytes(strPath), Encoding.Unicode.GetBytes(schemaFilePath));
    if (ModelPtr == IntPtr.Zero)
    {
      return;
    }

    // The file's placement is saved, then the engine's placement is overwritten with identity
    // rotation and zero translation. The saved values reach the output only through
    // GetAvailablePositionings.
    Engine.getGlobalPlacement(ModelPtr, ref _resetMatrix[0]);
    double[] matrix = [1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0];
    Engine.setGlobalPlacement(ModelPtr, ref matrix[0]);

    _ifcDistributionElementTypePtr = Engine.sdaiGetEntity(ModelPtr,
      Encoding.Unicode.GetBytes("IFCDISTRIBUTIONELEMENT"));
    _ifcElectricalElementTypePtr = Engine.sdaiGetEntity(ModelPtr, Encoding.Unicode.GetBytes("IFCELECTRICALELEMENT"));
    _ifcElementAssemblyTypePtr = Engine.sdaiGetEntity(ModelPtr, Encoding.Unicode.GetBytes("IFCELEMENTASSEMBLY"));
    _ifcElementComponentTypePtr = Engine.sdaiGetEntity(ModelPtr,
      Encoding.Unicode.GetBytes("IFCELEMENTCOMPONENT"));
    _ifcEquipmentElementTypePtr = Engine.sdaiGetEntity(ModelPtr,
      Encoding.Unicode.GetBytes("IFCEQUIPMENTELEMENT"));
    _ifcFeatureElementTypePtr = Engine.sdaiGetEntity(ModelPtr,
      Encoding.Unicode.GetBytes("IFCFEATUREELEMENT"));
    _ifcFurnishingElementTypePtr = Engine.sdaiGetEntity(ModelPtr,
      Encoding.Unicode.GetBytes("IFCFURNISHINGELEMENT"));
    _ifcReinforcingElementTypePtr = Engine.sdaiGetEntity(ModelPtr,
      Encoding.Unicode.GetBytes("IFCREINFORCINGELEMENT"));
    _ifcTransportElementTypePtr = Engine.sdaiGetEntity(ModelPtr,
      Encoding.Unicode.GetBytes("IFCTRANSPORTELEMENT"));
    _ifcVirtualElementTypePtr = Engine.sdaiGetEntity(ModelPtr, Encoding.Unicode.GetBytes("IFCVIRTUALELEMENT"));
  }

  private string GetSchemaPath(string strVersion)
  {
    var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty; // not upper-cased: paths are case-sensitive off Windows
    // A file named exactly after the header schema wins. Only if it is missing do the ordered,
    // case-sensitive substring checks below run.
    var schemaPath = Path.Combine(currentDirectory, strVersion + ".exp");
    if (File.Exists(schemaPath))
    {
      return schemaPath;
    }

    // Examples: IFC2X3 maps to IFC2X3_TC1.exp, and IFC4X3_ADD2 maps to IFC4x3.exp. The first
    // branch that matches wins.
    if (strVersion.Contains("IFC2"))
    {
      Version = IfcVersion.Ifc2x3;
      return Path.Combine(currentDirectory, "IFC2X3_TC1.exp");
    }

    if (strVersion.Contains("IFC4x1") || strVersion.Contains("IFC4X1"))
    {
      return Path.Combine(currentDirectory, "IFC4X1.exp");
    }

    if (strVersion.Contains("IFC4x4") || strVersion.Contains("IFC4X4"))
    {
      return Path.Combine(currentDirectory, "IFC4x4.exp");
    }

    if (strVersion.Contains("IFC4x3") || strVersion.Contains("IFC4X3"))
    {
      return Path.Combine(currentDirectory, "IFC4x3.exp");
    }

    if (strVersion.Contains("IFC4x") || strVersion.Contains("IFC4x2") || strVersion.Contains("IFC4X2"))
    {
      return Path.Combine(currentDirectory, "IFC4x2.exp");
    }

    if (strVersion.Contains("IFC4") || strVersion.Contains("IFC2x4") || strVersion.Contains("IFC2X4"))
    {
      return Path.Combine(currentDirectory, "IFC4.exp");
    }

    // Null makes LoadIfcFileInfo throw NotSupportedException.
    return null;
  }

  private void RetrieveObjects(IntPtr ifcModel, IntPtr iParent, long iCircleSegments)
  {
    // The override is passed down the recursion, so it covers every subtype below these entities
    // unless a deeper listed entity resets it.
    if (iParent == _ifcDistributionElementTypePtr || iParent == _ifcElectricalElementTypePtr ||
        iParent == _ifcElementAssemblyTypePtr || iParent == _ifcElementComponentTypePtr ||
        iParent == _ifcEquipmentElementTypePtr || iParent == _ifcFeatureElementTypePtr ||
        iParent == _ifcFurnishingElementTypePtr || iParent == _ifcTransportElementTypePtr ||
        iParent == _ifcVirtualElementTypePtr)
    {
      iCircleSegments = 12;
    }

    // Tested after the list above, giving reinforcing elements and their subtypes 6 segments.
    if (iParent == _ifcReinforcingElementTypePtr)
    {
      iCircleSegments = 6;
    }

    var eInstances = Engine.sdaiGetEntityExtent(ifcModel, iParent);
    if (Engine.sdaiGetMemberCount(eInstances) != 0)
    {
      Engine.engiGetEntityName(iParent, Engine.sdaiUNICODE, out var iPtName);
      var strIfcType = Marshal.PtrToStringUni(iPtName);
      RetrieveObjects(ifcModel, strIfcType, iCircleSegments);
    }

    // Each level scans every entity in the schema to find direct children, so the walk reaches all
    // subtypes depth-first.
    var nEntities = Engine.engiGetEntityCount(ifcModel);
    for (long i = 0; i < nEntities; i++)
    {
      var e = Engine.engiGetEntityElement(ifcModel, i);
      if (Engine.engiGetEntityParent(e) == iParent)
      {
        RetrieveObjects(ifcModel, e, iCircleSegments);
      }
    }
  }

  private void RetrieveObjects(IntPtr ifcModel, string strIfcType, long iCircleSegments)
  {
    var eInstances = Engine.sdaiGetEntityExtentBN(
      ifcModel,
      Encoding.Unicode.GetBytes(strIfcType)
    );

    var n = Engine.sdaiGetMemberCount(eInstances);
    for (long i = 0; i < n; i++)
    {
      // Each item records the segment count and the name of the entity whose extent it came from.
      Engine.engiGetAggrElement(eInstances, i, Engine.sdaiINSTANCE, out var instance);
      var isPointCloud = IsPointCloud(instance);
      IfcItem ifcItem = new()
      {
        CircleSegments = iCircleSegments,
        Instance = instance,
        IfcType = strIfcType,
        IsPointCloud = isPointCloud
      };

      Items.Add(ifcItem.Instance, ifcItem);
    }
  }

  /// <summary>
  /// Follows Representation, then the first entry of Representations, the first entry of Items,
  /// MappingSource and MappedRepresentation, and reads its RepresentationType. Only the first item
  /// of the first representation is examined, and a null result string gives false.
  /// </summary>
  private static bool IsPointCloud(IntPtr objectPtr)
  {
    Engine.sdaiGetAttrBN(
      objectPtr,
      Encoding.Unicode.GetBytes("Representation"),
      Engine.sdaiINSTANCE,
      out var ptrAttrRepresentation
    );

    Engine.sdaiGetAttrBN(
      ptrAttrRepresentation,
      Encoding.Unicode.GetBytes("Representations"),
      Engine.sdaiAGGR,
      out var ptrAttrRepresentations
    );

    Engine.engiGetAggrElement(
      ptrAttrRepresentations,
      0,
      Engine.sdaiINSTANCE,
      out var ptrShapeRepresentation
    );

    Engine.sdaiGetAttrBN(
      ptrShapeRepresentation,
      Encoding.Unicode.GetBytes("Items"),
      Engine.sdaiAGGR,
      out var ptrAttrItems
    );

    Engine.engiGetAggrElement(
      ptrAttrItems,
      0,
      Engine.sdaiINSTANCE,
      out var map
    );

    Engine.sdaiGetAttrBN(
      map,
      Encoding.Unicode.GetBytes("MappingSource"),
      Engine.sdaiINSTANCE,
      out var ptrAttrMapSource
    );

    Engine.sdaiGetAttrBN(
      ptrAttrMapSource,
      Encoding.Unicode.GetBytes("MappedRepresentation"),
      Engine.sdaiINSTANCE,
      out var ptrAttrMapRepresentation
    );

    Engine.sdaiGetAttrBN(
      ptrAttrMapRepresentation,
      Encoding.Unicode.GetBytes("RepresentationType"),
      Engine.sdaiUNICODE,
      out var ptrAttrRepresentationType
    );

    return Marshal.PtrToStringUni(ptrAttrRepresentationType)?
      .Equals("PointCloud", StringComparison.OrdinalIgnoreCase) ?? false;
  }

  private void SetFormat()
  {
    // Mask and setting hold the same flags except 8, which is only in the mask. So setFormat
    // clears that flag and sets every other flag listed.
    long setting = 0;
    long mask = 0;
    mask += 4;
    mask += 8;
    mask += 256;
    mask += 512;
    mask += 1024;
    mask += 4096;
    mask += 16777216;
    mask += 33554432;
    mask += 67108864;
    mask += 134217728;
    setting += 4;
    setting += 256;
    setting += 512;
    setting += 1024;
    setting += 4096;
    setting += 16777216;
    setting += 33554432;
    setting += 67108864;
    setting += 134217728;
    Engine.setFormat(ModelPtr, setting, mask);
  }

  #endregion
}
