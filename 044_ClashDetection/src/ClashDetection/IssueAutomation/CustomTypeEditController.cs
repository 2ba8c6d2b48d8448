/*
 * Shows a list picker of custom issue type names and reports a picked name, a reset or a cancel
 * through a one-shot callback. OpenEdit loads the names into the presenter and sets the bottom bar
 * from the inherited flag. It sizes the view from the item count and unfolds it beside the opening
 * button. Item clicks, reset, CollapseDropdown and the view closing on its own all end in
 * ApplyAndFold.
 */
using System;
using System.Collections.Generic;
using input2;
using info;
using issue.status;
using UnityEngine;

namespace ClashDetection.IssueAutomation
{
    public class CustomTypeEditController : IEditController, IToggleConsumer
    {
        readonly ListInfoPickerDropdown editView;
        Action<bool, string> callback;
        readonly IssueTypePickerPresenter editPresenter = new(false);

        public CustomTypeEditController(ListInfoPickerDropdown editView, CustomTypeDropdownItem editItemView)
        {
            this.editView = editView;
            editPresenter.SetView(editView, editItemView);
            editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            // A close that did not come through ApplyAndFold counts as a cancel and reports false
            // with no name.
            editView.OnExpandedChanged += () =>
            {
                if (!editView.Expanded)
                    ApplyAndFold(false, null);
            };
        }

        public void OpenEdit(List<string> selectableTypes, bool isInherited, RectTransform openBtnTransform, Action<bool, string> callback)
        {
            this.callback = callback;
            editPresenter.Items = selectableTypes;
            editPresenter.RefreshItems(selectableTypes, true);
            // Bottom bar buttons are enabled only when the type is not inherited.
            editView.SetBottomBarButtonsActive(!isInherited, false, false);
            // Height is 32 per item; for example, five types give 160.
            editView.RefreshHeight(selectableTypes.Count * 32);
            ToggleVisible(true);
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
        }

        public void CollapseDropdown() => ApplyAndFold(false, null);

        void EditPresenter_OnItemClicked(string customTypeName)
        {
            ApplyAndFold(true, customTypeName);
        }

        void EditPresenter_OnRestoreClicked()
        {
            // Reset reports success with a null name.
            ApplyAndFold(true,null);
        }

        void ApplyAndFold(bool isApplyCurrentResult, string resultCustomStatusName)
        {
            // The callback is cleared before it runs and before folding, so the fold-triggered
            // close finds nothing to call and the caller hears only once.
            var pendingCallback = callback;
            Clear();
            pendingCallback?.Invoke(isApplyCurrentResult, resultCustomStatusName);
            ToggleVisible(false);
            Clear();
        }

        void ToggleVisible(bool enable)
        {
            // Unfolds at the selected item only when asked to show and currently folded; every
            // other call folds, including a show request while already unfolded.
            if (!editPresenter.IsUnfolded && enable)
                editPresenter.Unfold(editView.RectTransform, editPresenter.SelectedItem.Value);
            else
                editPresenter.Fold();
        }

        void Clear()
        {
            callback = null;
        }

        public bool IsActive => editPresenter.IsActive;
        /// <summary>
        /// Input handling and logging are forwarded to the picker presenter.
        /// </summary>
        public void Consume(IReusableData inputData) => editPresenter.Consume(inputData);
        public void Fill(Input2Log log)
        {
           log.Add("Custom Type Edit Controller");
           editPresenter.Fill(log);
        }
    }
}
