/*
 * Deducer for Navisworks sources. Its specific step keyword-matches the "Type" property in
 * category "Item", and returns null so that the shared fallbacks run when that fails.
 */
using ralveto.ProjectExtensions.Hierarchy;

using vim;
using static vim.ArgsExportIFC;

namespace ExportToIFC.IFC.TypeDeducing
{
    public class Navisworks : BaseIfcTypeDeducer
    {
        public Navisworks(bool exportFullHierarchy) : base(exportFullHierarchy) {}

        protected override string SpecificGetIfcObjectType(IObject obj, IFCType ifcVersion)
        {
            if (TryGetIfcTypeFromProperty(obj, ifcVersion, "Item", "Type", out var ifcType)) return ifcType;
            return null;
        }
    }
}
