/*
 * Shows a toggle telling whether the current user watches the issue, and flips that membership
 * when pressed. The toggle can be used only while change operations are enabled and the user may
 * edit either their own watching or the whole watcher list. Its state is rebuilt when a Watchers
 * change is reported.
 */
using System.Collections.Generic;
using vim;


namespace info
{
	public sealed class IssueIAmWatchingSingleInfo: SingleInfoField<IssueInfoData.SingleToggle>, IRespondToIssueFieldChange
	{
		public IssueIAmWatchingSingleInfo(MarkerComponent issue)
		{
			this.issue = issue;
			this.marker = issue.data;

			Init();
		}
		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			if (MarkersHelperShared.IssueHasChange(issue, Marker.Field.Watchers, changes))
				RefreshData();
		}

		private readonly MarkerComponent issue;
		private readonly Marker marker;

		public override bool HasData => true;
		
		public override string GetFieldName() => aux.UserText.IAmWatchingThis;

		protected override IssueInfoData.SingleToggle BuildViewData()
		{
			return new IssueInfoData.SingleToggle()
			{
				EditHandler = HandleToggle,
				isInteractable = RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value
					&& (MarkersHelperShared.IsEnabled(Marker.OP.EditIAmWathcher, marker)
						|| MarkersHelperShared.IsEnabled(Marker.OP.EditWatchers, marker)),
				state = MarkersHelperShared.UserIsWatcher(marker)
			};
		}
		
		private void HandleToggle()
		{
			// Nothing is refreshed here; the toggle is rebuilt only by HandleFieldChanged when a
			// Watchers change is reported.
			MarkersHelperShared.ToggleIAmWatcher(marker);
		}
	}
}
