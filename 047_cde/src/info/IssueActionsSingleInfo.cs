/*
 * Builds the ID cell for a single issue. The view data carries the new and offline flags, a link
 * from ProcoreHelper and a selection callback that returns a list holding only this marker. Any
 * field change refreshes it, and so do the comment and read notifications. GetViewData is static,
 * so the same data can be built from a Marker without an instance.
 */
using System.Collections.Generic;
using vim;

namespace info
{
    using FieldChanges = System.Collections.Generic.List<IssueChange>;

    public class IssueActionsSingleInfo : SingleInfoField<IssueInfoData.IssueId>, 
        IRespondToIssueTagsTeamChanges,
     IRespondToIssueFieldChange
    {
        private readonly MarkerComponent issue;
        private readonly Marker data;

        public IssueActionsSingleInfo(MarkerComponent issue)
        {
            this.issue = issue;
            // The Marker is captured once here, and every refresh rebuilds from this reference
            // rather than reading issue.data again.
            data = issue.data;
            Init();
        }

        public override bool HasData => true;
        public override string GetFieldName() { return "ID"; }
        protected override IssueInfoData.IssueId BuildViewData() => GetViewData(data);

        public static IssueInfoData.IssueId GetViewData(Marker data)
        {
            // An Id of 0 sets the local single-item flag.
            return new IssueInfoData.IssueId
            {
                IsOneItem = true,
                Id = data.Id,
                IsNew = MarkersHelperShared.IsNew(data),
                IsOffline = MarkersHelperShared.IsOffline(data),
                IsOneItemLocal = data.Id == 0,
                rfiUrl = ProcoreHelper.GetRFIUrl(data),
                GetSelectedIssuesAction = () => new List<Marker> { data }
            };
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(FieldChanges changes)
        {
            // Refreshes on every change list, without filtering by issue or field.
            RefreshData();
        }

        void IRespondToIssueTagsTeamChanges.HandleMarkerCommentsAdded(MarkerComponent issue)
        {
            // These notifications arrive for any issue, so the GUID comparison limits refreshes to
            // this one.
            if (issue.GuidString == this.issue.GuidString)
            {
                RefreshData();
            }
        }

        void IRespondToIssueTagsTeamChanges.HandleCommentsReaded(MarkerComponent issue)
        {
            if (issue.GuidString == this.issue.GuidString)
            {
                RefreshData();
            }
        }

        void IRespondToIssueTagsTeamChanges.HandleMarkerReaded(MarkerComponent comp)
        {
            if (this.issue.GuidString == this.issue.GuidString)
            {
                RefreshData();
            }
        }
    }
}
