/*
 * Declares abstract list filter presenters for assignee, assignee company and assignee department.
 * Each is bound to its own rule type and the OR_NOT rule set, and each logs its own usage
 * statistic. On top of the base subscription, each one refreshes its list from data when its
 * tracker singleton reports a change. Unsubscribe removes the same handler it added.
 */
using System.Collections.Generic;
using vim;
using issue.filter;
using services;
using ui6;
using aux;
using Localization;

namespace issue.filter
{
    /// <summary>
    /// Lists UserData items, while the company and department filters list LocalizableData.
    /// </summary>
    public abstract class AssigneeFilter : BaseListFilterPresenter<UserData>
    {
        public AssigneeFilter() : base(IssueFilterRuleType.ByAssigne, IssueFilterSet.OR_NOT) { }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERING_BY_ASSIGNE);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            // RefreshFromData is hooked as a method group, so the matching -= in Unsubscribe
            // removes the same delegate.
            MissingAssigneeTracker.Instance.OnCollectionChanged += RefreshFromData;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            MissingAssigneeTracker.Instance.OnCollectionChanged -= RefreshFromData;
        }

        private void Refresh(List<ralveto.Project.TeamUser> users) => RefreshFromData();
    }

    /// <summary>
    /// Rebuilds its list whenever CompaniesTracker reports that companies changed.
    /// </summary>
    public abstract class AssigneeCompanyFilter : BaseListFilterPresenter<LocalizableData>
    {
        public AssigneeCompanyFilter() : base(IssueFilterRuleType.ByAssigneeCompany, IssueFilterSet.OR_NOT) { }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERING_BY_ASSIGNEE_COMPANY);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            CompaniesTracker.Instance.OnCompaniesChanged += RefreshFromData;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            CompaniesTracker.Instance.OnCompaniesChanged -= RefreshFromData;
        }
    }

    /// <summary>
    /// Rebuilds its list whenever DepartmentsTracker reports that departments changed.
    /// </summary>
    public abstract class AssigneeDepartmentFilter : BaseListFilterPresenter<LocalizableData>
    {
        public AssigneeDepartmentFilter() : base(IssueFilterRuleType.ByAssigneeDepartment, IssueFilterSet.OR_NOT) { }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERING_BY_ASSIGNEE_DEPARTMENT);
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            DepartmentsTracker.Instance.OnDepartmentsChanged += RefreshFromData;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            DepartmentsTracker.Instance.OnDepartmentsChanged -= RefreshFromData;
        }
    }
}
