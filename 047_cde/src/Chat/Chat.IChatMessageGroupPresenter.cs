// Written from its callers: a chat bubble that groups consecutive messages of one reporter
// (ChatMessageBodyPresenter; ChatMessageMergeStrategy adds messages to it).
using System;
using System.Collections.Generic;

namespace Chat
{
    public interface IChatMessageGroupPresenter<TMessage>
    {
        string Reporter { get; }
        DateTime CreatedAt { get; }
        IReadOnlyList<TMessage> Children { get; }

        void AddAttach(TMessage attach);
    }
}
