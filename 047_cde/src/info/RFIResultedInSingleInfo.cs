/*
 * Shows the title and link of what a Procore RFI issue resulted in. It appears only for issues
 * recognised as Procore RFIs and refreshes when the Procore field changes.
 */
using System.Collections.Generic;

namespace info
{
	public sealed class RFIResultedInSingleInfo: SingleInfoField<IssueInfoData.RFIResultedIn>, IRespondToIssueFieldChange
	{
		public RFIResultedInSingleInfo(MarkerComponent issue)
		{
			this.issue = issue;
			Init();
		}
		/// <summary>
		/// Implemented publicly, unlike in the other fields, so it can also be called directly on
		/// this class.
		/// </summary>
		public void HandleFieldChanged(List<IssueChange> changes)
		{
			if (MarkersHelperShared.IssueHasChange(issue, vim.Marker.Field.Procore, changes))
				RefreshData();
		}

		private readonly MarkerComponent issue;
		protected override IssueInfoData.RFIResultedIn BuildViewData()
		{
			return new IssueInfoData.RFIResultedIn()
			{
				caption = ProcoreHelper.GetRFITitle(issue.data),
				url = ProcoreHelper.GetRFIUrl(issue.data)
			};
		}

		public override string GetFieldName() => aux.UserText.GetLocalizedString("Resulted in");

		/// <summary>
		/// The null check means a field built without an issue reports no data.
		/// </summary>
		public override bool HasData => issue != null && ProcoreHelper.IsProcoreRFI(issue.data);
	}
}
