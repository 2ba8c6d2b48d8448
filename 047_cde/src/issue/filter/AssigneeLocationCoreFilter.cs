/*
 * Supplies location values to the assignee property filter. The offered values are the tracked
 * locations plus any non-empty location of a user held by the missing-assignee tracker, merged
 * into one set so repeats collapse, and each marker's assignee is compared by its Location.
 */
using aux;
using services;
using System.Collections.Generic;

namespace issue.filter
{
    public class AssigneeLocationCoreFilter : AssigneePropertyCoreFilter
    {
        readonly LocationsTracker locationsTracker;
        readonly MissingAssigneeTracker missingAssigneeTracker;

        public AssigneeLocationCoreFilter()
        {
            locationsTracker = LSingleton<LocationsTracker>.Instance;
            missingAssigneeTracker = LSingleton<MissingAssigneeTracker>.Instance;
        }

        protected override HashSet<string> GetAllItems()
        {
            var values = new HashSet<string>(locationsTracker.Locations);
            // add all missing from users
            foreach (var user in missingAssigneeTracker.Users)
            {
                if (!string.IsNullOrEmpty(user.Location))
                {
                    values.Add(user.Location);
                }
            }
            return values;
        }

        protected override string GetProjectUserProperty(ralveto.Project.TeamUser user)
        {
            // A null user gives an empty string, which the base class counts as the not-set case.
            if (user == null)
                return string.Empty;
            return user.Location;
        }
    }
}
