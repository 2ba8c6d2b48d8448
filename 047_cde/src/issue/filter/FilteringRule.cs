/*
 * Pairs a set of ids with a filter mode, OR by default; only the constructor sets either property.
 */
using System.Collections.Generic;

namespace issue.filter
{
    public class FilteringRule : IFilteringRule
    {
        public HashSet<string> ids { get; private set; }
        public IssueFilterMode filterMode { get; private set; }

        public FilteringRule(HashSet<string> ids, IssueFilterMode filterMode = IssueFilterMode.OR)
        {
            this.filterMode = filterMode;
            // Copies the caller's set, so later edits to that set leave this rule unchanged.
            this.ids = new(ids);
        }
    }
}
