using System.Collections.Generic;

namespace cde.treetrace
{
    /// <summary>
    /// Собираем некоторые вещи, чтобы потом выводить их как либо отдельно, например перенечисляя их через разделитель, так как у
    /// нас по сути мультиточка
    /// </summary>
    public class MultiDotTruncationElement : ITreeTraceElement
    {
        /// <summary>
        /// Hidden titles are shown joined by this separator, e.g. "A", "B" becomes "A &gt; B".
        /// </summary>
        private const string elementsBehindSeparator = " > ";
        
        private List<string> elements = new List<string>();
        
        /// <summary>
        /// The ellipsis is not a place, so opening it does nothing.
        /// </summary>
        public void OpenIn(ITreeTraceElementOpener opener)
        {
        }

        public void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.MultiDot; }
        }
        
        /// <summary>
        /// Order is kept as added and duplicates are allowed.
        /// </summary>
        public void AddElementBehind(string elementBehind)
        {
            elements.Add(elementBehind);
        }

        public string GetElementsTitlesBehind()
        {
            // With no hidden elements an empty string is returned, never null.
            if (elements.Count > 0)
            {
                return string.Join(elementsBehindSeparator, elements.ToArray());
            }
            return string.Empty;
        }
    }
}
