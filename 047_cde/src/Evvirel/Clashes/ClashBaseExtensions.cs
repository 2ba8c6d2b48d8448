// Written for the build: what a clash or group does when the sync finds its issue removed by hand
// (ClashesAPI.ClashesTestResultSync's syncManualRemovedClosedReopenedIssues). The tree keeps no per-clash action
// list, so the action is written to the log; the approval that follows comes from the issue's
// closing comment in checkManualRemovedClosedReopenedIssues.
using amazon.lib;

namespace Evvirel.Clashes
{
    public static class ClashBaseExtensions
    {
        public static void UpdateActionInSubflowRemoveIssue(this ClashesAPI.IClashBase clashBase) =>
            Log.Write($"Clash {clashBase.Number} ({clashBase.GUID}): issue {clashBase.IssueGUID} removed by hand");
    }
}
