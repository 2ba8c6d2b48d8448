/*
 * Matches dates up to and including the given date, since the exclusive upper bound is one unit
 * later through AddUnit(1).
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class LessOrEqualCustomRule : IDateFilterRule {
        public RuleDate? From => null;
        public RuleDate? To { get; }
        
        public LessOrEqualCustomRule(IDateData to) {
            To = new RuleDate(to, data => data.AddUnit(1));
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
