/*
 * Access check that defers entirely to whether the stored marker's status may be changed, asked
 * anew on each call.
 */
namespace info;

public sealed class IssueStatusAccessChecker : IAccessChecker
{
    private readonly vim.Marker marker;

    public IssueStatusAccessChecker(vim.Marker marker)
    {
        this.marker = marker;
    }

    bool IAccessChecker.HasAccess() => MarkersHelperShared.CanChangeStatus(marker);
}
