/*
 * Grants access only when change operations are enabled at runtime and the stored operation is
 * enabled for the stored marker. Both conditions are read again on each HasAccess call.
 */
namespace info;

public sealed class IssueInfoAccessChecker : IAccessChecker
{
    private readonly vim.Marker.OP operation;
    private readonly vim.Marker marker;

    public IssueInfoAccessChecker(vim.Marker marker, vim.Marker.OP operation)
    {
        this.operation = operation;
        this.marker = marker;
    }

    bool IAccessChecker.HasAccess()
    {
        // The && stops early, so the marker check is skipped whenever the runtime flag is off.
        return RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value
            && MarkersHelperShared.IsEnabled(operation, marker);
    }
}
