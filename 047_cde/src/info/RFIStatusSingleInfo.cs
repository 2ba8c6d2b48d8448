/*
 * Shows the Procore status caption of an issue, only while the RFI integration is active and the
 * issue is a Procore one. It refreshes when the Procore field changes.
 */
using System.Collections.Generic;

namespace info
{
	public sealed class RFIStatusSingleInfo: SingleInfoField<IssueInfoData.RFIStatus>, IRespondToIssueFieldChange
	{
		public RFIStatusSingleInfo(MarkerComponent issue)
		{
			this.issue = issue;
			Init();
		}
		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			if (MarkersHelperShared.IssueHasChange(issue, vim.Marker.Field.Procore, changes))
				RefreshData();
		}

		private readonly MarkerComponent issue;
		protected override IssueInfoData.RFIStatus BuildViewData()
		{
			// The caption is computed on each rebuild, so it follows the latest Procore data on
			// the issue.
			var statusCaption = ProcoreHelper.GetProcoreStatus(issue.data).GetCaption();
			return new IssueInfoData.RFIStatus()
			{
				statusCaption = statusCaption
			};
		}

		public override string GetFieldName() => aux.UserText.GetLocalizedString("IssueTracker.FieldName.RFIstatus");

		/// <summary>
		/// The integration flag is checked first, so the issue is examined only while the
		/// integration is on.
		/// </summary>
		public override bool HasData => ProcoreHelper.IsRFIIntegrationActive 
			&& issue != null && ProcoreHelper.IsProcore(issue.data);
	}
}
