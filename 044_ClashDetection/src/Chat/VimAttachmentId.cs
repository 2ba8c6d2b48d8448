/*
 * Identifies an attachment by the GUID of its issue and of its attachment comment. It matches
 * markers and attachment comments by GUID, never matches diff or CDE comments, and never matches
 * null.
 */
using System;
using vim;

namespace Chat
{
    public struct VimAttachmentId : IAttachId
    {
        private Guid issueGuid;
        private Guid attachGuid;

        public Guid CommentGuid => attachGuid;

        public VimAttachmentId(Guid issueGuid, Guid attachGuid)
        {
            this.issueGuid = issueGuid;
            this.attachGuid = attachGuid;
        }

        bool IAttachId.isThisIssue(Marker data) => data is null == false && data.GUID == issueGuid;

        bool IAttachId.isThisMsg(Marker.BaseAttachmentComment vimAttachmentFile) =>
           vimAttachmentFile is null == false && vimAttachmentFile.GUID == attachGuid;
        bool IAttachId.isThisMsg(Marker.DiffComment diffCmnt, Marker.CDELink cdeLink) => false;
    }
}
