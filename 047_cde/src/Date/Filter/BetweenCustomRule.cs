/*
 * Matches an inclusive range between two dates given in either order, keeping the raw pair for
 * display.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class BetweenCustomRule : IDateFilterRule {
        public IDateData FromForView { get; }
        public IDateData ToForView { get; }
        
        public RuleDate? From { get; }
        public RuleDate? To { get; }
        
        public BetweenCustomRule(IDateData from, IDateData to) {
            FromForView = from;
            ToForView = to;
            // Both getters reorder at read time, and the upper bound gets one day added because
            // the matcher treats To as exclusive; from the 5th to the 2nd matches the 2nd through
            // the 5th.
            From = new RuleDate(() => from.Value > to.Value ? to : from, data => data.Value);
            To = new RuleDate(() => from.Value > to.Value ? from : to, data => data.Value.AddDays(1));
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
