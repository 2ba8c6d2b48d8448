/*
 * SharePoint file and folder elements for the path trace; each passes itself to a view or opener,
 * so the matching overload decides what happens. The folder is titled by
 * SharepointHelper.GetFolderName, opens through the opener and is shown by CollapsableElement's
 * ShowIn. The file is titled by its name, renders itself and ignores opening.
 */
using static amazon.lib.CDE.SharePoint;
namespace cde.treetrace
{
    /// <summary>
    /// Файл SharePoint
    /// </summary>
    public class SharepointFileElement : ElementWithTitle
    {
        public SPFile FileItem { get; }
        /// <summary>
        /// file.name is read in the base call, so file must be non-null.
        /// </summary>
        public SharepointFileElement(SPFile file) : base(file.name)
        {
            FileItem = file;
        }

        /// <summary>
        /// Files are leaves, so opening does nothing.
        /// </summary>
        public override void OpenIn(ITreeTraceElementOpener opener)
        {
        }

        public override void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public override TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.File; }
        }
    }

    /// <summary>
    /// Папка SharePoint
    /// </summary>
    public class SharepointFolderElement : CollapsableElement
    {
        public SPFolder FolderItem { get; }

        /// <param name="collapsed">true если элемент "свернут"</param>
        public SharepointFolderElement(SPFolder folder, bool collapsed = false) : base(
            SharepointHelper.GetFolderName(folder), collapsed)
        {
            FolderItem = folder;
        }

        public override void OpenIn(ITreeTraceElementOpener opener)
        {
            opener.Open(this);
        }

        public override TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.Folder; }
        }
    }
}
