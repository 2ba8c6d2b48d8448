/*
 * Shows and edits the issue's priority. The editor opens with the current priority preselected and
 * offers no "none" choice. A null result from the editor changes nothing.
 */
using vim;

namespace info
{
	public sealed class IssuePrioritySingleEditableInfo:
SingleIssueEditInfoField<IssueInfoData.Priority, IssueInfoData.PriorityEdit, RefNullable<vim.Marker.PriorityEnum>>
	{
		public IssuePrioritySingleEditableInfo(MarkerComponent issue) : base(issue,
			Marker.Field.Priority,
			Marker.OP.EditPriority
		) { }

		protected override IssueInfoData.Priority BuildViewData()
		{
			return new IssueInfoData.Priority
			{
				priorityEnum = new RefNullable<vim.Marker.PriorityEnum>(marker.Priority),
				isInherited = false,
				IsMultiple = false,
				baseData = GetBaseViewData()
			};
		}

		protected override IssueInfoData.PriorityEdit GetEditData()
		{
			return new IssueInfoData.PriorityEdit
			{
				canSelectNone = false,
				toSelect = new RefNullable<vim.Marker.PriorityEnum>(marker.Priority),
				OnReturn = HandleEditComplete,
				OnCancel = HandleEditCancel,
			};
		}
		public override string GetFieldName() => aux.UserText.Priority;
		protected override void ApplyChanges(RefNullable<vim.Marker.PriorityEnum> editedData)
		{
			if (editedData != null)
				MarkersHelperShared.ChangePriority(marker, editedData.Value);
		}
	}

}
