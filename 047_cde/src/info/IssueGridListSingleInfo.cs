/*
 * Lists the grid cells an issue lies in, optionally limited to one clash pair, as a read-only list
 * whose entries can be clicked when the creator passes a handler. The cells come from the shared
 * helper, are wrapped as GridData and collected into a hash set. The list is rebuilt only when a
 * field the cells are read from changes.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using vim;


namespace info
{
	public sealed class IssueGridListSingleInfo: SingleInfoField<IssueInfoData.ReadonlyList<IssueInfoData.GridData>>, IRespondToIssueFieldChange
	{
		public IssueGridListSingleInfo(MarkerComponent issue, ClashPair? clashId, Action<string, string> clickHandler)
		{
			this.issue = issue;
			this.data = issue.data;
			this.clashId = clashId;
			this.clickHandler = clickHandler;

			Init();
		}

		private readonly MarkerComponent issue;
		private readonly Marker data;
		private readonly ClashPair? clashId;
		private readonly Action<string, string> clickHandler;

		public override bool HasData => MarkersHelperShared.HasGrids(data, clashId);

		public override string GetFieldName() => aux.UserText.Filters_Grid;

		protected override IssueInfoData.ReadonlyList<IssueInfoData.GridData> BuildViewData()
		{
			// Without a handler, OnClick is null, so the view receives no click behaviour for the
			// entries.
			Action<IssueInfoData.GridData> clickAction = (clickHandler != null) ? HandleClick : (Action<IssueInfoData.GridData>)null;
			return new IssueInfoData.ReadonlyList<IssueInfoData.GridData>()
			{
				Elements = ExtractGrids(),
				OnClick = clickAction
			};
		}

		private void HandleClick(IssueInfoData.GridData gridData)
		{
			// The handler receives the clicked cell's GridX and GridY strings as its two
			// arguments.
			clickHandler?.Invoke(gridData.GridX, gridData.GridY);
		}

		private ICollection<IssueInfoData.GridData> ExtractGrids()
			=> MarkersHelperShared
				.ExtractGridsSet(data, clashId)
				.Select(x => new IssueInfoData.GridData(x))
				.ToHashSet();

		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			// Only a change to the position properties or the clash items, where the cells are
			// read from, rebuilds the list; other issue edits leave it as it is.
			if (MarkersHelperShared.IssueHasChange(issue, Marker.Field.Prop | Marker.Field.Clash | Marker.Field.RClash, changes))
				RefreshData();
		}
	}

}
