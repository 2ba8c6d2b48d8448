// Written from its callers: one chat message as ChatMessageMergeStrategy groups it (by reporter and
// time) and as a click reaches its comment.
using System;
using vim;

namespace Chat
{
    public interface IChatMessageBasePresenter
    {
        Marker.Comment Comment { get; }
        Guid GUID { get; }
        DateTime CreatedAt { get; }
        string Reporter { get; }
        eChatMessageType MessageType { get; }
    }
}
