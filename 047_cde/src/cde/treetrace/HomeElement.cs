/*
 * Trace element for the home position. It is shown and opened through the receiver's overloads for
 * its own type, reports the Home type and carries no data.
 */
namespace cde.treetrace
{
    public class HomeElement : ITreeTraceElement
    {
        public void OpenIn(ITreeTraceElementOpener opener)
        {
            opener.Open(this);
        }

        public void ShowIn(ITreeTraceElementView elementView)
        {
            elementView.Show(this);
        }

        public TreeTraceElementType ElementType
        {
            get { return TreeTraceElementType.Home; }
        }
    }
}
