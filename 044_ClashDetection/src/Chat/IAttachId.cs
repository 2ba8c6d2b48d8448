// Written from its callers: identifies the chat message/attachment a chat should select or focus.
global using IAttachId = Chat.IAttachId;
using System;
using vim;

namespace Chat
{
    public interface IAttachId
    {
        Guid CommentGuid { get; }
        bool isThisIssue(Marker data);
        bool isThisMsg(Marker.BaseAttachmentComment vimAttachmentFile);
        bool isThisMsg(Marker.DiffComment diffCmnt, Marker.CDELink cdeLink);
    }
}
