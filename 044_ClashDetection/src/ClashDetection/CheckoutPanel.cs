/*
 * Shows a checkout strip for a clash test in one of three modes: new test, unlocked or locked.
 * Each mode sets which of the background, the icon and the action button are visible, and sets the
 * button caption. Each mode call also replaces the handler that a button click invokes. The
 * caption text is set separately by RefreshCaption, so a caller changing the access state has to
 * call both a mode method and RefreshCaption.
 */
using System;
using aux;
using ClashDetection.TestPanel;
using Localization;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class CheckoutPanel : MonoBehaviour
    {
        [SerializeField] private GameObject iconContainer;
        [SerializeField] private GameObject background;
        [SerializeField] private Image icon;
        [SerializeField] private Text caption;
        
        [SerializeField] private Button button;
        [SerializeField] private Text buttonCaption;

        [Space]
        [SerializeField] private Sprite editSprite;
        [SerializeField] private Sprite lockSprite;

        private Action buttonClickedHandler;

        private void Awake()
        {
            // The listener is added once and reads the field only when clicked, so each mode call
            // can swap the handler without stacking listeners. A null handler turns the click into
            // a no-op.
            button.onClick.AddListener(() => { buttonClickedHandler?.Invoke(); });
        }

        public void SetNewTestMode(bool canCommit, Action clickHandler)
        {
            buttonClickedHandler = clickHandler;
            
            background.SetActive(false);

            // In new-test mode the sync button appears only with commit permission, and the icon
            // is always hidden.
            if (canCommit)
            {
                button.gameObject.SetActive(true);
                buttonCaption.text = UserText.Sync;
            }
            else
            {
                button.gameObject.SetActive(false);
            }

            iconContainer.SetActive(false);
        }
        
        public void SetUnlockedMode(bool hasRights, Action buttonClickHandler)
        {
            buttonClickedHandler = buttonClickHandler;
            
            background.SetActive(true);

            // The button and the lock icon are complementary here: with rights the checkout button
            // shows, and without rights the lock icon shows instead.
            button.gameObject.SetActive(hasRights);
            buttonCaption.text = UserText.ClashDetection_ResultsPanel_Checkout;
            icon.sprite = lockSprite;
            iconContainer.SetActive(!hasRights);
        }

        public void SetLockedMode(bool lockedByCurrentUser, bool lockedFromThisDevice, string lockedBy, Action clickHandler)
        {
            buttonClickedHandler = clickHandler;
            iconContainer.SetActive(true);
            if (lockedByCurrentUser)
            {
                icon.sprite = editSprite;
                // When the lock belongs to the current user, the background is hidden only when
                // the lock was taken on this device.
                background.SetActive(!lockedFromThisDevice);
            }
            else
            {
                icon.sprite = lockSprite;
                background.SetActive(true);
            }

            // The relinquish button is offered only when both flags are true, meaning the current
            // user holds the lock from this device. On bools, '&' gives the same result as '&&'.
            button.gameObject.SetActive(lockedByCurrentUser & lockedFromThisDevice);
            buttonCaption.text = UserText.ClashTestPanel_ContextMenu_Relinquish;
        }

        public void RefreshCaption(ClashTestDataWrapper clashTest)
        {
            caption.text = ClashDetectionDataHelper.GetAccessStateCheckoutPanelCaption(clashTest);
        }
    }
}
