/*
 * Allows edits when change operations are enabled at runtime and ManageIssuePreset is enabled,
 * checked without any specific marker.
 */
namespace info;

public sealed class StampTemplateInfoAccessChecker : IAccessChecker
{
    bool IAccessChecker.HasAccess()
    {
        return RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value
               && vim.Marker.api.IsEnable(null, vim.Marker.OP.ManageIssuePreset);
    }
}
