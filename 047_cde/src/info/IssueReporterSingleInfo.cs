/*
 * Shows the issue's reporter and lets it be replaced by a user picked from the account service
 * list. Applying stores the chosen user's email. A null choice leaves the reporter unchanged.
 */
using aux;
using UnityEngine.Localization;
using vim;

namespace info
{
	public sealed class IssueReporterSingleInfo:
		SingleIssueEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, UserSelectableData> 
	{
		public IssueReporterSingleInfo(MarkerComponent issue) : base(issue,
			Marker.Field.Reporter,
			Marker.OP.EditReporter
		) { }

		protected override IssueInfoData.CommonInfo BuildViewData()
		{
			return new IssueInfoData.CommonInfo(
				GetBaseViewData(),
				marker.Reporter,
				IssueInfoData.ViewMode.NORMAL,
				false
			);
		}

		protected override IssueInfoData.SelectUserEdit GetEditData()
		{
			var users = UserSelectableData.GetListFromAccountService();
			// The current reporter is resolved against the same users list the picker shows, so
			// the selection can refer to one of its entries.
			var selected = UserSelectableData.TryFindOrAddInCollection(marker.Reporter, users);
			return new IssueInfoData.SelectUserEdit(
			   users,
			   false,
			   selected,
			   HandleEditComplete,
			   HandleEditCancel,
			   false);
		}

		public override string GetFieldName() => aux.UserText.Reporter;

		protected override void ApplyChanges(UserSelectableData editedData)
		{
			if (editedData != null)
				MarkersHelperShared.ChangeReporter(marker, editedData.Email);
		}
	}

}
