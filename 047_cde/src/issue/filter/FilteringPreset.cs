/*
 * Keeps at most one filtering rule per rule type: Add stores or replaces a rule, GetRules returns
 * the live dictionary rather than a copy, and ClearRules empties it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace issue.filter
{
    public class FilteringPreset : IFilteringPreset
    {
        private Dictionary<IssueFilterRuleType, IFilteringRule> rules = new Dictionary<IssueFilterRuleType, IFilteringRule>();

        public void Add(IssueFilterRuleType filter, IFilteringRule rule)
        {
            // A null rule is logged and dropped, so Add never stores one.
            if (rule == null)
            {
                Debug.LogError("filter or rule is null");
                return;
            }

            rules[filter] = rule;
        }

        public Dictionary<IssueFilterRuleType, IFilteringRule> GetRules()
        {
            return rules;
        }

        public void ClearRules()
        {
            rules.Clear();
        }
    }
}
