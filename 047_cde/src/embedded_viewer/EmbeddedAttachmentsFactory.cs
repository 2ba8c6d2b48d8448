/*
 * Picks a viewer for a marker attachment from its MIME type. Images are tested first, then PDF. A
 * null comment or any other type gives null.
 */
using static vim.Marker;

namespace embedded_viewer
{
    public static class EmbeddedAttachmentsFactory
    {
        public static IAttachmentViewerCaller TryGetAttachment(MarkerAttach nAttachment)
        {
            if (CheckIsImage(nAttachment.comment))
            {
                return new ImageAttachmentViewerItem(ImageAttachConfig.CreateSimple(nAttachment));
            }
            else if (CheckIsPdf(nAttachment.comment))
            {
                return new PdfAttachmentViewerItem(nAttachment);
            }

            return null;
        }

        public static bool CheckIsImage(AttachmentComment attach)
        {
            // True when the comment matches the MIME type of any entry in the supported image
            // list.
            return attach is not null && SerializedDataHolder.SupportedImageFiles.Exists(sp => MarkersHelperShared.IsTypeOf(attach, sp.mimeType));
        }

        public static bool CheckIsPdf(AttachmentComment attach)
        {
            return attach is not null && attach.MimeType == BaseAttachmentComment.Mime[3];
        }
    }
}
