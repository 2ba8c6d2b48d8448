// Written for the build: the sync an issue's state asks of a clash test (ClashesAPI.ClashesTestResultSync's
// syncManualRemovedClosedReopenedIssues). A manually closed issue is a clash removed by hand: its
// comments are fetched so the diff comment that closed it can approve the clash.
namespace vim
{
    public partial class Marker
    {
        public static class SetMarkerState
        {
            public enum Action
            {
                SyncManualRemove,
            }
        }

        public SetMarkerState.Action? GetCanSyncAction() =>
            StatusExtend == StatusExt.ManualyClosed ? SetMarkerState.Action.SyncManualRemove : null;
    }
}
