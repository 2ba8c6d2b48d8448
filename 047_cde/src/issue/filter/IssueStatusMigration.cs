/*
 * Moves legacy ByStatus filters into the custom status format. IsRequired is true only when
 * ByStatus exists and neither ByCustomStatus nor ByStatusCategory does. Apply then adds a
 * ByCustomStatus rule keyed by status names, and RemoveOldFormat drops ByStatus. Apply depends on
 * IsRequired having passed, because it reads ByStatus through the indexer and adds ByCustomStatus
 * with Add, which throws on a duplicate key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace issue.filter
{
    public static class IssueStatusMigration
    {
        private const IssueFilterRuleType FROM_RULE_TYPE = IssueFilterRuleType.ByStatus;
        private const IssueFilterRuleType TO_RULE_TYPE = IssueFilterRuleType.ByCustomStatus;
        private const IssueFilterRuleType TO_RULE_TYPE_2 = IssueFilterRuleType.ByStatusCategory;

        public static bool IsRequired(IReadOnlyDictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            return rules.ContainsKey(FROM_RULE_TYPE) 
                && !rules.ContainsKey(TO_RULE_TYPE) 
                && !rules.ContainsKey(TO_RULE_TYPE_2);
        }

        /// <summary>
        /// Changes and returns the same dictionary; in only stops the reference itself from being
        /// reassigned. Ids that do not convert are logged and dropped, and the old filter mode is
        /// kept. For example, ids {"0", "9"} become a rule holding only the name of the standard
        /// open status.
        /// </summary>
        public static Dictionary<IssueFilterRuleType, FilteringRule> Apply(in Dictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            FilteringRule originalRule = rules[FROM_RULE_TYPE];

            var migratedIds = new HashSet<string>();
            
            foreach(var enumIdString in originalRule.ids)
            {
                var customStatus = TryConvertOldEnumStringToStatusName(enumIdString);
                
                if(customStatus != null)
                {
                    migratedIds.Add(customStatus.Value.Name);
                }
                else
                {
                    Debug.LogError($"Invalid Marker.StatusEnum id '{enumIdString}' in rule {FROM_RULE_TYPE}");
                }
            }

            var migratedRule = new FilteringRule(migratedIds, originalRule.filterMode);
            rules.Add(TO_RULE_TYPE, migratedRule);

            return rules;
        }

        public static Dictionary<IssueFilterRuleType, FilteringRule> RemoveOldFormat(in Dictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            if (rules.ContainsKey(FROM_RULE_TYPE))
            {
                rules.Remove(FROM_RULE_TYPE);
            }

            return rules;
        }

        /// <summary>
        /// Only the strings "0" to "3" map to a standard status. Any other string, including null,
        /// falls to the discard and gives null.
        /// </summary>
        internal static global::vim.Marker.CustomStatus? TryConvertOldEnumStringToStatusName(string enumId)
        {
            return enumId switch
            {
                "0" => CustomStatusHelper.api.StatusStandardOpen,
                "1" => CustomStatusHelper.api.StatusStandardInProgress,
                "2" => CustomStatusHelper.api.StatusStandardSolved,
                "3" => CustomStatusHelper.api.StatusStandardClosed,
                _ => null
            };
        }
    }
}
