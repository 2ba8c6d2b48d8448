/*
 * Matches dates from tomorrow through N days ahead, or every date up to that point when earlier
 * days are included.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class InNDaysFromNowRule : IDateFilterRule {
        public RuleDate? From { get; }
        public RuleDate? To { get; }
        
        public int DaysOffset { get; }
        public bool IncludeAllDaysBefore { get; }

        public InNDaysFromNowRule(int daysOffset, bool includeAllDaysBefore) {
            DaysOffset = daysOffset;
            IncludeAllDaysBefore = includeAllDaysBefore;
            
            From = includeAllDaysBefore ? null : new RuleDate(DerivativeDateData.OneDayFromNow(), data => data.Value);
            // The exclusive upper bound is the start of day N+1, so with N=3 on a Monday the dates
            // Tuesday through Thursday match.
            To = new RuleDate(DerivativeDateData.DaysFromNow(daysOffset + 1), data => data.Value);
        }

        public void WriteInto(IRuleWriter writer) {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view) {
            view.Show(this);
        }
    }
}
