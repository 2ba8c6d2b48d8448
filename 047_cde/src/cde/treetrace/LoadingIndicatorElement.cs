/*
 * Untitled placeholder element for a level that is loading; opening it does nothing, and it
 * reports the Loading type to the view.
 */
namespace cde.treetrace
{
    public class LoadingIndicatorElement : ITreeTraceElement
    {
        public void OpenIn(ITreeTraceElementOpener opener)
        {
            // do nothing
        }

        public void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.Loading; }
        }
    }
}
