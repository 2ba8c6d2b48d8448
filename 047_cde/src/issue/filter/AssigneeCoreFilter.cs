/*
 * Filters markers by the assigned user id held in selectedMails, where an empty assignment is
 * looked up as notSetUserId.
 */
using System;
using vim;

namespace issue.filter
{
    public class AssigneeCoreFilter : BaseUsersCoreFilter
    {
        public AssigneeCoreFilter()
            : base(true)
        {
        }

        public override bool MatchFilter(Marker data)
        {
            // no selection - allow all
            if (selectedMails.Count == 0)
                return true;

            var userId= String.IsNullOrEmpty(data.Assigned) ? notSetUserId : data.Assigned;
            var matchesSingleElement = selectedMails.Contains(userId);

            // OR mode keeps markers whose assignee is selected; every other mode keeps the markers
            // whose assignee is not selected.
            return (filterMode == IssueFilterMode.OR && matchesSingleElement) ||
                   (filterMode != IssueFilterMode.OR && !matchesSingleElement);
        }
    }
}
