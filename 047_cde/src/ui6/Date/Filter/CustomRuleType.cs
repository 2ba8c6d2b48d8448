/*
 * Names comparison rules for a date filter, with NONE at -1 below rules 0 to 5.
 */
namespace ui6.Date.Filter
{
    public enum CustomRuleType
    {
        NONE = -1,
        Equal = 0,
        More = 1,
        MoreOrEqual = 2,
        Less = 3,
        LessOrEqual = 4,
        Between=5
    }
}
