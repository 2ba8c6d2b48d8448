/*
 * Revit deducer. Its specific step tries the "IFCExportAs" property in category "IFC", then the
 * "Category" property in category "Other", matching each value by keyword. It returns the first
 * result found, or null to hand over to the shared fallbacks.
 */
using ralveto.ProjectExtensions.Hierarchy;

using vim;
using static vim.ArgsExportIFC;

namespace ExportToIFC.IFC.TypeDeducing
{
    public class RevitIfcTypeDeducer : BaseIfcTypeDeducer
    {
        public RevitIfcTypeDeducer(bool exportFullHierarchy = false) : base(exportFullHierarchy) {}
        protected override string SpecificGetIfcObjectType(IObject obj, IFCType ifcVersion)
        {   
            if (TryGetIfcTypeFromProperty(obj, ifcVersion, "IFC", "IFCExportAs", out var ifcType)) return ifcType;
            if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Other", "Category", out var itemType)) return itemType;
            return null;
        }
    }
}
