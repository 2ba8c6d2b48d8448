/*
 * Filters markers by their watcher e-mail addresses, checking them against the selectedMails set
 * kept by the base user filter. An empty selection passes every marker. Otherwise AND needs every
 * selected address among the watchers, OR needs at least one, NOT needs none, and any other mode
 * rejects the marker.
 */
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter
{
    public class WatcherCoreFilter : BaseUsersCoreFilter
    {
        public WatcherCoreFilter() : base(false)
        {
        }
        
        public override bool MatchFilter(Marker data)
        {
            if (selectedMails.Count == 0)
            {
                return true;
            }

            var issueWatchers = MarkersHelperShared.notNullWatchers(data);
            return filterMode switch
            {
                IssueFilterMode.AND => All(issueWatchers),
                IssueFilterMode.OR => Or(issueWatchers),
                IssueFilterMode.NOT => !Or(issueWatchers),
                _ => false,
            };
        }

        private bool All(IReadOnlyList<string> issueWatchers)
        {
            foreach (var email in selectedMails)
            {
                // Contains here is the LINQ extension, a linear scan of the watcher list for each
                // selected address.
                if (!issueWatchers.Contains(email))
                {
                    return false;
                }
            }

            return true;
        }

        private bool Or(IReadOnlyList<string> issueWatchers)
        {
            foreach (var email in selectedMails)
            {
                if (issueWatchers.Contains(email))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
