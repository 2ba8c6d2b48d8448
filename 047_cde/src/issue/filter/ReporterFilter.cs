/*
 * List filter presenter over user data for the ByReporter rule with the OR_NOT filter set. On top
 * of the base subscriptions, it rebuilds its items when the missing-assignee collection changes or
 * the account's team changes.
 */
using services;
using System.Collections.Generic;
using ralveto;
using vim;

namespace issue.filter
{
    public abstract class ReporterFilter : BaseListFilterPresenter<UserData>
    {
        public ReporterFilter() : base(IssueFilterRuleType.ByReporter, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterReporter);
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
