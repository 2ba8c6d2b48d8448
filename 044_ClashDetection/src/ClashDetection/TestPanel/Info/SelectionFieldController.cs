/*
 * Drives the row that shows a clash test's two search-set selections and edits them through the
 * edit-test popup. Captions list each set's display name, warnings come from ModelStateHelper, and
 * a confirmed popup result is written as a new customization through ClashTestsManager.
 */
using System;
using System.Collections.Generic;
using aux;
using static ralveto.Project.Props5.Search;
using static vim.Marker;

namespace ClashDetection.TestPanel.Info
{
    public class SelectionFieldController : BaseSingleEditFieldController<
        SelectionEditableInfo.RefreshData, SelectionEditableInfo>
    {
        protected override bool HasLocalizableViewData => true;
        
        private PopupVisibilityObserver<EditClashTestPopup> isEditViewVisibleProp = new PopupVisibilityObserver<EditClashTestPopup>();

        public SelectionFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker, false) { }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override SelectionEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.selectionInfo;
        }

        protected override SelectionEditableInfo.RefreshData GetViewData()
        {
            return new SelectionEditableInfo.RefreshData()
            {
                firstSelectionCaption = GetSetsCaption(clashTest.SetsA),
                secondSelectionCaption = GetSetsCaption(clashTest.SetsB),
                baseData = GetBaseData(),
            };
        }

        private string GetSetsCaption(List<SetRef> sets)
        {
            // A null or empty set list shows UserText.None; otherwise each set's caption is joined
            // into a single string.
            return sets?.Count > 0 ? sets.FormStringGeneric(null, GetSetCaption) : UserText.None;
        }

        private string GetSetCaption(SetRef setRef)
        {
            // A null set reference skips the loaded-set lookup and passes null to the display-name
            // helper along with the reference.
            return HelperV5.TryGetSearchSetDisplayName(setRef == null ? null : api.SearchSets.GetLoaded(setRef.GUID), setRef);
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // The popup receives the access flag, so it can open even without edit access.
            Singleton<EditClashTestPopup>.Instance.OpenToEdit(
                clashTest,
                EditClashTestPopup_OnDone,
                hasAccess,
                false);
        }

        private void EditClashTestPopup_OnDone(EditClashTestPopup.EditClashTestResult result)
        {
            // Only a confirmed result writes new sets; a cancelled popup leaves the test
            // unchanged.
            if (result.Result)
            {
                var data = new ClashTestCustomization(result.SetsA, result.SetsB);
                ClashTestsManager.Instance.SetClashTestCustomization(clashTest.Data, data);
            }
        }
        
        protected override string GetWarningCaption()
        {
            var (hasWarning, warningCaption) = 
                ModelStateHelper.GetSearchsetABWarning_Info(clashTest.SetsA, clashTest.SetsB);
            // With no warning the row gets a null warning caption.
            return hasWarning ? warningCaption : null;
        }
    }
}
