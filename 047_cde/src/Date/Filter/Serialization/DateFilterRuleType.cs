// Written from its callers: the DateFilterRuleType values they name.
global using DateFilterRuleType = Date.Filter.Serialization.DateFilterRuleType;

namespace Date.Filter.Serialization
{
    public enum DateFilterRuleType
    {
        BeforeNow,
        CustomBetween,
        CustomEqual,
        CustomLess,
        CustomLessOrEqual,
        CustomMore,
        CustomMoreOrEqual,
        InNDaysFromNow,
        MoreThanNDaysAgo,
        NotSet,
        WithinLastNDays,
    }
}
