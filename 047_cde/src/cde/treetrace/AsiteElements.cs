/*
 * Path trace elements for Asite: a file, a folder and the root. Each passes itself to an
 * ITreeTraceElementView or ITreeTraceElementOpener, so the receiver's overload for the concrete
 * type decides the rendering or navigation. The folder has no ShowIn of its own and is shown
 * through CollapsableElement's, while the file and root override it to pass their own types.
 */
using static amazon.lib.CDE.Asite;

namespace cde.treetrace
{
    /// <summary>
    /// Файл Asite
    /// </summary>
    public class AsiteFileElement : ElementWithTitle
    {
        public amazon.lib.CDE.Asite.File FileItem { get; }
        /// <summary>
        /// The title comes from file.name, so file must not be null.
        /// </summary>
        public AsiteFileElement(amazon.lib.CDE.Asite.File file) : base(file.name)
        {
            FileItem = file;
        }

        public override void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        /// <summary>
        /// Files are leaves in the trace, so opening one does nothing.
        /// </summary>
        public override void OpenIn(ITreeTraceElementOpener opener)
        {
        }

        public override TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.File; }
        }
    }

    /// <summary>
    /// Папка Asite
    /// </summary>
    public class AsiteFolderElement : CollapsableElement
    {
        public Folder Folder { get; }
        
        /// <summary>
        /// true если нет папок выше по иерархии.
        /// </summary>
        public bool IsRoot { get; }
        
        /// <param name="collapsed">true если элемент "свернут"</param>
        /// <param name="isRoot">true если нет папок выше по иерархии</param>
        public AsiteFolderElement(Folder folder, bool isRoot, bool collapsed = false) : base (AsiteHelper.GetFolderName(folder), collapsed)
        {
            // IsRoot is stored as given; nothing here derives it from the folder.
            Folder = folder;
            IsRoot = isRoot;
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
    /// Корневой элемент для файлового менеджера Asite
    /// </summary>
    public class AsiteRootElement : CollapsableElement
    {
        public AsiteRootElement() : base(AsiteHelper.AsiteProjectTitle)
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
            // The root reports CdeShortcut, not Folder, and its title comes from
            // AsiteHelper.AsiteProjectTitle rather than from any folder.
            get { return TreeTraceElementType.CdeShortcut; }
        }
    }
}
