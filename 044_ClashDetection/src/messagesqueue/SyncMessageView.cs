/*
 * Message view with a sync element: a click raises OnSyncClicked, and SetReloginBtnVisible enables
 * or disables that element.
 */
using System;
using iGUI;
using UnityEngine;

namespace messagesqueue
{
    public class SyncMessageView : BaseMessageView, ISyncMessageView
    {
        [UnityEngine.SerializeField] private ui.common.Element syncElement;
        public event Action OnSyncClicked;

        private void FireOnSyncClicked()
        {
            OnSyncClicked?.Invoke();
        }

        protected override void Start()
        {
            base.Start();
            // Subscribed in Start after the base setup, so clicks before Start raise no event.
            syncElement.clickCallback += FireOnSyncClicked;
        }

        public void SetReloginBtnVisible(bool visible)
        {
            syncElement.setEnabled(visible);
        }
    }
}
