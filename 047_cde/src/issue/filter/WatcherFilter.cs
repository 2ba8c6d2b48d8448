/*
 * List filter presenter over user data for the ByWatchers rule with the AND_OR_NOT filter set. On
 * top of the base subscriptions, it rebuilds its items when the missing-assignee collection
 * changes or the account's team changes.
 */
using services;
using System.Collections.Generic;
using ralveto;
using vim;

namespace issue.filter
{
    public abstract class WatcherFilter : BaseListFilterPresenter<UserData>
    {
        public WatcherFilter() : base(IssueFilterRuleType.ByWatchers, IssueFilterSet.AND_OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterWatchers);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            MissingAssigneeTracker.Instance.OnCollectionChanged += RefreshFromData;
            AccountController.Instance.TeamChanged += Refresh;
        }

        /// <summary>
        /// Detaches exactly the handlers Subscribe attached; method-group delegates compare equal,
        /// so -= finds them.
        /// </summary>
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            MissingAssigneeTracker.Instance.OnCollectionChanged -= RefreshFromData;
            AccountController.Instance.TeamChanged -= Refresh;
        }

        /// <summary>
        /// Adapts the TeamChanged signature to the parameterless RefreshFromData; the team list
        /// itself is ignored.
        /// </summary>
        private void Refresh(List<Project.TeamUser> o)
        {
            RefreshFromData();
        }
    }
}
