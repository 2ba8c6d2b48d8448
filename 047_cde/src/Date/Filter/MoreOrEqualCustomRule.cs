/*
 * Matches the given date and everything after, using its value as an inclusive lower bound with no
 * upper bound.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class MoreOrEqualCustomRule : IDateFilterRule {
        public RuleDate? From { get; }
        public RuleDate? To => null;
        
        public MoreOrEqualCustomRule(IDateData from) {
            From = new RuleDate(from, data => data.Value);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
