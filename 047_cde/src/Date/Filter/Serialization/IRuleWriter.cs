// Written from its callers: the visitor each date filter rule writes itself through (RuleWriter).
global using IRuleWriter = Date.Filter.Serialization.IRuleWriter;

namespace Date.Filter.Serialization
{
    public interface IRuleWriter
    {
        void Write(NotSetRule rule);
        void Write(BeforeNowRule rule);
        void Write(WithinLastNDaysRule rule);
        void Write(InNDaysFromNowRule rule);
        void Write(MoreThanNDaysAgoRule rule);
        void Write(LessOrEqualCustomRule rule);
        void Write(MoreOrEqualCustomRule rule);
        void Write(EqualCustomRule rule);
        void Write(MoreCustomRule rule);
        void Write(LessCustomRule rule);
        void Write(BetweenCustomRule rule);
    }
}
