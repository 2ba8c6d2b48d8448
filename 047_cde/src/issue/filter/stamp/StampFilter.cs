/*
 * List filter presenter over stamp data for ByStamp2, the rule type TypeStampMigration writes. It
 * refreshes on project loads and missing-stamp updates, and it also lets a search match on a
 * stamp's abbreviation.
 */
using services;
using System.Text.RegularExpressions;
using vim;
using static vim.Marker;

namespace issue.filter.stamp
{
    public abstract class StampFilter : BaseListFilterPresenter<StampData>
    {
        public StampFilter() : base(IssueFilterRuleType.ByStamp2, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterStamp);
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
        /// An item matches if the base check passes or its abbreviation fits the wildcard; an
        /// abbreviation equal to the fixed id the migration adds is never matched this way, though
        /// the base check still applies.
        /// </summary>
        protected override bool CheckMatchesFilter(IListFilterItemPresenter<StampData> presenter, Regex wildcardRegex)
        {
            var abbr = presenter.data.specificData.abbr;
            return (base.CheckMatchesFilter(presenter, wildcardRegex) || (abbr != "78f63fa3-0bfa-44ec-928f-5c92bab647f2" && wildcardRegex.IsMatch(abbr)));
        }

        private void HandleLoadedProjectChanged(ralveto.Project p)
        {
            RefreshFromData();
        }
    }
}
