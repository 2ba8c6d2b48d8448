/*
 * Lets the embedded viewer open a marker attachment as a sheet, recognise it by the comment GUID
 * and name it by filename. Diff-comment matching always returns false.
 */
using aux;
using static vim.Marker;

namespace embedded_viewer
{
    public class PdfAttachmentViewerItem : IAttachmentViewerCaller
    {
        public MarkerAttach attach;

        public PdfAttachmentViewerItem(MarkerAttach attach)
        {
            this.attach = attach;
        }

        bool IAttachmentViewerCaller.CheckIsThis(AttachmentComment attach)
        {
            return attach != null && this.attach.comment.GUID == attach.GUID;
        }

        bool IAttachmentViewerCaller.CheckIsThis(DiffComment diff, CDELink link)
        {
            return false;
        }

        public string DocumentName => attach.comment.Filename;

        void IViewerCaller.ShowIn(IEmbeddedViewer viewer)
        {
            viewer.OpenSheet(attach, default);
        }
    }
}
