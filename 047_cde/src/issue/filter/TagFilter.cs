/*
 * List filter presenter over localizable data for the ByTag rule with the AND_OR_NOT filter set.
 * It rebuilds its items whenever the marker store reports a tag change, and it logs the tag usage
 * stat.
 */
using Newtonsoft.Json.Linq;
using vim;

namespace issue.filter
{
    public abstract class TagFilter : BaseListFilterPresenter<LocalizableData>
    {
        public TagFilter() : base(IssueFilterRuleType.ByTag, IssueFilterSet.AND_OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterTag);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            Markers2.Instance.OnTagsChanged += RefreshFromData;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            Markers2.Instance.OnTagsChanged -= RefreshFromData;
        }
    }
}
