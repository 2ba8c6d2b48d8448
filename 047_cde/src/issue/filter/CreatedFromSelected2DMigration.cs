/*
 * Rewrites a legacy "Created from" rule that lists the Selected 2D id. The id is removed from that
 * rule, and a fixed sheet id is added to the BySheets rule. If there is no BySheets rule, a new
 * one is created in OR mode. The dictionary is changed in place.
 */
using System.Collections.Generic;

namespace issue.filter
{
    public class CreatedFromSelected2DMigration
    {
        public const IssueFilterRuleType REQUIRED_RULE_TYPE = IssueFilterRuleType.ByCreatedFrom;

        public const string BY_SELECTED_2D_ID = "Selected 2D";

        public static void Apply(Dictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            // The indexer throws if ByCreatedFrom is absent, so callers check for the key first,
            // as CreateLocalRulesFromApi does.
            FilteringRule byCreatedFromRule = rules[IssueFilterRuleType.ByCreatedFrom];
            
            if (byCreatedFromRule.ids.Contains(BY_SELECTED_2D_ID))
            {
                byCreatedFromRule.ids.Remove(BY_SELECTED_2D_ID);
                
                if (rules.TryGetValue(IssueFilterRuleType.BySheets, out FilteringRule bySheetsRule))
                {
                    bySheetsRule.ids.Add("f7866d11-a54d-4d30-8ced-71d9127fc0b1");
                }
                else
                {
                    var ids = new HashSet<string>();
                    ids.Add("f7866d11-a54d-4d30-8ced-71d9127fc0b1");
                    
                    bySheetsRule = new FilteringRule(ids, IssueFilterMode.OR);
                    rules.Add(IssueFilterRuleType.BySheets, bySheetsRule);
                }
            }
        }
    }
}
