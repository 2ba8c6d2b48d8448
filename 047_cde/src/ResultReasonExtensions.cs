// Written from its callers (ProjectItemHelperShared, 044's ProjectMemberCollectionPresenter): a result's reason as
// SkipContextBase words it, called on the result.
using amazon.lib;

public static class ResultReasonExtensions
{
    public static string GetReason(this Result result, string serviceNameUI = "") => SkipContextBase.GetReason(result, serviceNameUI);
    public static string GetReason(this ResultInfo info, string serviceNameUI) => SkipContextBase.GetReason(info, serviceNameUI);
}
