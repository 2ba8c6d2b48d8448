/*
 * Both bounds are null, and with no bounds the matcher accepts only items that have no date.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class NotSetRule : IDateFilterRule
    {
        public RuleDate? From => null;
        public RuleDate? To => null;
        
        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
