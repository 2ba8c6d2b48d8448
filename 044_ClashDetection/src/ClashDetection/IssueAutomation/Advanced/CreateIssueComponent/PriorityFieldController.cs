/*
 * Controls the priority field of an advanced create-issue action. It reads a nullable priority
 * from the action data and shows it as a single value. It also opens a priority editor whose
 * choice is stored only when applied.
 */
using info;
using Evvirel.Clashes;
using UnityEngine;
using vim;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class PriorityFieldController : CreateIssueSingleFieldController<RefNullable<Marker.PriorityEnum>, IssueInfoData.Priority, PriorityEditableInfoView>
	{
		protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Prority;
		protected override RefNullable<Marker.PriorityEnum> GetValueFromData(SAdvancedAutomationActionCreateIssue data)
			=> IssueAutomationHelperShared.GetPriority(data);

		public override IssueInfoData.Priority GetViewData()
		{
			var val = value;
			var baseData = GetBaseData();
			bool isInherited = CheckIsInherited();
			// IsMultiple is fixed at false, and val is passed as it is, so a null priority reaches
			// the view unchanged.
			return new IssueInfoData.Priority
			{
				baseData = baseData,
				IsMultiple = false,
				isInherited = isInherited,
				priorityEnum = val,
			};
		}

		protected override bool TryOpenEditView(RectTransform sourceTransform)
		{
			editContext.OpenPriorityEdit(value, sourceTransform, EditController_OnComplete, CheckCanSelectNone());
			return true;
		}

		private void EditController_OnComplete(bool isApplyChanges, RefNullable<Marker.PriorityEnum> newValue)
		{
			if (isApplyChanges)
			{
				ApplyEditResult(newValue);
			}
			HandleEditViewClosed();
		}
	}
}
