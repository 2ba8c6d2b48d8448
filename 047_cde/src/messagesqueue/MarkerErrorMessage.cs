/*
 * Adapts a vim.MarkerError to the message queue. Guid, creation time and read flag are read from
 * the wrapped error, and setting IsRead writes to it. Marking the message read therefore changes
 * the underlying error record. Severity is always Error, and the factory builds the presenter for
 * this type.
 */
using System;

namespace messagesqueue
{
    public class MarkerErrorMessage : IMessage
    {
        public event Action OnDismissCommand;

        public Severity Severity => Severity.Error;
        public Guid Guid => Data.GUID;
        public DateTime Created => Data.created;
        public vim.MarkerError Data { get; private set; }

        public bool IsRead
        {
            get
            {
                return Data.readed;
            }
            set
            {
                // Writes through to the wrapped error, so the read state is shared with anything
                // else holding that MarkerError.
                Data.readed = value;
            }
        }


        public MarkerErrorMessage(vim.MarkerError data)
        {
            Data = data;
        }

        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }

        public IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreateMarkerErrorMessage(this);
        }
    }
}
