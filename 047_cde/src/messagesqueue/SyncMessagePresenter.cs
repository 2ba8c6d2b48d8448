/*
 * Presents a cloud-sync notification and forwards the view's sync click to the message's sync
 * event. The view is wired in the subscribe step and unwired in the unsubscribe step.
 */
using UnityEngine;

namespace messagesqueue
{
    public class SyncMessagePresenter<VIEW> : BaseMessagePresenter<SyncMessage, VIEW> where VIEW : class, ISyncMessageView
    {
        public SyncMessagePresenter(SyncMessage data, VIEW prefab) : base(data, prefab) { }

        protected override string GetLabelText()
        {
            // The English literal is passed as the localization lookup input.
            return aux.UserText.GetLocalizedString("The project was updated on the cloud.");
        }

        protected override string GetSourceText()
        {
            return aux.UserText.GetLocalizedString("Sync");
        }

        protected override void SubscribeForView() {
            // Base wiring runs first, and the sync handler is then added on top of it.
            base.SubscribeForView();
            // Subscription is skipped when no view exists yet.
            if (View != null) {
                View.OnSyncClicked += data.FireOnSyncCommand;
            }
        }

        protected override void UnsubscribeFromView() {
            base.UnsubscribeFromView();
            if (View != null) {
                // Removal works because a delegate for the same method on the same message
                // instance compares equal to the one that was added.
                View.OnSyncClicked -= data.FireOnSyncCommand;
            }
        }
    }
}
