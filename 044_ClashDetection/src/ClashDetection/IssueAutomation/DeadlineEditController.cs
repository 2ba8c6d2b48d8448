/*
 * Opens a deadline picker beside a button and turns its selection-done event into a one-shot
 * callback that says whether the date was applied. OpenEdit stores the callback, refreshes the
 * view with the current deadline and the canSelectNone flag, then expands and positions it.
 * CollapseDropdown asks the view to cancel and collapse.
 */
using System;
using input2;
using info;
using UnityEngine;
using static info.SimpleDeadlinePickerDropdown;

namespace ClashDetection.IssueAutomation
{
    public class DeadlineEditController : IEditController, IToggleConsumer
    {
        SimpleDeadlinePickerDropdown editView;
        Action<bool, Date.DerivativeDateData> callback;

        public DeadlineEditController(SimpleDeadlinePickerDropdown editView)
        {
            this.editView = editView;

            editView.OnUserSelectionDone += EditView_OnUserSelectionDone;
        }

        public void OpenEdit(Date.DerivativeDateData currentDeadline, RectTransform openBtnTransform, Action<bool, Date.DerivativeDateData> callback, bool canSelectNone)
        {
            this.callback = callback;
            editView.Refresh(currentDeadline, false, canSelectNone);
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
        }

        public void CollapseDropdown() => editView.ForceCancelAndCollapse();

        void EditView_OnUserSelectionDone(eUserSelectionResult result, Date.DerivativeDateData dateData)
        {
            // Any result other than Apply reports false, still passing along the view's date data.
            bool valueIsSaved = result == eUserSelectionResult.Apply;
            callback?.Invoke(valueIsSaved, dateData);
            // Dropped so further done events from the view call nothing until the next OpenEdit.
            callback = null;
        }

        /// <summary>
        /// Reports false when no view is set.
        /// </summary>
        public bool IsActive =>
            editView != null && editView.IsActive;

        public void Consume(IReusableData inputData) =>
            editView.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Deadline Edit Controller");
            editView.Fill(log);
        }
    }
}
