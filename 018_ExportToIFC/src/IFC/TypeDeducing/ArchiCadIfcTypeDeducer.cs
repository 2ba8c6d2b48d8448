/*
 * Deduces an IFC type for ArchiCAD objects from properties in the "Item" category, trying ifcType,
 * then Category name, then Classification; the first lookup that succeeds decides the type, and
 * null is returned when none does.
 */
using ExportToIFC.Common;
using Object = ralveto.ProjectExtensions.Hierarchy.IObject;

namespace ExportToIFC.IFC.TypeDeducing;
using static vim.ArgsExportIFC;

public class ArchiCadIfcTypeDeducer : BaseIfcTypeDeducer
{
    public ArchiCadIfcTypeDeducer(bool exportFullHierarchy) : base(exportFullHierarchy) { }

    /// <summary>
    /// The order of the checks sets precedence, so an explicit ifcType overrides a category or
    /// classification.
    /// </summary>
    protected override string? SpecificGetIfcObjectType(Object obj, IFCType ifcVersion)
    {
        // ArchiCad Item Properties: https://help.graphisoft.com/AC27/USA/INT/Help/3_23_Listing_and_Exporting_BIMcloud/Listing_and_Exporting_BIMcloud.htm?TocPath=Listing%2C%20Exporting%20and%20Quantity%20Take-off%7C_____6
        if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Item", "ifcType", out var ifcType))
            return ifcType;

        if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Item", "Category name", out var categoryName))
            return categoryName;

        if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Item", "Classification", out var classification))
            return classification;

        return null;
    }
}
