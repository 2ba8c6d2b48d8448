/*
 * Always produces a fresh "not set" rule.
 */
using Date.Filter;

namespace ui6.Date.Filter
{
    public class NotSetRuleView : BaseRuleView
    {
        public override IDateFilterRule TryGetRule()
        {
            return new NotSetRule();
        }
    }
}
