/*
 * Abstract base for trace elements with a title. The title is given to the constructor and can be
 * changed only by subclasses. Display, opening and element type are left to each subclass.
 * FixWidth is an optional width and defaults to null.
 */
namespace cde.treetrace
{
    /// <summary>
    /// Элемент, имеющий заголовок.
    /// </summary>
    public abstract class ElementWithTitle : ITreeTraceElement
    {
        /// <summary>
        /// имя элемента
        /// </summary>
        public string Title { get; protected set; }
        
        public ElementWithTitle(string title)
        {
            this.Title = title;
        }
        
        public abstract void ShowIn(ITreeTraceElementView elementView);
        
        public abstract void OpenIn(ITreeTraceElementOpener opener);
        
        public abstract TreeTraceElementType ElementType { get; }

        public float? FixWidth { get; set; }
    }
}
