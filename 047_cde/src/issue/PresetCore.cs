/*
 * Holds one issue preset: its id, its filter rules, its sorting preset, whether it is hardcoded,
 * personal or shared, and a display name. The filter rules are copied into a FilteringPreset that
 * the preset owns. The name is either a fixed caption or a localization key resolved through
 * LocalizationImpl, and ReLocalize recomputes it only in the key case. A separate map records, per
 * rule type, the rule ids reported missing; any entry in it marks the preset broken. Presets sort
 * by the public order field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using issue.filter;
using issue.sorting;
using Localization;

namespace issue
{
    public class PresetCore : IComparable<PresetCore>, IGotName
    {
        /// <summary>
        /// Keeps only non-empty id sets, because UpdateRuleMissingIds removes a rule type whose set
        /// becomes empty; so IsBroken is true exactly when some rule type still has missing ids.
        /// </summary>
        private Dictionary<IssueFilterRuleType, HashSet<string>> missingRuleIds = new Dictionary<IssueFilterRuleType, HashSet<string>>();
        public Guid GUID { get; private set; }
        public FilteringPreset filteringPreset { get; private set; }
        public SortingPreset sortingPreset { get; private set; }

        public pType type { get; private set; }
        public string nameStr { get; private set; }
        public bool IsBroken => missingRuleIds.Any();

        private string captionOrKey;
        private bool localize;

        /// <summary>
        /// Sole key used by CompareTo; presets left at 0 compare equal.
        /// </summary>
        public int order = 0;

        public PresetCore(IssueFilterPresetCreateData data)
        {
            GUID = data.GUID;
            filteringPreset = new FilteringPreset();

            // Rules are added one by one into a new FilteringPreset, so the preset does not hold
            // data's dictionary.
            foreach (KeyValuePair<IssueFilterRuleType, FilteringRule> rulePair in data.presetRules)
            {
                filteringPreset.Add(rulePair.Key, rulePair.Value);
            }

            sortingPreset = data.sortingPreset;
            captionOrKey = data.captionOrKey;
            type = data.type;

            if (data.localizeCaption)
            {
                SetLocalizationKey(captionOrKey);
            }
            else
            {
                SetName(captionOrKey);
            }
        }

        public void UpdateSortingPreset(SortingPreset sortingPreset)
        {
            this.sortingPreset = sortingPreset;
        }

        /// <summary>
        /// Clearing first means rule types absent from presetRules are dropped, not carried over
        /// from the previous set.
        /// </summary>
        public void UpdateRulesSet(Dictionary<IssueFilterRuleType, FilteringRule> presetRules)
        {
            filteringPreset.ClearRules();
            foreach (KeyValuePair<IssueFilterRuleType, FilteringRule> rulePair in presetRules)
            {
                filteringPreset.Add(rulePair.Key, rulePair.Value);
            }
        }

        public void ChangeShare(bool shared)
        {
            type = shared ? pType.SHARED : pType.PERSONAL;
        }


        /// <summary>
        /// Switches to a fixed caption, so later ReLocalize calls leave nameStr unchanged.
        /// </summary>
        public void SetName(string caption)
        {
            localize = false;
            captionOrKey = caption;
            nameStr = caption;
        }

        private void SetLocalizationKey(string key)
        {
            localize = true;
            captionOrKey = key;

            ReLocalize();
        }

        /// <summary>
        /// Returns true only when nameStr was recomputed from a key, letting callers tell which
        /// presets follow the language.
        /// </summary>
        public bool ReLocalize()
        {
            if (localize)
            {
                nameStr = LocalizationImpl.Instance.Localize(captionOrKey);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Merges per rule type: a non-empty set replaces the stored one, an empty set clears it,
        /// and rule types not in the argument keep their entries. E.g. stored {A:{x}} updated with
        /// {A:{}, B:{y}} leaves {B:{y}}.
        /// </summary>
        public void UpdateRuleMissingIds(Dictionary<IssueFilterRuleType, HashSet<string>> updateMissingRuleIds)
        {
            foreach (KeyValuePair<IssueFilterRuleType, HashSet<string>> pair in updateMissingRuleIds)
            {
                if (pair.Value.Any())
                {
                    // The caller's set itself is stored, so later changes to it show through here.
                    missingRuleIds[pair.Key] = pair.Value;
                }
                else
                {
                    missingRuleIds.Remove(pair.Key);
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so edits by the caller change IsBroken.
        /// </summary>
        public Dictionary<IssueFilterRuleType, HashSet<string>> GetMissingIdsLink()
        {
            return missingRuleIds;
        }

        public enum pType
        {
            HARDCODED,
            PERSONAL,
            SHARED
        }

        /// <summary>
        /// Orders by order alone; other is dereferenced, so it must not be null.
        /// </summary>
        public int CompareTo(PresetCore other)
        {
            return order.CompareTo(other.order);
        }
    }
}
