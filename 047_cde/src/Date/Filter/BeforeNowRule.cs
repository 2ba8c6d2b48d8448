/*
 * Matches every date up to and including today: there is no lower bound, and the matcher treats To
 * as exclusive, so its bound is the start of tomorrow.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class BeforeNowRule : IDateFilterRule {
        public RuleDate? From => null;
        public RuleDate? To { get; }

        public BeforeNowRule() {
            // The relative origin is turned into a date each time it is read, so the bound follows
            // the current day.
            To = new RuleDate(DerivativeDateData.OneDayFromNow(), data => data.Value);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
