/*
 * Reads every export switch from registry flags under the ExportToIFC key when constructed and
 * exposes them through IIfcExportSettings. MultiThreaded is derived: it reports true only when its
 * stored flag is on and FederatedExport is off. ToString lists all eight switches, one per line.
 */
using System.Text;
using ralveto;

namespace ExportToIFC;

public class IfcExportSettings : IIfcExportSettings
{
    public IfcExportSettings()
    {
        ExportHierarchy = Utils.GetRegistryFlag("ExportToIFC", nameof(ExportHierarchy), true);
        FederatedExport = Utils.GetRegistryFlag("ExportToIFC", nameof(FederatedExport));
        ExportPointClouds = Utils.GetRegistryFlag("ExportToIFC", nameof(ExportPointClouds));
        MultiThreaded = Utils.GetRegistryFlag("ExportToIFC", nameof(MultiThreaded), true);
        KeepGlobalId = Utils.GetRegistryFlag("ExportToIFC", nameof(KeepGlobalId), true);
        UseRefElevation = Utils.GetRegistryFlag("ExportToIFC", nameof(UseRefElevation), true);
        DuplicateElevation =
            Utils.GetRegistryFlag("ExportToIFC", nameof(DuplicateElevation), true);
        SwapPlacementLocations =
            Utils.GetRegistryFlag("ExportToIFC", nameof(SwapPlacementLocations));
    }

    public bool DuplicateElevation { get; }

    public bool UseRefElevation { get; }

    public bool KeepGlobalId { get; }

    public bool ExportHierarchy { get; }
    /// <summary>
    /// An object initializer can override FederatedExport after the registry read, which also
    /// changes what MultiThreaded returns.
    /// </summary>
    public bool FederatedExport { get; init; }
    public bool ExportPointClouds { get; }
    private bool _multiThreaded;
    /// <summary>
    /// Example: a stored MultiThreaded of true with FederatedExport true reports false; the stored
    /// flag is kept, so an initializer setting FederatedExport false brings back true.
    /// </summary>
    public bool MultiThreaded { get => _multiThreaded && !FederatedExport; init => _multiThreaded = value; }
    public bool SwapPlacementLocations { get; }

    /// <summary>
    /// The last entry uses Append instead of AppendLine, so the result has no trailing newline.
    /// </summary>
    public override string ToString()
    {
        var b = new StringBuilder();
        b.AppendLine($"{nameof(DuplicateElevation)}: {DuplicateElevation}")
            .AppendLine($"{nameof(UseRefElevation)}: {UseRefElevation}")
            .AppendLine($"{nameof(KeepGlobalId)}: {KeepGlobalId}")
            .AppendLine($"{nameof(ExportHierarchy)}: {ExportHierarchy}")
            .AppendLine($"{nameof(FederatedExport)}: {FederatedExport}")
            .AppendLine($"{nameof(ExportPointClouds)}: {ExportPointClouds}")
            .AppendLine($"{nameof(MultiThreaded)}: {MultiThreaded}")
            .Append($"{nameof(SwapPlacementLocations)}: {SwapPlacementLocations}");
        return b.ToString();
    }

}
