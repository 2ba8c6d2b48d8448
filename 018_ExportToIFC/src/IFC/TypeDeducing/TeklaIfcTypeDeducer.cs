/*
 * Tekla deducer. Its specific step keyword-matches the "Beam Type" property in category "Beam".
 * When that property is missing or contains no keyword, the shared fallbacks decide.
 */
using ralveto.ProjectExtensions.Hierarchy;

using vim;
using static vim.ArgsExportIFC;

namespace ExportToIFC.IFC.TypeDeducing
{
    public class TeklaIfcTypeDeducer : BaseIfcTypeDeducer
    {
        public TeklaIfcTypeDeducer(bool exportFullHierarchy) : base(exportFullHierarchy) {}

        protected override string SpecificGetIfcObjectType(IObject obj, IFCType ifcVersion)
        {
            if (!TryGetIfcTypeFromProperty(obj, ifcVersion, "Beam", "Beam Type", out var ifcType)) return null;
            return ifcType;
        }
    }
}
