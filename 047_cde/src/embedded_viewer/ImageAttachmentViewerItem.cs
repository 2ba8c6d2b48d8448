/*
 * Lets the embedded viewer open an image attachment as an image, recognise it by the comment GUID
 * and show its filename. Diff-comment matching always returns false.
 */
using System;
using static vim.Marker;

namespace embedded_viewer
{
    public class ImageAttachmentViewerItem : IAttachmentViewerCaller
    {
        private Guid guid => input.attach.comment.GUID;
        private ImageAttachConfig input;

        public ImageAttachmentViewerItem(ImageAttachConfig input)
        {
            this.input = input;
        }

        bool IAttachmentViewerCaller.CheckIsThis(AttachmentComment attach)
        {
            return attach != null && guid == attach.GUID;
        }

        bool IAttachmentViewerCaller.CheckIsThis(DiffComment diff, CDELink link)
        {
            return false;
        }

        public string DocumentName => input.attach.comment.Filename;

        void IViewerCaller.ShowIn(IEmbeddedViewer viewer)
        {
            viewer.OpenImg(input, default);
        }
    }
}
