/*
 * Drives the issue-automation priority quick action for a multi-selection of clash tests.
 * GetViewData checks whether all tests resolve to the same priority and whether that priority is
 * inherited. SetView attaches the priority picker dropdown, preselects the shared priority and
 * subscribes to its events. A user choice or a reset is written to every selected test, and the
 * picker then collapses. The controller also forwards input consumption and logging to the picker
 * while it is attached.
 */
using System.Collections.Generic;
using aux;
using ClashDetection.IssueAutomation;
using info;
using input2;
using Evvirel.Clashes;
using UnityEngine;
using static vim.Marker;

namespace ClashDetection.TestPanel.Info
{
    public class PriorityAutomationQuickActionController : BaseMultiEditFieldController<IssueInfoData.Priority, PriorityEditableInfoView>, IToggleConsumer
    {
        private PriorityPickerDropdown editView;
        protected override bool HasLocalizableViewData => false;

        public PriorityAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) : base(clashTests) { }

        protected override PriorityEditableInfoView GetView(ClashTestSettingsPanel view)
        {
            return view.multiActionsInfo.priorityInfo;
        }

        protected override IssueInfoData.Priority GetViewData()
        {
            // IsSameFields compares the resolved priority of every test using IsSamePriority. When
            // all match, it returns true and gives the shared value, which may be null when no
            // test has a priority.
            bool isMultiple = !ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetSimpleAutomationPriority, IsSamePriority, 
                out RefNullable<PriorityEnum> commonValue);
            // The priority counts as inherited only when all tests share a non-null priority and
            // each one has an issue-automation customization that leaves the priority field unset.
            bool isInherited = !isMultiple && commonValue != null && clashTests.TrueForAll(CheckPriorityIsInherited);
            
            return new IssueInfoData.Priority()
            {
                baseData = GetBaseData(),
                IsMultiple = isMultiple,
                isInherited = isInherited,
                priorityEnum = isMultiple ? null : commonValue,
            };
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            
            editView = view.priorityPicker;
            
            bool isSame = ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetSimpleAutomationPriority, IsSamePriority,
                out RefNullable<PriorityEnum> commonPriority);
            // The picker starts on the shared priority, or on no selection when the tests differ.
            editView.RefreshSelection(isSame ? commonPriority : null);
            
            // These subscriptions are removed in ReleaseView, so the two calls must stay paired.
            editView.OnExpandedChanged += EditView_OnExpandedChanged;
            editView.OnUserSelectedPriority += EditView_OnUserSelectedPriority;
            editView.OnUserSelectedReset += EditView_OnUserSelectedReset;
        }

        public override void ReleaseView()
        {
            base.ReleaseView();
            
            editView.OnExpandedChanged -= EditView_OnExpandedChanged;
            editView.OnUserSelectedPriority -= EditView_OnUserSelectedPriority;
            editView.OnUserSelectedReset -= EditView_OnUserSelectedReset;

            // Clearing editView makes IsActive false and turns Consume and Fill into no-ops until
            // the next SetView.
            editView = null;
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            // Always returns true because the picker is owned by the panel and needs no data to
            // open.
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, sourceTransform);
            return true;
        }

        private void EditView_OnUserSelectedPriority(PriorityEnum priority)
        {
            RefNullable<PriorityEnum> priorityRef = new RefNullable<PriorityEnum>(priority);

            // A failure on one test is logged and the loop continues, so the other tests still
            // receive the priority.
            foreach (ClashTestDataWrapper clashTest in clashTests)
            {
                var result = IssueAutomationHelper.SetSimpleAutomationPriority(clashTest, priorityRef);
                if (!result.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation priority for clash test {0} - result {1}",
                        clashTest.Name, result);
                }
            }
            
            // The picker shows the chosen priority even if some tests failed to store it.
            editView.RefreshSelection(priorityRef);
            editView.Expanded = false;
        }

        private void EditView_OnUserSelectedReset()
        {
            foreach (ClashTestDataWrapper clashTest in clashTests)
            {
                // Passing null clears the stored priority on each test.
                var result = IssueAutomationHelper.SetSimpleAutomationPriority(clashTest, null);
                if (!result.IsOk)
                {
                    Debug.LogErrorFormat("Failed to reset issue automation priority for clash test {0} - result {1}",
                        clashTest.Name, result);
                }
            }
            
            editView.RefreshSelection(null);
            editView.Expanded = false;
        }

        private void EditView_OnExpandedChanged()
        {
            // Only the transition to collapsed ends the edit session; expanding does nothing here.
            if (!editView.Expanded)
            {
                HandleEditViewClosed();
            }
        }

        private bool CheckPriorityIsInherited(ClashTestDataWrapper clashTest)
        {
            // A test with no issue-automation customization counts as not inherited. This alone
            // makes isInherited false for the whole selection.
            if (clashTest.Data?.Revision?.Customization?.IssueAutomation is SClashesTestIssueAutomation custom)
            {
                return !custom.IsExist(SClashesTestIssueAutomation.Field.Prority);
            }

            return false;
        }

        private bool IsSamePriority(RefNullable<PriorityEnum> a, RefNullable<PriorityEnum> b)
        {
            // If both values are null, they match. If only one is null, the lifted comparison of a
            // null value with a set value gives false. If both are set, their priorities are
            // compared.
            if (a != null || b != null)
            {
                return a?.Value == b?.Value;
            }

            return true;
        }

        #region Input2 Consume
        
        public bool IsActive => editView != null && editView.IsActive;

        public void Consume(IReusableData inputData)
        {
            editView?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Priority quick action");
            editView?.Fill(log);
        }
        #endregion //Input 2 consume
    }
}
