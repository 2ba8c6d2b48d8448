namespace cde.treetrace
{
    /// <summary>
    /// Элемент, отвечающий за какой-либо путь в каком-либо файл-менеджере. Может свернуться и развернуться.
    /// </summary>
    public abstract class CollapsableElement : ElementWithTitle
    {
        /// <summary>
        /// Состояние разворота элемента.
        /// </summary>
        public bool Collapsed { get; set; }
        
        /// <summary>
        /// Collapsed is mutable, so path views can fold and unfold the same element without
        /// rebuilding it.
        /// </summary>
        public CollapsableElement(string title, bool collapsed = false) : base(title)
        {
            this.Collapsed = collapsed;
        }

        /// <summary>
        /// All collapsible elements share one Show overload unless a subclass overrides it, as the
        /// root classes do.
        /// </summary>
        public override void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }
    }
}
