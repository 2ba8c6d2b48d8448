/*
 * Rewrites legacy type and stamp rules in place into the current rule types. Apply runs two passes
 * in a fixed order. The first pass splits ByType into ByType2 and ByCreatedFrom. The second turns
 * ByType2 and ByStampAbbrr into ByType3 and ByStamp2, so a ByType2 the first pass creates is
 * consumed at once. IsRequired reports whether any legacy key is present, and after Apply none of
 * the three remains.
 */
using System.Collections.Generic;
using UnityEngine;

namespace issue.filter
{
    public static class TypeStampMigration
    {
        /// <summary>
        /// Ids valid in a ByType2 rule; ByType ids outside this set are not carried into ByType2.
        /// </summary>
        private static readonly HashSet<string> type2_Ids = new HashSet<string>() { "Stamp", "Regular", "Clash" };

        private const string type2_StampId = "Stamp", type2_ClashesId = "Clash", type2_RegularId = "Regular";

        public static bool IsRequired(IReadOnlyDictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            return rules.ContainsKey(IssueFilterRuleType.ByType) ||
                rules.ContainsKey(IssueFilterRuleType.ByType2) ||
                rules.ContainsKey(IssueFilterRuleType.ByStampAbbrr);
        }

        public static void Apply(Dictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            TryConvertType1ToType2(rules);
            TryConvertType2AndStampAbrToType3AndStamps(rules);
        }

        private static void TryConvertType1ToType2(Dictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            if (rules.TryGetValue(IssueFilterRuleType.ByType, out var type1Rule))
            {
                // Each target gets only the old ids it recognises, with the old mode: ByType OR
                // {Clash, Y}, with Y a created-from id, yields ByType2 OR {Clash} and
                // ByCreatedFrom OR {Y}.
                TryUpdateRulesByAvailableIds(IssueFilterRuleType.ByType2, type1Rule, type2_Ids, rules);
                TryUpdateRulesByAvailableIds(IssueFilterRuleType.ByCreatedFrom, type1Rule, CreatedFromCoreFilter.ids, rules);
                rules.Remove(IssueFilterRuleType.ByType);
            }
        }

        private static void TryConvertType2AndStampAbrToType3AndStamps(Dictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            // Stamp ids and mode for the final ByStamp2 rule; hasStampType2 records that the type
            // rule implies the fixed stamp id.
            HashSet<string> stampIds = new HashSet<string>();
            bool hasStampType2 = false;
            IssueFilterMode stampFilterMode = IssueFilterMode.OR;

            if (rules.TryGetValue(IssueFilterRuleType.ByType2, out var type2Rule))
            {
                // If ByType3 already exists, it is kept and nothing is derived, but ByType2 is
                // still removed and hasStampType2 stays false.
                if(!rules.ContainsKey(IssueFilterRuleType.ByType3)) 
                {
                    HashSet<string> type3Ids = new HashSet<string>();

                    bool hasStamp = type2Rule.ids.Contains(type2_StampId);
                    bool hasClash = type2Rule.ids.Contains(type2_ClashesId);
                    bool hasRegular = type2Rule.ids.Contains(type2_RegularId);
                    bool hasClashes, hasRegulars;

                    // The old three-way type filter splits into a type rule without stamps plus a
                    // stamp rule. With OR over {Regular, Stamp}, ByType3 keeps only regulars
                    // and the stamp rule becomes NOT with no stamp id, so it excludes nothing.
                    switch (type2Rule.filterMode)
                    {
                        // OR over {Stamp} alone gives no ByType3 rule, and the stamp rule becomes
                        // OR with the fixed stamp id.
                        case IssueFilterMode.OR:
                            hasRegulars = hasRegular && !hasClash;
                            hasClashes = hasClash && !hasRegular;
                            if (hasRegular)
                            {
                                stampFilterMode = IssueFilterMode.NOT;
                                hasStampType2 = !hasStamp;
                            }
                            else
                            {
                                stampFilterMode = IssueFilterMode.OR;
                                hasStampType2 = hasStamp;
                            }
                            break;
                        // NOT inverts the choice: NOT {Clash} yields ByType3 {Regular} and no
                        // stamp id, while NOT {Regular} yields ByType3 {Clash} plus an OR stamp
                        // rule with the fixed id.
                        case IssueFilterMode.NOT:
                            hasRegulars = hasClash;
                            hasClashes = hasRegular;
                            if (hasRegular)
                            {
                                stampFilterMode = IssueFilterMode.OR;
                                hasStampType2 = !hasStamp;
                            }
                            else
                            {
                                stampFilterMode = IssueFilterMode.NOT;
                                hasStampType2 = hasStamp;
                            }
                            break;
                        // Any other mode derives nothing, so the old type rule is dropped.
                        default:
                            Debug.LogErrorFormat("TypeStampMigration failed to process Type2 filter mode {0}, will remove Type2 filter", type2Rule.filterMode);
                            hasClashes = hasRegulars = false;
                            break;
                    }

                    if (hasRegulars)
                        type3Ids.Add(type2_RegularId);
                    if(hasClashes)
                        type3Ids.Add(type2_ClashesId);
                    // With OR over all three ids, both flags come out false, so no ByType3 rule is
                    // added.
                    if(type3Ids.Count > 0)
                        rules.Add(IssueFilterRuleType.ByType3, new FilteringRule(type3Ids, IssueFilterMode.OR));
                }
                rules.Remove(IssueFilterRuleType.ByType2);
            }

            if (rules.TryGetValue(IssueFilterRuleType.ByStampAbbrr, out var stampAbbrRule))
            {
                foreach (var id in stampAbbrRule.ids)
                    stampIds.Add(id);
                // A stamp mode derived from the type rule wins; only without one does the
                // abbreviation rule's own mode apply.
                if (!hasStampType2)
                    stampFilterMode = stampAbbrRule.filterMode;
                rules.Remove(IssueFilterRuleType.ByStampAbbrr);
            }

            if(hasStampType2)
                stampIds.Add("78f63fa3-0bfa-44ec-928f-5c92bab647f2");

            // Dictionary.Add throws if ByStamp2 already exists, so this pass expects no ByStamp2
            // rule whenever stamp ids were collected.
            if(stampIds.Count > 0)
            {
                var stampRule = new FilteringRule(stampIds, stampFilterMode);
                rules.Add(IssueFilterRuleType.ByStamp2, stampRule);
            }
        }

        /// <summary>
        /// Adds under type a copy of oldRule limited to avalibleIDs, with the same mode, unless
        /// type already has a rule; the rule is added even if no id passes.
        /// </summary>
        private static void TryUpdateRulesByAvailableIds(IssueFilterRuleType type, FilteringRule oldRule, HashSet<string> avalibleIDs, Dictionary<IssueFilterRuleType, FilteringRule> dict)
        {
            if (dict.ContainsKey(type))
            {
                return;
            }
            var ids = new HashSet<string>();
            foreach (var oldID in oldRule.ids)
            {
                if (avalibleIDs.Contains(oldID))
                {
                    ids.Add(oldID);
                }
            }
            dict.Add(type, new FilteringRule(ids, oldRule.filterMode));
        }
    }

}
