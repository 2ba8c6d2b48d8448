/*
 * List filter presenter over color type values for the ByStampColor rule with the OR_NOT set,
 * logging the color usage stat.
 */
using services;
using vim;
using static vim.Marker;

namespace issue.filter.stamp
{
    public abstract class ColorFilter : BaseListFilterPresenter<ColorTypeEnum>
    {
        public ColorFilter() : base(IssueFilterRuleType.ByStampColor, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterColor);
        }
    }
}
