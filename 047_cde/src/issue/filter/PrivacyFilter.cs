/*
 * Binds the list filter presenter over plain strings to the ByPrivacy rule type with the OR_NOT
 * filter set, and logs the privacy usage stat.
 */
using vim;
using static ralveto.Project;

namespace issue.filter
{
    public abstract class PrivacyFilter : BaseListFilterPresenter<string>
    {
        public PrivacyFilter() : base(IssueFilterRuleType.ByPrivacy, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterPrivacy);
        }
    }
}
