/*
 * Picks the deducer subclass that matches the host application the model came from and passes the
 * hierarchy flag on to it. Autocad and Archicad map to AutoCadIfcTypeDeducer and
 * ArchiCadIfcTypeDeducer. Any host id not listed gets CommonIfcTypeDeducer, which uses only the
 * shared base-class steps. Each call creates a new instance, while the mapping file stays shared
 * through the base class.
 */
using ralveto.ProjectExtensions.Hierarchy;

using vim;

namespace ExportToIFC.IFC.TypeDeducing
{
    public static class TypeDeducerFactory
    {
        public static BaseIfcTypeDeducer GetDeducer(HostApp.Id hostAppId, bool exportFullHierarchy)
        {
            switch (hostAppId)
            {
                case HostApp.Id.Autocad:
                    return new AutoCadIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.REVIT:
                    return new RevitIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.Tekla:
                    return new TeklaIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.Archicad:
                    return new ArchiCadIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.VectorWorks:
                    return new VectorWorksIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.Navisworks:
                    return new Navisworks(exportFullHierarchy);
                default:
                    return new CommonIfcTypeDeducer(exportFullHierarchy);
            }
        }
    }
}
