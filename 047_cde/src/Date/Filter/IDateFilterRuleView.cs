// Written from its callers: the view each date filter rule shows itself in (the date filter tabs).
global using IDateFilterRuleView = Date.Filter.IDateFilterRuleView;

namespace Date.Filter
{
    public interface IDateFilterRuleView
    {
        void Show(NotSetRule rule);
        void Show(BeforeNowRule rule);
        void Show(WithinLastNDaysRule rule);
        void Show(InNDaysFromNowRule rule);
        void Show(MoreThanNDaysAgoRule rule);
        void Show(LessOrEqualCustomRule rule);
        void Show(MoreOrEqualCustomRule rule);
        void Show(EqualCustomRule rule);
        void Show(MoreCustomRule rule);
        void Show(LessCustomRule rule);
        void Show(BetweenCustomRule rule);
    }
}
