/*
 * Procore file, folder and root elements for the path trace. Each passes itself to a view or
 * opener, whose overload for the concrete type does the work. The folder relies on
 * CollapsableElement's ShowIn, while the file and root override it. The file and folder take their
 * titles from the wrapped object's name, and the root takes its title from
 * ProcoreHelper.ProcoreProjectTitle.
 */
namespace cde.treetrace
{
    /// <summary>
    /// Файл Procore
    /// </summary>
    public class ProcoreFileElement : ElementWithTitle
    {
        public amazon.lib.Procore.File File { get; }
        /// <summary>
        /// file.name is read in the base call, so a null file throws before the property is set.
        /// </summary>
        public ProcoreFileElement(amazon.lib.Procore.File file) : base(file.name)
        {
            this.File = file;
        }

        /// <summary>
        /// Opening a file is a no-op; only folders and the root navigate.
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
    /// Папка Procore
    /// </summary>
    public class ProcoreFolderElement : CollapsableElement
    {
        public amazon.lib.Procore.Folder Folder { get; }

        /// <param name="collapsed">true если элемент "свернут"</param>
        public ProcoreFolderElement(amazon.lib.Procore.Folder folder, bool collapsed = false) : base(
            folder.name, collapsed)
        {
            Folder = folder;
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

    /// <summary>
    /// Корневая папка Procore
    /// </summary>
    public class ProcoreRootElement : CollapsableElement
    {
        public ProcoreRootElement() : base(ProcoreHelper.ProcoreProjectTitle)
        {
        }

        public override void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public override void OpenIn(ITreeTraceElementOpener opener)
        {
            opener.Open(this);
        }

        public override TreeTraceElementType ElementType
        {
            // The root reports CdeShortcut, not Folder.
            get { return TreeTraceElementType.CdeShortcut; }
        }
    }
}
