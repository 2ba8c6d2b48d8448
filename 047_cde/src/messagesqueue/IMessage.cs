/*
 * A queued message with read state, severity, Guid and creation time; TriggerDismissCommand and
 * OnDismissCommand carry dismissal, and the message builds its own presenter from a factory.
 */
using ui6;

using System;

namespace messagesqueue
{
    public interface IMessage
    {
        bool IsRead { get; set; }
        Severity Severity { get; }

        Guid Guid { get; }

        DateTime Created { get; }
        event Action OnDismissCommand;

        void TriggerDismissCommand();

        IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs);
    }
}
