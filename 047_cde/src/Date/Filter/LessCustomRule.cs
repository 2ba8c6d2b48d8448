/*
 * Matches dates strictly before the given date: no lower bound, and the date's own value is an
 * exclusive upper bound.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class LessCustomRule : IDateFilterRule {
        public RuleDate? From => null;
        public RuleDate? To { get; }
        
        public LessCustomRule(IDateData to) {
            To = new RuleDate(to, date => date.Value);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
