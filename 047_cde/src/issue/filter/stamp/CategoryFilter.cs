/*
 * List filter presenter over strings for the ByStampCategory rule with the OR_NOT set. Besides the
 * base subscriptions, it rebuilds its items when another project is loaded or when the
 * missing-stamp tracker reports an update, and it logs the stamp category stat.
 */
using services;
using vim;
using static vim.Marker;

namespace issue.filter.stamp
{
    public abstract class CategoryFilter : BaseListFilterPresenter<string>
    {
        public CategoryFilter() : base(IssueFilterRuleType.ByStampCategory, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterStampCategory);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            Markers2.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;
            MissingStampTracker.Instance.OnUpdated += RefreshFromData;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            Markers2.Instance.OnLoadedProjectChanged -= HandleLoadedProjectChanged;
            MissingStampTracker.Instance.OnUpdated -= RefreshFromData;
        }

        /// <summary>
        /// Ignores which project was loaded and just refreshes.
        /// </summary>
        private void HandleLoadedProjectChanged(ralveto.Project p)
        {
            RefreshFromData();
        }
    }
}
