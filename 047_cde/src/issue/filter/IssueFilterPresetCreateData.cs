/*
 * Carries what a filter preset is built from: its GUID, a caption or caption key with a localize
 * flag, the rules keyed by rule type, a preset type and an optional sorting preset.
 */
using System;
using System.Collections.Generic;
using static issue.PresetCore;

namespace issue.filter
{
    public struct IssueFilterPresetCreateData
    {
        public Guid GUID;
        public string captionOrKey;
        public bool localizeCaption;
        public Dictionary<IssueFilterRuleType, FilteringRule> presetRules;
        public pType type;
        public sorting.SortingPreset sortingPreset;

        /// <summary>
        /// By default the preset is PERSONAL, its caption is not localized and it has no sorting
        /// preset; presetRules is stored as passed, not copied.
        /// </summary>
        public IssueFilterPresetCreateData(Guid GUID, string captionOrKey, Dictionary<IssueFilterRuleType, FilteringRule> presetRules, sorting.SortingPreset sortingPreset = null, bool localizeCaption = false, pType type = pType.PERSONAL)
        {
            this.GUID = GUID;
            this.captionOrKey = captionOrKey;
            this.presetRules = presetRules;
            this.localizeCaption = localizeCaption;
            this.type = type;
            this.sortingPreset = sortingPreset;
        }
    }
}
