/*
 * VectorWorks deducer. Its specific step keyword-matches the "Category name" property in category
 * "Item", and returns null so that the shared fallbacks run when nothing matches.
 */
using ralveto.ProjectExtensions.Hierarchy;

using vim;
using static vim.ArgsExportIFC;

namespace ExportToIFC.IFC.TypeDeducing
{
    public class VectorWorksIfcTypeDeducer : BaseIfcTypeDeducer
    {
        public VectorWorksIfcTypeDeducer(bool exportFullHierarchy) : base(exportFullHierarchy) { }
        protected override string SpecificGetIfcObjectType(IObject obj, IFCType ifcVersion)
        {   
            if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Item", "Category name", out var ifcType)) return ifcType;
            return null;
        }
    }
}
