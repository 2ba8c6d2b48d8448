using ralveto.ProjectExtensions.Hierarchy;

using vim;

namespace ExportToIFC.IFC.TypeDeducing
{
    public static class TypeDeducerFactory
    {
        /// <summary>
        /// Every host gets a deducer; unknown host ids fall back to the generic one, so callers
        /// never receive null. The full hierarchy flag is passed through unchanged and only affects
        /// hierarchy objects.
        /// </summary>
        public static BaseIfcTypeDeducer GetDeducer(HostApp.Id hostAppId, bool exportFullHierarchy)
        {
            switch (hostAppId)
            {
                case HostApp.Id.AUTOCAD:
                    return new AutoCadIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.REVIT:
                    return new RevitIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.TEKLA:
                    return new TeklaIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.ARCHICAD:
                    return new ArchiCadIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.VECTORWORKS:
                    return new VectorWorksIfcTypeDeducer(exportFullHierarchy);
                case HostApp.Id.NAVISWORKS:
                    return new Navisworks(exportFullHierarchy);
                default:
                    return new CommonIfcTypeDeducer(exportFullHierarchy);
            }
        }
    }
}
