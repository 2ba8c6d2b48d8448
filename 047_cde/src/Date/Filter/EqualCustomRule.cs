/*
 * Matches a single unit of the given date, from its value up to AddUnit(1), so a relative week
 * offset covers Monday through Sunday.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class EqualCustomRule : IDateFilterRule {
        public RuleDate? From { get; }
        public RuleDate? To { get; }
        
        public EqualCustomRule(IDateData from) {
            From = new RuleDate(from, data => data.Value);
            To = new RuleDate(from, data => data.AddUnit(1));
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
