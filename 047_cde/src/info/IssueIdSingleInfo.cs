/*
 * Shows the issue's ID together with flags for new, offline and local issues and the RFI link, if
 * any. It refreshes on every field change. It refreshes on comment-added, comments-read and
 * issue-read events only when they concern this issue, compared by GUID string.
 */
using System.Collections.Generic;
using vim;


namespace info
{
	public class IssueIdSingleInfo: SingleInfoField<IssueInfoData.IssueId>, IRespondToIssueTagsTeamChanges, IRespondToIssueFieldChange
	{
		public IssueIdSingleInfo(MarkerComponent issue)
		{
			this.issue = issue;
			this.data = issue.data;
			Init();
		}

		private readonly MarkerComponent issue;
		private readonly Marker data;

		public override bool HasData => true;

		public override string GetFieldName() => "ID";

		protected override IssueInfoData.IssueId BuildViewData()
		{
			return GetViewData(data);
		}

		/// <summary>
		/// Static, so other code can build the same view data from a bare Marker. The
		/// selected-issues callback returns a one-element list that holds that marker.
		/// </summary>
		public static IssueInfoData.IssueId GetViewData(Marker data)
		{
			return new IssueInfoData.IssueId()
			{
				IsOneItem = true,
				Id = data.Id,
				IsNew = MarkersHelperShared.IsNew(data),
				IsOffline = MarkersHelperShared.IsOffline(data),
				IsOneItemLocal = data.Id == 0,
				rfiUrl = ProcoreHelper.GetRFIUrl(data),
				GetSelectedIssuesAction = () => new List<vim.Marker> { data }
			};
		}

		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			// Unlike the other fields, a change to any field rebuilds the ID view.
			RefreshData();
		}

		void IRespondToIssueTagsTeamChanges.HandleMarkerCommentsAdded(MarkerComponent issue)
		{
			if (issue.GuidString == this.issue.GuidString)
				RefreshData();
		}

		void IRespondToIssueTagsTeamChanges.HandleCommentsReaded(MarkerComponent issue)
		{
			if (issue.GuidString == this.issue.GuidString)
				RefreshData();
		}

		void IRespondToIssueTagsTeamChanges.HandleMarkerReaded(MarkerComponent comp)
		{
			// The null-conditional makes a null component compare unequal instead of throwing.
			if (comp?.GuidString == this.issue.GuidString)
				RefreshData();
		}
	}
}
