/*
 * Matches dates earlier than N days ago; From is never assigned and stays null, so with N=2 on the
 * 10th only dates before the 8th match.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class MoreThanNDaysAgoRule : IDateFilterRule {
        public RuleDate? From { get; }
        public RuleDate? To { get; }
        
        public int DaysOffset { get; }

        public MoreThanNDaysAgoRule(int daysOffset) {
            DaysOffset = daysOffset;
            To = new RuleDate(DerivativeDateData.DaysFromNow(-daysOffset), data => data.Value);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
