/*
 * Supplies department values to the assignee property filter. The offered values are the tracked
 * departments plus any non-empty department of a user held by the missing-assignee tracker, merged
 * into one set so repeats collapse, and each marker's assignee is compared by its Department.
 */
using aux;
using services;
using System.Collections.Generic;

namespace issue.filter
{
    public class AssigneeDepartmentCoreFilter : AssigneePropertyCoreFilter
    {
        readonly DepartmentsTracker departmentsTracker;
        readonly MissingAssigneeTracker missingAssigneeTracker;

        public AssigneeDepartmentCoreFilter()
        {
            departmentsTracker = LSingleton<DepartmentsTracker>.Instance;
            missingAssigneeTracker = LSingleton<MissingAssigneeTracker>.Instance;
        }

        protected override HashSet<string> GetAllItems()
        {
            var values = new HashSet<string>(departmentsTracker.Departments);
            // add all missing from users
            foreach (var user in missingAssigneeTracker.Users)
            {
                if (!string.IsNullOrEmpty(user.Department))
                {
                    values.Add(user.Department);
                }
            }
            return values;
        }

        protected override string GetProjectUserProperty(ralveto.Project.TeamUser user)
        {
            // A null user gives an empty string, which the base class counts as the not-set case.
            if (user == null)
                return string.Empty;
            return user.Department;
        }
    }
}
