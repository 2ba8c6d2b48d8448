/*
 * Decides whether a marker's issue type may be changed, and applies a different rule when the
 * marker's current type is invalid.
 */
namespace info;

public sealed class IssueTypeAccessChecker : IAccessChecker
{
    private readonly vim.Marker marker;

    public IssueTypeAccessChecker(vim.Marker marker)
    {
        this.marker = marker;
    }

    bool IAccessChecker.HasAccess()
    {
        // The && binds inside the false branch. An invalid current type needs only permission to
        // change status. Otherwise the marker must allow both changing the type and closing the
        // issue.
        return CustomStatusHelper.CurrentTypeIsInvalid(marker)
                   ? MarkersHelperShared.HasPermissionToChangeStatus(marker)
                   : MarkersHelperShared.CanChangeIssueType(marker)
                  && MarkersHelperShared.CanCloseIssue(marker);
    }
}
