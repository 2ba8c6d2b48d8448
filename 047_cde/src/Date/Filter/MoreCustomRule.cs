/*
 * Matches dates after the given date: the lower bound is one unit past it through AddUnit(1), with
 * no upper bound.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class MoreCustomRule : IDateFilterRule {
        public RuleDate? From { get; }
        public RuleDate? To => null;
        
        public MoreCustomRule(IDateData from) {
            From = new RuleDate(from, data => data.AddUnit(1));
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
