/*
 * Supplies company values to the assignee property filter. The offered values are the tracked
 * companies plus any non-empty company of a user held by the missing-assignee tracker, merged into
 * one set so repeats collapse, and each marker's assignee is compared by its Company.
 */
using System.Collections.Generic;
using aux;
using services;

namespace issue.filter
{
    public class AssigneeCompanyCoreFilter : AssigneePropertyCoreFilter
    {
        readonly CompaniesTracker companiesTracker;
        readonly MissingAssigneeTracker missingAssigneeTracker;

        public AssigneeCompanyCoreFilter()
        {
            companiesTracker = LSingleton<CompaniesTracker>.Instance;
            missingAssigneeTracker = LSingleton<MissingAssigneeTracker>.Instance;
        }

        protected override HashSet<string> GetAllItems()
        {
            var values = new HashSet<string>(companiesTracker.Companies);
            // add all missing from users
            foreach (var user in missingAssigneeTracker.Users)
            {
                if (!string.IsNullOrEmpty(user.Company))
                {
                    values.Add(user.Company);
                }
            }
            return values;
        }

        protected override string GetProjectUserProperty(ralveto.Project.TeamUser user)
        {
            // A null user gives an empty string, which the base class counts as the not-set case.
            if (user == null)
                return string.Empty;
            return user.Company;
        }
    }
}
