/*
 * Advances the progress bar by one element and reports the fraction of the known total, appending
 * a counter to the caption.
 */
using System.Text;
using ralveto;

namespace Evvirel
{
    public class ProgressBar2 : ProgressBar
    {
        private StringBuilder sb = new StringBuilder();

        public ProgressBar2(IProgressBarHolder owner, System.Action<byte[]> answer, ProgressAsyncInterface progressa) : base(owner, answer, progressa) { }

        public override bool PerformStep(string info)
        {
            m_current_element++;
            if (m_elements_count > 0)
            {
                sb.Clear();
                sb.AppendFormat("({0} of {1})", m_current_element, ralveto.Utils.ShortNum(m_elements_count));
                info += sb.ToString();
                // Example: element 3 of 10 reports 0.3, and the caption gains "(3 of 10)" with the
                // total formatted by ShortNum.
                return Step((float)m_current_element / m_elements_count, info, false);
            }
            else
            {
                // With no known total, progress stays at 0 and the caption gets no counter.
                return Step(0, info, false);
            }
        }
    }
}
