/*
 * Base for messages raised at runtime. Each instance gets a new Guid and the local creation time
 * when it is built. IsRead can be changed freely, and a dismiss request is passed on to whoever
 * subscribed.
 */
using System;

namespace messagesqueue
{
    public abstract class BaseRuntimeMessage : IMessage
    {
        public event Action OnDismissCommand;

        public abstract Severity Severity { get; }
        public Guid Guid { get; } = Guid.NewGuid();
        public DateTime Created { get; } = DateTime.Now;
        public bool IsRead { get; set; }


        public abstract IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs);


        public void TriggerDismissCommand()
        {
            // With no subscribers a dismiss request does nothing.
            OnDismissCommand?.Invoke();
        }
    }
}
