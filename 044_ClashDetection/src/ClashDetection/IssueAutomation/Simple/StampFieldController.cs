/*
 * Shows and edits the stamp template that simple issue automation assigns for a clash test, stored
 * as a StampRef. GetViewData resolves the reference to a template and warns when that template
 * cannot be found. TryOpenEditView builds the list of selectable stamps and opens the stamp
 * editor. The completion callback turns the choice back into a StampRef, writes it, and raises
 * OnChangesApplied so the popup can redraw the other fields.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Simple
{
    public class StampFieldController : FieldController<StampEditableInfo.RefreshData, StampEditableInfo>
    {
        /// <summary>
        /// Raised after every applied stamp write, even a failed one, and before the edit state is
        /// closed.
        /// </summary>
        public event Action OnChangesApplied;

        public StampFieldController(StampEditableInfo view,
                                    IssueAutomationEditContext editContext) : base(view, editContext)
        {
            this.editContext = editContext;
        }

        protected override StampEditableInfo.RefreshData GetViewData()
        {
            IssueAutomationHelperShared.StampRef stampRef = clashTest == null ? null
                                                          : IssueAutomationHelper.GetSimpleAutomationStampRef(clashTest);
            global::StampType stamp = IssueAutomationHelperShared.FindStamp(stampRef);

            string warningCaption = null;
            // A reference whose template is missing still renders, with a warning that names the
            // stamp by the abbreviation resolved from the reference.
            if (stampRef != null && stamp == null)
            {
                var abr = IssueAutomationHelperShared.ResolveAbr(stampRef, stamp);
                warningCaption = StringExtensions.FormatString(aux.UserText.ClashDetection_StampMissing, abr);
            }
            info.IssueInfoData.BaseView baseData = GetBaseData(warningCaption);

            // Stamps are never shown as inherited.
            return new StampEditableInfo.RefreshData()
            {
                baseData = baseData,
                mode = info.BaseMultiModeEditableInfoView.GetModeFor(stampRef != null, false),
                stampRef = stampRef,
                isInherited = false
            };
        }

        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            List<info.StampSelectableData> editableCollection = info.StampSelectableData.GetListFromService();
            info.StampSelectableData currentlyEditedElement = null;

            IssueAutomationHelperShared.StampRef stampRef = clashTest == null ? null
                                                          : IssueAutomationHelper.GetSimpleAutomationStampRef(clashTest);
            if (stampRef != null)
            {
                // The current stamp is matched against the list, and the match becomes the
                // preselected element.
                currentlyEditedElement = info.StampSelectableData.TryFindOrAddInCollection(
                    IssueAutomationHelperShared.FindStampAndResolveAbr(stampRef), editableCollection);
            }

            // Checked after the current stamp has been merged in. Returning false leaves the base
            // class's open flag false, so the field is not drawn as editing.
            if (editableCollection.Count == 0)
            {
                aux.Trace.Warning(aux.UserText.ThisProjectHasNoStampTemplates);

                return false;
            }

            editContext.OpenStampEdit(editableCollection, currentlyEditedElement, sourceTransform,
                                      EditController_OnComplete,
                                      CheckCanSelectNone());

            return true;
        }

        private void EditController_OnComplete(bool isApplyChanges, info.StampSelectableData newValue)
        {
            if (isApplyChanges)
            {
                // A null selection is passed on as Guid.Empty with a null abbreviation.
                IssueAutomationHelperShared.StampRef stampRef = IssueAutomationHelperShared.StampRef.TryCreate(
                    newValue?.Id ?? Guid.Empty, abr: newValue?.Abr);
                ApplyEditResult(stampRef);
            }

            HandleEditViewClosed();
        }

        private void ApplyEditResult(IssueAutomationHelperShared.StampRef stampRef)
        {
            ResultInfo editResult = IssueAutomationHelper.SetSimpleAutomationStampRef(clashTest, stampRef);
            if (!editResult.IsOk)
            {
                Debug.LogErrorFormat("Failed to set issue automation stamp for clash test {0} - result {1}",
                                     clashTest.Name, editResult);
            }
            OnChangesApplied?.Invoke();
        }

        private bool CheckCanSelectNone()
        {
            // None is offered whenever a stamp reference is set; stamps have no inherited case to
            // exclude.
            return (clashTest == null ? null : IssueAutomationHelper.GetSimpleAutomationStampRef(clashTest)) != null;
        }
    }
}
