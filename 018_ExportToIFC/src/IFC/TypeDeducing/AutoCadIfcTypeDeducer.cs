/*
 * Deduces an IFC type for AutoCAD objects from three properties in order: the item Layer, then the
 * 3D Visualization Material, then the Evvirel Name; the first lookup that succeeds decides the
 * type, and null means none did.
 */
using ExportToIFC.Common;
using Object = ralveto.ProjectExtensions.Hierarchy.IObject;

namespace ExportToIFC.IFC.TypeDeducing;
using static vim.ArgsExportIFC;

public class AutoCadIfcTypeDeducer : BaseIfcTypeDeducer
{
    public AutoCadIfcTypeDeducer(bool exportFullHierarchy) : base(exportFullHierarchy) { }

    // AutoCad Item Properties: https://help.autodesk.com/view/BIM360D/ENU/?guid=GUID-42F9C6A2-2555-4735-8067-BCFB0563889D
    protected override string? SpecificGetIfcObjectType(Object obj, IFCType ifcVersion)
    {
        // Layer is checked first, so it outranks material.
        if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Item", "Layer", out var layerCategory))
            return layerCategory;

        if (TryGetIfcTypeFromProperty(obj, ifcVersion, "3D Visualization", "Material", out var materialCategory))
            return materialCategory;

        if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Evvirel", "Evvirel Name", out var evvirelCategory))
            return evvirelCategory;

        return null;
    }
}
