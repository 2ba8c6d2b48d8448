using static amazon.lib.Box;
using static vim.ProjectExternalLinks;

namespace cde.treetrace
{
    /// <summary>
    /// Файл Box
    /// </summary>
    public class BoxFileElement : ElementWithTitle
    {
        public ItemShort FileItem { get; }
        /// <summary>
        /// file must not be null; its name becomes the title.
        /// </summary>
        public BoxFileElement(ItemShort file) : base(file.name)
        {
            FileItem = file;
        }

        /// <summary>
        /// Files are leaves; opening does nothing.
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
    /// Папка Box
    /// </summary>
    public class BoxFolderElement : CollapsableElement
    {
        /// <summary>
        /// Kept so the opener can reach this folder again.
        /// </summary>
        public ItemShort FolderItem { get; }

        /// <summary>
        /// Всегда описывает родителя, который был до добавления этой папки в дерево, на основе пути
        /// сохраненного при обработке клика в рут или другую папку Box, Так как так было проще, структура хранения данных Box это позволяет.
        /// </summary>
        public string ParentId { get; }
        
        /// <remarks>
        /// Так как нет возможности достать полный список Box, пока в этой папке не открылась хотя бы одна папка.
        /// Сохраняем путь до рут папки, чтобы можно было отобразить до рута без этого.
        /// </remarks>
        /// <param name="collapsed">true если элемент "свернут"</param>
        public BoxFolderElement(ItemShort folder, string parentId, bool collapsed = false) : base(
            folder.name, collapsed)
        {
            FolderItem = folder;
            ParentId = parentId;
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
    /// Корневой элемент для файлового менеджера Box
    /// </summary>
    public class BoxRootElement : CollapsableElement
    {
        /// <summary>
        /// Если имеется  - выведет имя шортката - для SidePanel. Если не имеется имя пустое - для навигации.
        /// </summary>
        public Shortcut OptionalShortcut { get; }

        /// <summary>
        /// A null shortcut gives an empty title, which is how navigation paths show the Box root.
        /// </summary>
        public BoxRootElement(Shortcut optionalShortcut = null) : base(optionalShortcut == null ? string.Empty : optionalShortcut.name)
        {
            OptionalShortcut = optionalShortcut;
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
            // Typed as a shortcut rather than a folder, matching the other roots.
            get { return TreeTraceElementType.CdeShortcut; }
        }
    }
}
