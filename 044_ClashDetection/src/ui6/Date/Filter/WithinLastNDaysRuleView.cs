/*
 * Day-count rule view that builds a "within last N days" rule from the entered count, or returns
 * null when no count is entered.
 */
using Date.Filter;

namespace ui6.Date.Filter
{
    public class WithinLastNDaysRuleView : BaseDaysInputRuleView
    {
        public void Refresh(WithinLastNDaysRule rule)
        {
            base.Refresh((ushort?)rule?.DaysOffset);
        }

        public override IDateFilterRule TryGetRule()
        {
            if (this.value.HasValue)
            {
                return new WithinLastNDaysRule(this.value.Value);
            }
            else
            {
                return null;
            }
        }
    }
}
