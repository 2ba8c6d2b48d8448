/*
 * Shows and edits the priority that simple issue automation sets for a clash test, held as a
 * RefNullable<PriorityEnum> where null means no priority. Reads go through GetCurrentPriority,
 * which returns null when there is no clash test. The edit click opens the priority editor with
 * the current value, and completion writes the choice and closes the edit state.
 */
using amazon.lib;
using UnityEngine;
using vim;
using static vim.Marker;

namespace ClashDetection.IssueAutomation.Simple
{
    public class PriorityFieldController : FieldController<info.IssueInfoData.Priority, info.PriorityEditableInfoView>
    {
        public PriorityFieldController(info.PriorityEditableInfoView view,
                                       IssueAutomationEditContext editContext) : base(view, editContext)
        {
        }

        protected override info.IssueInfoData.Priority GetViewData()
        {
            RefNullable<PriorityEnum> priorityRef = GetCurrentPriority();
            // A priority counts as inherited only when one exists and the test's automation
            // customization lacks the priority field.
            return new info.IssueInfoData.Priority()
            {
                baseData = GetBaseData(),
                IsMultiple = false,
                isInherited = priorityRef != null && CheckCurrentPriorityIsInherited(),
                priorityEnum = priorityRef
            };
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            editContext.OpenPriorityEdit(GetCurrentPriority(), sourceTransform, EditController_OnComplete,
                                         canSelectNone: CheckCanSelectNone());

            return true;
        }

        private RefNullable<PriorityEnum> GetCurrentPriority()
        {
            if (clashTest != null)
            {
                RefNullable<PriorityEnum> priority = IssueAutomationHelper.GetSimpleAutomationPriority(clashTest);

                return priority;
            }

            return null;
        }

        private bool CheckCurrentPriorityIsInherited()
        {
            // A null anywhere in the ?. chain gives null, which is not equal to false, so missing
            // data reads as not inherited.
            return clashTest?.Data?.Revision?.Customization?.IssueAutomation
                              .IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.Prority) == false;
        }

        private void EditController_OnComplete(bool isApplyChanges, RefNullable<PriorityEnum> newValue)
        {
            if (isApplyChanges)
            {
                IssueAutomationHelper.SetSimpleAutomationPriority(clashTest, newValue);
            }

            HandleEditViewClosed();
        }

        private bool CheckCanSelectNone()
        {
            // None is offered only for a priority that is set on this test itself.
            return GetCurrentPriority() != null && !CheckCurrentPriorityIsInherited();
        }
    }
}
