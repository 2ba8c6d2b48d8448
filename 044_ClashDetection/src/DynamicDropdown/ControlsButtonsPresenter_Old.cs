/*
 * Presents an optional row of reset, apply and cancel buttons on a ControlsButtonsView_Old. Each
 * button is described by an optional ShowButtonInfo. A null info hides that button. Otherwise the
 * info's click action is wired to the button, and its NeedShowButton property drives the active
 * state of the button's root. Subscribing wires each button and sets its first visibility, and
 * unsubscribing removes the same handlers. RefreshView hides the whole row when none of the
 * buttons should be shown.
 */
using JetBrains.Annotations;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class ControlsButtonsPresenter_Old : DynamicElementPresenter<ControlsButtonsView_Old>
    {
        [CanBeNull] private readonly ShowButtonInfo resetButton;
        [CanBeNull] private readonly ShowButtonInfo applyButton;
        [CanBeNull] private readonly ShowButtonInfo cancelButton;

        public ControlsButtonsPresenter_Old(ControlsButtonsView_Old prefab, float height, 
            ShowButtonInfo resetButton = null, 
            ShowButtonInfo applyButton = null, 
            ShowButtonInfo cancelButton = null) 
            : base(prefab, height)
        {
            this.cancelButton = cancelButton;
            this.applyButton = applyButton;
            this.resetButton = resetButton;
        }

        protected override void RefreshView()
        {
            bool showResetButton = resetButton != null && resetButton.NeedShowButton.Value;
            bool showApplyButton = applyButton != null && applyButton.NeedShowButton.Value; 
            bool showCancelButton = cancelButton != null && cancelButton.NeedShowButton.Value;
            
            // The row stays active if at least one button is visible. For example, only a cancel
            // info whose NeedShowButton is true gives true, so the row shows.
            View.Root.gameObject.SetActive(showResetButton || showApplyButton || showCancelButton);
        }
        
        protected override void SubscribeForView()
        {
            TrySubscribeAndRefreshButton(resetButton, View.ResetButtonRoot, View.ResetButton);
            TrySubscribeAndRefreshButton(applyButton, View.ApplyButtonRoot, View.ApplyButton);
            TrySubscribeAndRefreshButton(cancelButton, View.CancelButtonRoot, View.CancelButton);
        }
        protected override void UnsubscribeFromView()
        {
            TryUnSubscribeToButton(resetButton, View.ResetButtonRoot, View.ResetButton);
            TryUnSubscribeToButton(applyButton, View.ApplyButtonRoot, View.ApplyButton);
            TryUnSubscribeToButton(cancelButton, View.CancelButtonRoot, View.CancelButton);
        }

        private void TrySubscribeAndRefreshButton(ShowButtonInfo info, GameObject root, Button button)
        {
            if (info != null)
            {
                // The method-group delegate built here equals the one built the same way in
                // TryUnSubscribeToButton from the same ClickAction, which is what lets
                // RemoveListener find it.
                button.onClick.AddListener(info.ClickAction.Invoke);
                info.NeedShowButton.OnChanged += root.SetActive;
                // Applies the current value at once so the root matches the flag before any change
                // is reported.
                root.SetActive(info.NeedShowButton.Value);
            }
            else
            {
                // Without an info the root is hidden and nothing is subscribed, so unsubscribing
                // skips this button as well.
                root.SetActive(false);
            }
        }
        private void TryUnSubscribeToButton(ShowButtonInfo info, GameObject root, Button button)
        {
            if (info != null)
            {
                button.onClick.RemoveListener(info.ClickAction.Invoke);
                info.NeedShowButton.OnChanged -= root.SetActive;
            }
        }
    }
}
