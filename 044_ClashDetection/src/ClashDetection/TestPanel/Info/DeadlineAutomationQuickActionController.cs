/*
 * Shows and edits one issue-automation deadline across several clash tests at once. GetViewData
 * compares every test's deadline to build a caption, an editor mode and an inherited flag. SetView
 * hooks the shared deadline picker, and TryOpenEditView fills it with the common deadline or an
 * empty mixed state. An Apply result is written to each test, then the edit view is closed.
 * ReleaseView assumes SetView ran first, because it dereferences editView to unsubscribe; input
 * and logging go to the picker only while it is bound.
 */
#nullable enable
namespace ClashDetection.TestPanel.Info
{
    using System.Collections.Generic;
    using Date;
    using info;
    using input2;
    using Evvirel.Clashes;
    using UnityEngine;
    using IssueAutomation;

    public class DeadlineAutomationQuickActionController : BaseMultiEditFieldController<IssueInfoData.CommonInfo, CommonEditableInfoView>, IToggleConsumer
    {
        private SimpleDeadlinePickerDropdown editView;

        protected override bool HasLocalizableViewData => true;

        public DeadlineAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) : base(clashTests)
        {
        }

        protected override CommonEditableInfoView GetView(ClashTestSettingsPanel view) => view.multiActionsInfo.deadlineInfo;

        protected override IssueInfoData.CommonInfo GetViewData()
        {
            // isMulti is true when the tests disagree under IsSameDeadline; when they agree,
            // deadline holds the shared value, which may be null.
            var isMulti = !aux.ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetSimpleAutomationDeadline, IsSameDeadline, out var deadline);
            var dateStr = deadline is { } ? Date.DateDataHelper.GetCaption(deadline) : null;
            // Despite its name this is a bool: true only when all tests share a non-null deadline
            // and none of them stores its own Deadline field.
            var overridenCount = !isMulti && deadline is { } ? clashTests.TrueForAll(CheckDeadlineIsInherited) : false;
            var editorViewMode = BaseMultiModeEditableInfoView.GetModeFor(deadline is { }, isMulti);
            return new(GetBaseData(), dateStr, editorViewMode, overridenCount);
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);

            editView = view.deadlinePicker;
            editView.OnUserSelectionDone += EditView_OnUserSelectionDone;
        }

        public override void ReleaseView()
        {
            base.ReleaseView();

            editView.OnUserSelectionDone -= EditView_OnUserSelectionDone;
            editView = null;
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            editView.Expanded = true;
            // When every test has the same deadline, including all null, the picker shows it;
            // otherwise it opens with no value and true as the second argument, for the mixed
            // case.
            if (aux.ListUtil.IsSameFields(clashTests, GetDeadline, IsSameDeadline, out var deadline))
            {
                editView.Refresh(deadline, false, false);
            }
            else
            {
                editView.Refresh(null, true, false);
            }

            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, sourceTransform);

            return true;
        }

        private void EditView_OnUserSelectionDone(SimpleDeadlinePickerDropdown.eUserSelectionResult selectionResult, DerivativeDateData dateData)
        {
            // Only Apply writes anything; any other result just closes the view. A failed write is
            // logged and the loop goes on, so some tests can be updated while others are not.
            if (selectionResult == SimpleDeadlinePickerDropdown.eUserSelectionResult.Apply)
            {
                foreach (var clashTest in clashTests)
                {
                    var result = IssueAutomationHelper.SetSimpleAutomationDeadline(clashTest, dateData);
                    if (!result.IsOk)
                    {
                        Debug.LogErrorFormat("Failed to set issue automation deadline for clash test {0} - result {1}", clashTest.Name, result);
                    }
                }
            }

            HandleEditViewClosed();
        }

        /// <summary>
        /// Returns null when any link of the chain is null, when the Deadline field is not set, or
        /// when the set value is null.
        /// </summary>
        private DerivativeDateData? GetDeadline(ClashTestDataWrapper clashTest)
        {
            if (clashTest.Data?.Revision?.Customization?.IssueAutomation is { } automation)
            {
                if (automation.IsExist(SClashesTestIssueAutomation.Field.Deadline))
                {
                    return automation.Deadline is { } deadline ? Date.DateDataHelper.GetDateData(deadline) : null;
                }
            }

            return null;
        }

        /// <summary>
        /// Two nulls are equal, a null a with a non-null b is unequal, and a non-null a decides
        /// through IsSame(b).
        /// </summary>
        private bool IsSameDeadline(DerivativeDateData? a, DerivativeDateData? b) => (a is null && b is null) || (a is { } && a.IsSame(b));
        
        /// <summary>
        /// A test without an automation block counts as not inherited, so one such test makes the
        /// TrueForAll check false.
        /// </summary>
        private bool CheckDeadlineIsInherited(ClashTestDataWrapper clashTest)
        {
            if (clashTest.Data?.Revision?.Customization?.IssueAutomation is { } automation)
            {
                return !automation.IsExist(SClashesTestIssueAutomation.Field.Deadline);
            }

            return false;
        }

        /// <summary>
        /// False while no picker is bound.
        /// </summary>
        public bool IsActive => editView != null && editView.IsActive;

        public void Consume(IReusableData inputData)
        {
            editView?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Deadline quick action");
            editView?.Fill(log);
        }
    }
}
