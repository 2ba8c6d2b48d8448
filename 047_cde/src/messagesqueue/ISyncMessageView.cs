/*
 * A message view that adds an OnSyncClicked event to IBaseMessageView.
 */
using System;
using ui6;

namespace messagesqueue
{
    public interface ISyncMessageView : IBaseMessageView, IViewPrefab
    {
        event Action OnSyncClicked;
    }
}
