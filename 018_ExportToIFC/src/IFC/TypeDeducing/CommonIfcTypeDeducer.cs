/*
 * Fallback deducer with no host-specific rule: returning null from SpecificGetIfcObjectType sends
 * every object straight from the shared pre-checks to the shared fallbacks.
 */
using ralveto.ProjectExtensions.Hierarchy;

using vim;
using static vim.ArgsExportIFC;

namespace ExportToIFC.IFC.TypeDeducing
{
    public class CommonIfcTypeDeducer : BaseIfcTypeDeducer
    {
        public CommonIfcTypeDeducer(bool exportFullHierarchy = false) : base(exportFullHierarchy) {}

        protected override string SpecificGetIfcObjectType(IObject obj, IFCType ifcVersion)
        {
            // No specific implementation, return null to use PostGetIfcObjectType
            return null;
        }
        
    }
}
