/*
 * Untitled trace element marking a failed load; it shows itself through the view's overload for
 * its type, does nothing when opened and reports the Error type.
 */
namespace cde.treetrace
{
    public class ErrorLoadingIndicatorElement : ITreeTraceElement
    {
        public void OpenIn(ITreeTraceElementOpener opener)
        {
        }

        public void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.Error; }
        }
    }
}
