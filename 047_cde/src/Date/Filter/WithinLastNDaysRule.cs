/*
 * Date filter rule whose range runs from daysOffset days before now to one day from now. It hands
 * itself to writers and views through the visitor methods, so each sees its concrete type.
 */
using Date.Filter.Serialization;
using DateData;
using Newtonsoft.Json;
using UnityEngine;

namespace Date.Filter
{
    public class WithinLastNDaysRule : IDateFilterRule
    {
        public RuleDate? From { get; }
        public RuleDate? To { get; }
        public int DaysOffset { get; }
        
        public WithinLastNDaysRule(int daysOffset)
        {
            DaysOffset = daysOffset;
            // The offset is negated, so a daysOffset of 7 asks for DaysFromNow(-7).
            From = new RuleDate(DerivativeDateData.DaysFromNow(-daysOffset), data => data.Value);
            To = new RuleDate(DerivativeDateData.OneDayFromNow(), data => data.Value);
        }

        public void WriteInto(IRuleWriter writer)
        {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view)
        {
            view.Show(this);
        }
    }
}
