/*
 * Read-only boolean export switches; IfcExportSettings fills them from registry flags and
 * IfcContext holds an instance.
 */
namespace ExportToIFC;

public interface IIfcExportSettings
{
    bool ExportHierarchy { get; }
    bool FederatedExport { get; }

    bool ExportPointClouds { get; }

    bool MultiThreaded { get; }

    bool KeepGlobalId { get; }

    bool DuplicateElevation { get; }

    bool UseRefElevation { get; }

    bool SwapPlacementLocations { get; }
}
