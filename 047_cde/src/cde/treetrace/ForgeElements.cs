/*
 * Forge file and folder elements for the path trace, both titled through ForgeHelper.GetName. The
 * file renders through its own view overload and ignores opening. The folder opens through the
 * opener and is shown by CollapsableElement's ShowIn.
 */
using static amazon.lib.Forge;

namespace cde.treetrace
{
    /// <summary>
    /// Файл Forge
    /// </summary>
    public class ForgeFileElement : ElementWithTitle
    {
        public ItemInfo File { get; }
        /// <summary>
        /// When file is null, the null-conditional passes a null version to GetName instead of
        /// throwing here; the title comes from the file's version, not from the item itself.
        /// </summary>
        public ForgeFileElement(ItemInfo file) : base(ForgeHelper.GetName(file?.version))
        {
            File = file;
        }

        public override TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.File; }
        }

        public override void OpenIn(ITreeTraceElementOpener opener)
        {
            // do nothing
        }

        public override void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }
    }

    /// <summary>
    /// Папка Forge
    /// </summary>
    public class ForgeFolderElement : CollapsableElement
    {
        public FolderInfo Folder { get; }

        /// <param name="collapsed">true если элемент "свернут"</param>
        public ForgeFolderElement(FolderInfo folder, bool collapsed = false) : base(
            ForgeHelper.GetName(folder), collapsed)
        {
            Folder = folder;
        }

        public override TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.Folder; }
        }

        public override void OpenIn(ITreeTraceElementOpener opener)
        {
            opener.Open(this);
        }
    }
}
