/*
 * Presents a growing set of failed issue detaches as one message whose label holds the failure
 * count and the issue ids. It re-renders each time the aggregate reports a new error.
 */
using aux;

namespace messagesqueue
{
    public class ProcoreDetachErrorAggregatePresenter<VIEW> : BaseMessagePresenter<ProcoreDetachErrorAggregate, VIEW> where VIEW : class, IBaseMessageView
    {
        public ProcoreDetachErrorAggregatePresenter(ProcoreDetachErrorAggregate data, VIEW prefab) : base(data, prefab)
        {
            // Each error added to the aggregate calls RefreshLocale, so the label is rebuilt with
            // the new count and id list.
            data.OnErrorAdded += RefreshLocale;
        }

        protected override string GetLabelText()
        {
            var affectedIssueIds = data.GetAffectedIssueIds();
            // The count and the id list come from one call, so they always describe the same set
            // of issues.
            return string.Format(UserText.FailedToDetachXIssuesFromProcoreWithIdsY,
                affectedIssueIds.Count,
                ListUtil.FormStringGeneric(affectedIssueIds));
        }

        protected override string GetSourceText()
        {
            return UserText.IssueTracker;
        }
    }
}
