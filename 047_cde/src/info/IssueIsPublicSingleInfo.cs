/*
 * Shows whether the issue is public as a toggle, and flips its visibility when pressed. Pressing
 * is allowed only while change operations are enabled and the visibility edit operation is
 * permitted for this issue. The view is rebuilt only on Visibility changes.
 */
using System.Collections.Generic;
using vim;


namespace info
{
	public sealed class IssueIsPublicSingleInfo: SingleInfoField<IssueInfoData.SingleToggle>, IRespondToIssueFieldChange
	{
		public IssueIsPublicSingleInfo(MarkerComponent issue)
		{
			this.issue = issue;
			this.marker = issue.data;

			Init();
		}

		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			if (MarkersHelperShared.IssueHasChange(issue, Marker.Field.Visibility, changes))
				RefreshData();
		}

		private readonly MarkerComponent issue;
		private readonly vim.Marker marker;

		public override bool HasData => true;

		public override string GetFieldName() => aux.UserText.Public;

		protected override IssueInfoData.SingleToggle BuildViewData()
		{
			return new IssueInfoData.SingleToggle
			{
				EditHandler = HandleToggle,
				isInteractable = RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value
					&& MarkersHelperShared.IsEnabled(Marker.OP.EditVisibility, marker),
				state = MarkersHelperShared.IsPublic(marker)
			};
		}

		private void HandleToggle()
		{
			// Reads the visibility at click time and sets the opposite, so a public issue becomes
			// non-public and the other way round.
			MarkersHelperShared.SetAccess(marker, !MarkersHelperShared.IsPublic(marker));
		}
	}
}
