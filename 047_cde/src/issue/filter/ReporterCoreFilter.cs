/*
 * Filters issues by reporter against the base class's selectedMails. An empty reporter is compared
 * as notSetUserId, so a not-set selection can match it.
 */
using aux;

namespace issue.filter
{
    public class ReporterCoreFilter : BaseUsersCoreFilter
    {
        public ReporterCoreFilter() : base(true)
        {
        }

        public override bool MatchFilter(vim.Marker data)
        {
            if (selectedMails.Count == 0) return true;
            string reporter = string.IsNullOrEmpty(data.Reporter) ? notSetUserId : data.Reporter;
            var contains = selectedMails.Contains(reporter);
            return filterMode == IssueFilterMode.OR && contains
                   || filterMode != IssueFilterMode.OR && !contains;
        }
    }
}
