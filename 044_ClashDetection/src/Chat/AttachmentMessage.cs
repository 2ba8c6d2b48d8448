/*
 * Presents a chat message for a file attachment comment and decides once, in the constructor,
 * whether it is an image. That flag then selects the message type, the default height and which
 * view the parent body builds. The size caption is computed ahead of time for the file view.
 */
using System;
using System.Text.RegularExpressions;
using vim;
using embedded_viewer;
using issueTracker.chat;

namespace Chat
{
    public class AttachmentMessage : BaseMessage<Marker.AttachmentComment>
    {
        private string sizeCaption;
        private string fileName;
        private bool isImage;

        public override eChatMessageType MessageType => isImage ? eChatMessageType.Image : eChatMessageType.File;

        protected override float defaultHeight => isImage ? 182 : 48;
        
        public AttachmentMessage(Marker issue, Marker.AttachmentComment cmnt) : base(issue, cmnt)
        {
            // The attachment counts as an image when any supported image entry's MIME type matches
            // the comment. The flag never changes afterwards.
            isImage = SerializedDataHolder.SupportedImageFiles.Exists(sp => MarkersHelperShared.IsTypeOf(comment, sp.mimeType));
            // Bytes are divided by 1024*1024 and shown with two decimals, e.g. 1572864 bytes gives
            // "1.50 MB".
            sizeCaption = $"{comment.Size / (1024f * 1024f):0.00} MB";
        }

        public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
        {
            return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.Attachments) != 0; 
        }

        public override bool IsMatchesStringFilter(Regex wildcardRegex)
        {
            // A null file name is matched as an empty string, so the regex never receives null.
            return wildcardRegex.IsMatch(comment.Filename ?? String.Empty);
        }

        public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller()
        {
            // Without a MarkerAttach for this marker and comment there is no embedded viewer, and
            // null is returned.
            if (MarkerAttach.TryCreate(Marker, comment) is { } markerAttach)
            {
                return EmbeddedAttachmentsFactory.TryGetAttachment(markerAttach);
            }
            else
            {
                return null;
            }
        }
        
        protected override ChatMessageBaseView CreateView(ChatMessageBodyView parent)
        {
            if (isImage)
            {
                return parent.CreateImageMessage(Marker, comment);
            }
            else
            {
                return parent.CreateFileMessage(comment.Filename, sizeCaption);
            }
        }
        
        public override bool IsThis(IAttachId attachId)
        {
            return attachId.isThisMsg(comment);
        }
    }
}
