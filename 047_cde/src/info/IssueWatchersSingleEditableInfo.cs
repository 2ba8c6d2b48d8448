/*
 * Shows the issue's watchers as a sorted list of names or emails that can be expanded, and edits
 * them with a picker over the account service users. The expanded state is kept on this object
 * across rebuilds. Applying sends the chosen users' emails to the shared helper.
 */
using System.Collections.Generic;
using vim;


namespace info
{
	public sealed class IssueWatchersSingleEditableInfo:
		SingleIssueEditInfoField<IssueInfoData.ListInfo, IssueInfoData.WatchersEdit, List<UserSelectableData>> 
	{
		public IssueWatchersSingleEditableInfo(MarkerComponent issue) : base(issue,
			Marker.Field.Watchers,
			Marker.OP.EditWatchers
		) { }

		private bool isExpanded;


		protected override IssueInfoData.ListInfo BuildViewData()
		{
			var names = MarkersHelperShared.GetWatchersNamesOrEmails(marker.Watchers);
			// The helper's list is sorted in place before it is handed to the view.
			names.Sort();
			return new IssueInfoData.ListInfo()
			{
				mainList = names,
				inheritedList = null,
				baseData = GetBaseViewData(),
				isExpanded = isExpanded,
				OnExpandClick = OnExpandClickHandler
			};
		}

		private void OnExpandClickHandler()
		{
			isExpanded = !isExpanded;
			RefreshData();
		}

		protected override IssueInfoData.WatchersEdit GetEditData()
		{
			var users = UserSelectableData.GetListFromAccountService();
			// The current watchers are resolved against the same users list the picker shows.
			var watchers = UserSelectableData.TryFindOrAddInCollection(marker.Watchers, users);
			return new IssueInfoData.WatchersEdit()
			{
				users = users,
				watchers = watchers,
				OnReturn = HandleEditComplete,
				OnCancel = HandleEditCancel
			};
		}
		public override string GetFieldName() => aux.UserText.Watchers;
		protected override void ApplyChanges(List<UserSelectableData> editedData)
		{
			// A null result becomes an empty list, so the watcher list is cleared rather than the
			// call being skipped.
			var emails = editedData?.ConvertAll((s) => s.Email) ?? new List<string>();
			MarkersHelperShared.ChangeWatchers(marker, emails);
		}
	}

}
