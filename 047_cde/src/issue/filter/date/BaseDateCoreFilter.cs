/*
 * Holds at most one date rule and tests markers against it, using a date that each subclass takes
 * from the marker. In the generic filtering-rule form, the rule is a single JSON string in the ids
 * set. GetCurrentRule writes that string and TryParseRule reads it back with the same serializer
 * settings, so the two must stay symmetric. With no rule selected, every marker matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Date.Filter;
using Date.Filter.Serialization;
using Newtonsoft.Json;
using vim;

namespace issue.filter.date
{
    public abstract class BaseDateCoreFilter : IRuleBasedCoreFilter, IDateFilterDataAccessor, IDateFilterDataProvider
    {
        public IDateFilterRule SelectedRule { get; private set; }

        public void ApplyRule(IFilteringRule rule)
        {
            // A null rule, or one with no ids, clears the selection. Otherwise only the first id
            // is parsed and any others are ignored.
            if (rule == null || !rule.ids.Any())
                SelectedRule = null;
            else
                SelectedRule = TryParseRule(rule);
            Refresh();
        }
        
        public void ApplyRule(IDateFilterRule rule)
        {
            SelectedRule = rule;
            Refresh();
        }
        
        public IFilteringRule GetCurrentRule()
        {
            if (SelectedRule == null)
                return null;

            var ruleIds = new HashSet<string>();
            var settings = RulesJsonSerializerSettings.Settings;
            var serialized = JsonConvert.SerializeObject(SelectedRule, settings);
            ruleIds.Add(serialized);
            return new FilteringRule(ruleIds, IssueFilterMode.OR);
        }

        public bool IsCurrentOriginalRule(IFilteringRule rule)
        {
            // With nothing selected, the given rule counts as the same only if it is null or
            // carries no ids.
            if (SelectedRule == null)
                return rule == null || !rule.ids.Any();

            var ruleParam = TryParseRule(rule);
            return SelectedRule.IsSame(ruleParam);
        }

        public bool IsOriginalIdsAny()
        {
            return SelectedRule != null;
        }

        public int GetSelectedCount()
        {
            if (!IsOriginalIdsAny()) {
                return 0;
            }
            // NOTE: actually when not any of Ids are selected we return zero earlier
            return 1;
        }

        public void Refresh() {
        }

        public bool Reset()
        {
            // Returns false when nothing was selected and true when a rule was removed. Unlike
            // ApplyRule, it does not call Refresh.
            if (SelectedRule == null)
                return false;
            SelectedRule = null;
            return true;
        }
        
        public bool Clear()
        {
            return Reset();
        }

        public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings) {
            // Every id is reported as existing and none as missing.
            existings = new HashSet<string>(ids);
            missings = new HashSet<string>();
        }

        public bool MatchFilter(Marker marker)
        {
            if (SelectedRule == null)
                return true;
            // The subclass may return null for a marker without a usable date; DateFilterLogic
            // decides how such markers are judged.
            return DateFilterLogic.MatchFilter(GetDateTime(marker), SelectedRule);
        }
        
        protected abstract DateTime? GetDateTime(Marker marker);
        
        #region Other
        private static IDateFilterRule TryParseRule(IFilteringRule rule)
        {
            var firstRawRule = rule?.ids?.FirstOrDefault();
            if (string.IsNullOrEmpty(firstRawRule))
            {
                return null;
            }
            
            var settings = RulesJsonSerializerSettings.Settings;
            var selectedRule = JsonConvert.DeserializeObject<IDateFilterRule>(firstRawRule, settings);

            return selectedRule;
        }
        #endregion
    }
}
