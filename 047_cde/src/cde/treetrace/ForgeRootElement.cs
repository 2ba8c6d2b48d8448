namespace cde.treetrace
{
    /// <summary>
    /// Корневая папка Forge, вот если загрузить историю "Home|Forge|RevitDemo_1|.... и начать листать назад
    /// то мы очень скоро обнаружим, что после RevitDemo будет Forge, так как пользователь не дал нам никаких данных, 
    /// фактически у Forge нет никакой корневой папки. Но все путь строить будет верно, просто в начале там будет еще пропущенный элемент.
    /// </summary>
    public class ForgeRootElement : CollapsableElement
    {
        /// <summary>
        /// Uses the shared ForgeProjectTitle label; it stands in as the first element because Forge
        /// itself has no real root folder.
        /// </summary>
        public ForgeRootElement() : base(ForgeHelper.ForgeProjectTitle)
        {
        }

        public override TreeTraceElementType ElementType
        {
            // Typed as a shortcut root like the other integrations.
            get { return TreeTraceElementType.CdeShortcut; }
        }

        public override void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public override void OpenIn(ITreeTraceElementOpener opener)
        {
            opener.Open(this);
        }
    }
}
