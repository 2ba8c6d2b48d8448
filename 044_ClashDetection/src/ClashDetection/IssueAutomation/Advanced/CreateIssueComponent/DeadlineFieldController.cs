/*
 * Controls the deadline field of an advanced create-issue action. It reads the deadline from the
 * action data and builds the view's caption and mode from it. It also opens a deadline editor
 * whose result is stored only when the user applies it.
 */
using Date;
using info;
using Evvirel.Clashes;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class DeadlineFieldController : CreateIssueSingleFieldController<DerivativeDateData, IssueInfoData.CommonInfo, CommonEditableInfoView>
	{
		protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Deadline;
		protected override DerivativeDateData GetValueFromData(SAdvancedAutomationActionCreateIssue data)
			=> IssueAutomationHelperShared.GetDeadline(data);

		public override IssueInfoData.CommonInfo GetViewData()
		{
			var val = value;
			var caption = val?.GetCaption();
			bool isInherited = CheckIsInherited();
			var mode = BaseMultiModeEditableInfoView.GetModeFor(val != null, false);
			return new IssueInfoData.CommonInfo(GetBaseData(), caption, mode, isInherited);
		}

		protected override bool TryOpenEditView(RectTransform sourceTransform)
		{
			editContext.OpenDeadlineEdit(value, sourceTransform, EditController_OnComplete, CheckCanSelectNone());
			return true;
		}

		/// <summary>
		/// The edit view is closed in both cases; a cancel leaves the stored value unchanged.
		/// </summary>
		private void EditController_OnComplete(bool isApplyChanges, DerivativeDateData newValue)
		{
			if (isApplyChanges)
			{
				ApplyEditResult(newValue);
			}
			HandleEditViewClosed();
		}
	}
}
