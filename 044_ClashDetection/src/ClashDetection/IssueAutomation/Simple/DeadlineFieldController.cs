/*
 * Shows and edits the deadline that simple issue automation sets for a clash test. GetViewData
 * turns the stored deadline into a caption and an inherited flag. TryOpenEditView hands the
 * current value to the deadline editor, and the completion callback stores the result and closes
 * the edit state. A deadline counts as inherited when one exists but the test's own automation
 * customization does not contain the deadline field.
 */
using amazon.lib;
using Date;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Simple
{
    public class DeadlineFieldController : FieldController<info.IssueInfoData.CommonInfo, info.CommonEditableInfoView>
    {
        public DeadlineFieldController(info.CommonEditableInfoView view,
                                       IssueAutomationEditContext editContext) : base(view, editContext)
        {
        }

        protected override info.IssueInfoData.CommonInfo GetViewData()
        {
            // A null clash test, as on the first render from the base constructor, gives no
            // deadline, no caption and the mode chosen for no value.
            DerivativeDateData deadlineData = clashTest == null ? null : IssueAutomationHelper.GetSimpleAutomationDeadline(clashTest);
            var deadlineDataCaption = deadlineData == null ? null : DateDataHelper.GetCaption(deadlineData);
            var deadlineIsInherited = deadlineData != null && CheckCurrentDeadlineIsInherited();

            return new info.IssueInfoData.CommonInfo(
                baseData: GetBaseData(),
                text: deadlineData != null ? deadlineDataCaption : null,
                mode: info.BaseMultiModeEditableInfoView.GetModeFor(deadlineData != null, false),
                isInherited: deadlineIsInherited);
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            editContext.OpenDeadlineEdit(clashTest == null ? null : IssueAutomationHelper.GetSimpleAutomationDeadline(clashTest),
                                         sourceTransform,
                                         EditController_OnComplete,
                                         canSelectNone: CheckCanSelectNone());

            return true;
        }

        private void EditController_OnComplete(bool isApplyChanges, DerivativeDateData newValue)
        {
            if (isApplyChanges)
            {
                ResultInfo editResult = IssueAutomationHelper.SetSimpleAutomationDeadline(clashTest, newValue);
                if (!editResult.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation deadline for clash test {0} - result {1}",
                                         clashTest.Name, editResult);
                }
            }

            HandleEditViewClosed();
        }

        private bool CheckCurrentDeadlineIsInherited()
        {
            // If any link of the ?. chain is null the result is null, and null == false is false,
            // so missing data counts as not inherited.
            return clashTest?.Data?.Revision?.Customization?.IssueAutomation
                              .IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.Deadline) == false;
        }

        private bool CheckCanSelectNone()
        {
            // Clearing is offered only when a deadline is present and set on this test itself; an
            // inherited or absent deadline gets no None choice.
            return (clashTest == null ? null : IssueAutomationHelper.GetSimpleAutomationDeadline(clashTest)) != null && !CheckCurrentDeadlineIsInherited();
        }
    }
}
