/*
 * Drives the issue-automation stamp quick action for a multi-selection of clash tests. A stamp
 * presenter, created once and subscribed in the constructor, fills and manages the picker
 * dropdown. GetViewData checks whether all tests share a stamp and flags a shared stamp that can
 * no longer be found. TryOpenEditView fills the picker with project stamps plus the stamps already
 * assigned, or refuses to open when none exist. A picked stamp or a reset is written to every
 * test, and OnChangesApplied is then raised.
 */
using System;
using System.Collections.Generic;
using aux;
using ClashDetection.IssueAutomation;
using info;
using input2;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
    public class StampAutomationQuickActionController : BaseMultiEditFieldController<StampEditableInfo.RefreshData, StampEditableInfo>,
        IToggleConsumer
    {
        private ListInfoPickerDropdown editView;
        public event Action OnChangesApplied;
        
        protected override bool HasLocalizableViewData => true;

        private StampInfoPickerPresenter editPresenter = new StampInfoPickerPresenter();
        
        public StampAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) : base(clashTests)
        {
            // Presenter events are subscribed once for the controller's lifetime; SetView and
            // ReleaseView only attach and detach the presenter's view.
            editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
        }

        protected override StampEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.multiActionsInfo.stampInfo;
        }

        protected override StampEditableInfo.RefreshData GetViewData()
        {
            // Stamp references are compared with StampRef.Equals. A shared null reference counts
            // as "same" with no stamp.
            bool isMultiple = !ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetSimpleAutomationStampRef, IssueAutomationHelperShared.StampRef.Equals,
                out IssueAutomationHelperShared.StampRef commonStampRef);
            
            string caption = null;
            // The missing-stamp caption appears only when every test shares one non-null reference
            // whose stamp cannot be found. The abbreviation is then resolved from the reference
            // alone, because the found stamp is null.
            if (!isMultiple && commonStampRef != null)
            {
                StampType stamp = IssueAutomationHelperShared.FindStamp(commonStampRef);

                if (stamp == null)
                {
                    string abr = IssueAutomationHelperShared.ResolveAbr(commonStampRef, stamp);
                    caption = UserText.ClashDetection_StampMissing.FormatString(abr);
                }
            }

            // The mode depends on whether a shared stamp exists and whether the selection differs;
            // a stamp is never shown as inherited.
            return new StampEditableInfo.RefreshData()
            {
                baseData = GetBaseData(caption),
                mode = BaseMultiModeEditableInfoView.GetModeFor(commonStampRef != null, isMultiple), 
                stampRef = commonStampRef,
                isInherited = false,
            };
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);

            editView = view.stampPicker;
            editPresenter.SetView(editView, view.dropdownItemStamp);
        }
        
        public override void ReleaseView()
        {
            // The presenter releases its view before the base release runs.
            editPresenter.ReleaseView();
            editView = null;
            
            base.ReleaseView();
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            var stamps = StampSelectableData.GetListFromService();
            // Stamps already assigned to the tests are added to the service list, so the current
            // choice can be shown. An assigned stamp is skipped when its abbreviation triggers a
            // stamp warning.
            foreach (ClashTestDataWrapper clashTest in clashTests)
            {
                IssueAutomationHelperShared.StampRef stampRef = IssueAutomationHelper.GetSimpleAutomationStampRef(clashTest);
                if (stampRef != null)
                {
                    string stampAbr = IssueAutomationHelperShared.FindStampAndResolveAbr(stampRef);
                    if (!AdvancedAutomationHelper.GetStampWarning(stampAbr).needsShow)
                    {
                        StampSelectableData.TryFindOrAddInCollection(stampAbr, stamps);
                    }
                }
            }

            // With no stamps at all the dropdown does not open: a warning is traced and false is
            // returned.
            if (stamps.Count == 0)
            {
                Trace.Warning(UserText.ThisProjectHasNoStampTemplates);
                return false;
            }

            editPresenter.RefreshItems(stamps, true);
            
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, sourceTransform);
            return true;
        }
        
        private void EditPresenter_OnItemClicked(StampSelectableData stampSelectable)
        {
            if (isEditViewOpen)
            {
                // A click applies only while the editor is open. A null item gives Guid.Empty and
                // a null abbreviation to StampRef.TryCreate.
                ApplyEditResult(IssueAutomationHelperShared.StampRef.TryCreate(stampSelectable?.Id ?? Guid.Empty, stampSelectable?.Abr));
                editView.Expanded = false;
            }
            else
            {
                Debug.LogError("Unexpected OnItemClicked when editor is not open");
            }
        }

        private void EditPresenter_OnRestoreClicked()
        {
            if (isEditViewOpen)
            {
                // A reset writes a null reference, which clears the stamp on every test.
                ApplyEditResult(null);
                editView.Expanded = false;
            }
            else
            {
                Debug.LogError("Unexpected OnRestoreClicked when editor is not open");
            }
        }

        private void EditPresenter_OnDropdownCollapsed()
        {
            HandleEditViewClosed();
        }

        private void ApplyEditResult(IssueAutomationHelperShared.StampRef stampRef)
        {
            foreach (ClashTestDataWrapper clashTest in clashTests)
            {
                // A failure on one test is logged and the loop continues to the next test.
                var result = IssueAutomationHelper.SetSimpleAutomationStampRef(clashTest, stampRef);
                if (!result.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation stamp for clash test {0} - result {1}",
                        clashTest.Name, result);
                }
            }
            
            // Raised once per apply, even if some tests failed.
            OnChangesApplied?.Invoke();
        }
        
        #region Input2 Consume
        
        /// <summary>
        /// Activity and input are delegated to the presenter, which holds the dropdown.
        /// </summary>
        public bool IsActive => editPresenter.IsActive;

        public void Consume(IReusableData inputData)
        {
            editPresenter.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Stamp quick action");
            editPresenter.Fill(log);
        }
        #endregion //Input 2 consume
    }
}
