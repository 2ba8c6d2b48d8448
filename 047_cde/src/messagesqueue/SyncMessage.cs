/*
 * A notification that the project changed in the cloud. It raises a sync event or a dismiss event
 * when its view asks, leaving the actual syncing to whoever subscribes. Each instance gets a fresh
 * Guid and its creation time.
 */
using System;
using UnityEngine;

namespace messagesqueue
{
    public class SyncMessage : IMessage
    {
        public bool IsRead { get; set; }
        public Severity Severity => Severity.Info;
        public Guid Guid { get; private set; }
        public DateTime Created { get; private set; }

        public event Action OnDismissCommand;
        public event Action OnSyncCommand;
        
        public SyncMessage()
        {
            Guid = Guid.NewGuid();
            // Uses local time, not UTC.
            Created = DateTime.Now;
        }

        public void FireOnSyncCommand()
        {
            // Called by the presenter when the view's sync button is clicked. Nothing happens if
            // nobody has subscribed.
            OnSyncCommand?.Invoke();
        }
        
        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }

        public IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreateSyncMessage(this);
        }
    }
}
