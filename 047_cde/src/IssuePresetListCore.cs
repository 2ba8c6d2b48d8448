/*
 * Keeps the ordered, in-memory list of issue filter presets in step with the preset API. Two
 * hardcoded presets are created first in the constructor; the others are built from API presets on
 * project open or when presets are added, and are updated or removed when presets change or are
 * deleted. After each update the code rechecks whether a preset's rules reference ids that no
 * longer exist, and raises events for listeners. Ordering comes from the API order map, and after
 * a manual move or an alphabetical sort the new order is written back to that map.
 */
using System;
using System.Collections.Generic;
using vim;
using System.Linq;
using issue;
using issue.sorting;
using issue.filter;
using aux;
using cde;
using Localization;

public class IssuePresetListCore
{
    /// <summary>
    /// Holds the live order shown to listeners; positions here are what SaveCurrentOrder writes
    /// out.
    /// </summary>
    List<PresetCore> presets = new List<PresetCore>();
    /// <summary>
    /// Maps each of the two hardcoded presets to the key its sorting was loaded from.
    /// </summary>
    public Dictionary<PresetCore, string> preset2savePrefix = new Dictionary<PresetCore, string>();

    IssueFilteringCore filteringCore;

    const string CURRENT_ISSUES_SORTING_SAVE_KEY = "CURRENT_ISSUES";
    const string ALL_ISSUES_SORTING_SAVE_KEY = "ALL_ISSUES";

    /// <summary>
    /// Returns the list itself, not a copy, so callers see every later add, remove and reorder.
    /// </summary>
    public List<PresetCore> GetPresetsListLink()
    {
        return presets;
    }

    public PresetCore ALL_ISSUES { get; private set; } = null;
    public PresetCore CURRENT_ISSUES { get; private set; } = null;

    public event Action OnFullReload;
    public event Action<List<PresetCore>> OnAdded;
    public event Action<List<PresetCore>> OnRemoved;
    public event Action<List<PresetCore>> OnChanged;
    public event Action OnReordered;
    public event Action OnRightsChanged;
    public event Action OnBrokenChanged;
    public bool hasRights { get; private set; } = false;

    /// <summary>
    /// ALL_ISSUES is created first and CURRENT_ISSUES second, so in a new list they sit at index 0
    /// and 1 ahead of any API preset. Each loads its saved sorting under its own key; ALL_ISSUES
    /// falls back to creation date, and CURRENT_ISSUES to the SortingPreset.DEFAULT values.
    /// </summary>
    public IssuePresetListCore(IssueFilteringCore filteringCore)
    {
        this.filteringCore = filteringCore;

        var presetSorting = SortingPreset.LoadSorting(ALL_ISSUES_SORTING_SAVE_KEY, SortingType.CreationDate, false, SortingType.CreationDate, false, true);
        var createData = new IssueFilterPresetCreateData(MarkerFilterPreset.AllIssuesGUID, "All issues", new Dictionary<IssueFilterRuleType, FilteringRule>(), presetSorting, true, PresetCore.pType.HARDCODED);
        ALL_ISSUES = this.CreatePreset(createData);

        var sortingPreset = SortingPreset.LoadSorting(CURRENT_ISSUES_SORTING_SAVE_KEY, SortingPreset.DEFAULT.primary.type, SortingPreset.DEFAULT.primary.isAscending, SortingPreset.DEFAULT.secondary.type, SortingPreset.DEFAULT.secondary.isAscending, SortingPreset.DEFAULT.unreadFirst);
        createData = new IssueFilterPresetCreateData(MarkerFilterPreset.CurrentIssuesGUID, "Current issues", IssueFiltersHelper.GetCurrentIssuesPresetRules(), sortingPreset, true, PresetCore.pType.HARDCODED);
        CURRENT_ISSUES = this.CreatePreset(createData);

        preset2savePrefix[CURRENT_ISSUES] = CURRENT_ISSUES_SORTING_SAVE_KEY;
        preset2savePrefix[ALL_ISSUES] = ALL_ISSUES_SORTING_SAVE_KEY;

        LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }
    
    /// <summary>
    /// Builds a personal preset with a fresh GUID, named by the id string and with no sorting. It
    /// is not added to the list and raises no event.
    /// </summary>
    public PresetCore CreateByAttachedDocsPreset(CDEId id)
    {
        var guid = Guid.NewGuid();
        var name = id.strId;
        var createData = new IssueFilterPresetCreateData(guid, name, IssueFiltersHelper.GetIssuesWithAttachedDocPresetRules(id), null, false, PresetCore.pType.PERSONAL);
        return new PresetCore(createData);
    }

    /// <summary>
    /// Rebuilds the whole list: the removal raises no OnRemoved and the breakage check is silent,
    /// because the single OnFullReload at the end covers every change.
    /// </summary>
    public void HandleLoadFiltersWhenProjectOpen(List<MarkerFilterPreset> apiPresets)
    {
        RemoveAllButHardcodedPresets();

        foreach (var apiPreset in apiPresets)
            CreateLocalPresetFromApi(apiPreset);
        CheckAllPresetsForBeingBroken(silent: true);
        ApplyCurrentApiOrder();
        this.OnFullReload?.Invoke();
    }

    /// <summary>
    /// CreateLocalPresetFromApi returns null for a GUID already in the list, so duplicates are
    /// skipped and left out of OnAdded. Breakage is checked only for newly created presets.
    /// </summary>
    public void HandlePresetsAdded(List<MarkerFilterPreset> apiPresets)
    {
        bool isAnyBreakageChanged = false;

        var createdPresets = new List<PresetCore>();
        foreach (var apiPreset in apiPresets)
        {
            var createdPreset = CreateLocalPresetFromApi(apiPreset);
            if (createdPreset != null)
            {
                createdPresets.Add(createdPreset);
                isAnyBreakageChanged |= CheckPresetForBeingBroken(createdPreset);
            }
        }
        ApplyCurrentApiOrder();

        if (createdPresets.Any())
            OnAdded?.Invoke(createdPresets);
        
        if (isAnyBreakageChanged)
            OnBrokenChanged?.Invoke();
    }

    /// <summary>
    /// API presets whose GUID has no local match are ignored; OnRemoved carries only presets that
    /// were actually removed.
    /// </summary>
    public void HandlePresetsDeleted(List<MarkerFilterPreset> apiPresets)
    {
        var deletedPresets = RemovePresets(ConvertToLocal(apiPresets));
        if (deletedPresets.Any())
            OnRemoved?.Invoke(deletedPresets);
    }

    /// <summary>
    /// Applies each flagged field of each change to the local preset with the same GUID. It returns
    /// true when rules or sorting changed, so the caller knows to check order again. Rule changes
    /// also recheck breakage, and Share becomes true only for OPEN. A change for an unknown GUID is
    /// logged and skipped.
    /// </summary>
    public bool HandlePresetsChanged(List<MarkerFilterPresetChanges> apiPresetsChanges)
    {
        bool recheckOrder = false;

        bool isAnyBreakageChanged = false;
        var changedPresets = new List<PresetCore>();
        foreach (var changesTuple in apiPresetsChanges)
        {
            var apiPreset = changesTuple.Preset; // real preset from API

            var changedLocalPreset = presets.Find(p => p.GUID == apiPreset.GUID);
            if (changedLocalPreset != null)
            {
                changedPresets.Add(changedLocalPreset);

                var changes = changesTuple.Fields;
                if (changes.HasFlag(MarkerFilterPreset.Field.Name))
                {
                    changedLocalPreset.SetName(apiPreset.Name);
                }
                if (changes.HasFlag(MarkerFilterPreset.Field.Rules))
                {
                    changedLocalPreset.UpdateRulesSet(IssueFiltersHelper.CreateLocalRulesFromApi(apiPreset.notNullRules()));
                    isAnyBreakageChanged |= CheckPresetForBeingBroken(changedLocalPreset);
                    recheckOrder = true;
                }
                if (changes.HasFlag(MarkerFilterPreset.Field.Sorting))
                {
                    if (apiPreset.Sorting != null)
                        changedLocalPreset.UpdateSortingPreset(new SortingPreset(apiPreset.Sorting));
                    else
                        changedLocalPreset.UpdateSortingPreset(null);
                    recheckOrder = true;
                }
                if (changes.HasFlag(MarkerFilterPreset.Field.Share))
                {
                    changedLocalPreset.ChangeShare(apiPreset.Share == MarkerFilterPreset.ShareEnum.OPEN);
                }
            }
            else
                UnityEngine.Debug.LogError("API_HandleFilterPresetsChanged: couldn't find " + apiPreset.Name);
        }
        
        if (changedPresets.Any())
            OnChanged?.Invoke(changedPresets);
        
        if (isAnyBreakageChanged)
            OnBrokenChanged?.Invoke();

        return recheckOrder;
    }

    /// <summary>
    /// An empty name keeps the current name. Otherwise the name is made unique against every other
    /// preset. Only the loaded API preset is renamed and submitted through Change; the local preset
    /// is not touched here.
    /// </summary>
    public void HandleRenamePreset(PresetCore core, string newName)
    {
        if (string.IsNullOrEmpty(newName))
            newName = core.nameStr;
        else
        {
            var others = presets.FindAll(p => p != core);
            newName = IssueFiltersHelper.GetUniqueName(newName, others);
        }

        var preset = Marker.api.FilterPresets.GetLoaded(core.GUID);
        if (preset != null)
        {
            preset.Name = newName;
            Marker.api.FilterPresets.Change(new List<MarkerFilterPreset> { preset });
        }
        else
        {
            UnityEngine.Debug.LogError("UpdatePresetRules: could not find api preset to update: " + core.nameStr);
        }
    }

    public void API_HandleReorder()
    {
        ApplyCurrentApiOrder();
        this.OnReordered?.Invoke();
    }

    /// <summary>
    /// The silent flag suppresses OnBrokenChanged. The project-open path uses it because a full
    /// reload event follows anyway.
    /// </summary>
    void CheckAllPresetsForBeingBroken(bool silent)
    {
        bool isAnyBreakageChanged = false;
        foreach (var p in presets)
        {
            isAnyBreakageChanged |= CheckPresetForBeingBroken(p);
        }
        if (isAnyBreakageChanged && !silent) OnBrokenChanged?.Invoke();
    }
    
    /// <summary>
    /// Limits the check to the given rule types, for example after the items of only some filter
    /// kinds changed. Presets with no rule of those types are not changed.
    /// </summary>
    public void CheckPresetsForBeingBroken(HashSet<IssueFilterRuleType> affectedRuleTypes)
    {
        bool isAnyBreakageChanged = false;
        foreach (var p in presets)
        {
            isAnyBreakageChanged |= CheckPresetForBeingBroken(p, affectedRuleTypes);
        }
        if (isAnyBreakageChanged) OnBrokenChanged?.Invoke();
    }
    
    /// <summary>
    /// returns true if breaking state has been changed
    /// </summary>
    bool CheckPresetForBeingBroken(PresetCore corePreset)
    {
        return CheckPresetForBeingBroken(corePreset, IssueFiltersHelper.allRuleTypes);
    }
    
    /// <summary>
    /// returns true if breaking state has been changed
    /// </summary>
    bool CheckPresetForBeingBroken(PresetCore corePreset, HashSet<IssueFilterRuleType> affectedRuleTypes)
    {
        var presetMissings = new Dictionary<IssueFilterRuleType, HashSet<string>>();
        foreach (var ruleType in affectedRuleTypes)
        {
            presetMissings[ruleType] = new HashSet<string>();
        }

        foreach (var rule in corePreset.filteringPreset.GetRules())
        {
            if (affectedRuleTypes.Contains(rule.Key))
            {
                filteringCore.CheckIfFilterIdsHasMissings(rule.Key, rule.Value.ids, out var missingIds);
                presetMissings[rule.Key] = missingIds;
            }
        }
        
        var oldIsBroken = corePreset.IsBroken;
        corePreset.UpdateRuleMissingIds(presetMissings);
        return oldIsBroken != corePreset.IsBroken;
    }

    /// <summary>
    /// Removes every recorded missing id from the matching API rule, matched by the integer rule
    /// type, then submits the change. A broken type with no matching API rule is skipped.
    /// </summary>
    public void HandleUserWantsToRemoveMissings(PresetCore presetCore)
    {
        var preset = Marker.api.FilterPresets.GetLoaded(presetCore.GUID);
        if (preset != null && preset.Rules != null)
        {
            foreach (var tuple in presetCore.GetMissingIdsLink())
            {
                var brokenRuleType = tuple.Key;
                var brokenRuleMissingIds = tuple.Value;
                var rule = preset.Rules.Find(r => r.RuleType == (int)brokenRuleType);
                rule?.Items.RemoveAll(id => brokenRuleMissingIds.Contains(id));
            }
            Marker.api.FilterPresets.Change(new List<MarkerFilterPreset> { preset });
        }
        else
            UnityEngine.Debug.LogError("UpdatePresetRules: could not find api preset to remove missings: " + presetCore.nameStr);
    }

    void RemoveAllButHardcodedPresets()
    {
        var presetsToRemove = presets.FindAll(p => p.type != PresetCore.pType.HARDCODED);
        RemovePresets(presetsToRemove);
    }

    /// <summary>
    /// Returns only the presets that were really in the list, so callers can report removals
    /// accurately.
    /// </summary>
    List<PresetCore> RemovePresets(List<PresetCore> presetsToRemove)
    {
        var removedPresets = new List<PresetCore>();
        foreach (var preset in presetsToRemove)
        {
            if (presets.Remove(preset))
                removedPresets.Add(preset);
        }
        return removedPresets;
    }

    /// <summary>
    /// ReLocalize returns whether a preset's text changed, so OnChanged lists only presets whose
    /// text changed after a language switch.
    /// </summary>
    void HandleOnLanguageWasChanged()
    {
        var changedPresets = presets.FindAll(p => p.ReLocalize());
        if (changedPresets.Any())
            OnChanged?.Invoke(changedPresets);
    }

    List<PresetCore> ConvertToLocal(List<MarkerFilterPreset> apiPresets)
    {
        return presets.FindAll(p => apiPresets.Exists(a => a.GUID == p.GUID));
    }

    PresetCore CreateLocalPresetFromApi(MarkerFilterPreset apiPreset)
    {
        var createData = IssueFiltersHelper.CreatePresetDataFromApi(apiPreset);
        return this.CreatePreset(createData);
    }

    /// <summary>
    /// A GUID already in the list yields null and leaves the list as it is. Callers use that null
    /// to detect duplicates.
    /// </summary>
    PresetCore CreatePreset(IssueFilterPresetCreateData createData)
    {
        if (!presets.Exists(p => p.GUID == createData.GUID))
        {
            var preset = new PresetCore(createData);
            presets.Add(preset);

            return preset;
        }
        return null;
    }

    /// <summary>
    /// insertAt is a gap index from 0 to Count. The gaps at elementIndex and elementIndex + 1 would
    /// leave the element in place, so they do nothing. Example: in [A,B,C,D], moving A to 3 removes
    /// A to give [B,C,D], shifts insertAt to 2, and yields [B,C,A,D].
    /// </summary>
    public void MoveElementToIndex(PresetCore core, int insertAt)
    {
        int elementIndex = presets.FindIndex(p => p == core);
        if (elementIndex >= 0 && insertAt >= 0 && insertAt <= presets.Count && insertAt != elementIndex && insertAt != elementIndex + 1)
        {
            var corePreset = presets[elementIndex];
            presets.RemoveAt(elementIndex);
            if (insertAt > elementIndex) insertAt -= 1;
            presets.Insert(insertAt, corePreset);

            SaveCurrentOrder();
        }
    }

    /// <summary>
    /// Hardcoded presets are placed before all others, and each group is sorted by name with
    /// natural order, so "Filter 2" comes before "Filter 10".
    /// </summary>
    public void ApplyAlphabeticalOrder()
    {
        var stringsComparer = new NaturalOrderComparer();
        var firstType = PresetCore.pType.HARDCODED;
        Comparison<PresetCore> comparison = (a, b) =>
        {
            if (a.type == firstType && b.type != firstType) return -1;
            if (a.type != firstType && b.type == firstType) return 1;

            return stringsComparer.Compare(a.nameStr, b.nameStr);
        };
        presets.Sort(comparison);
        SaveCurrentOrder();
    }

    /// <summary>
    /// comparer ensures that elements with order in the set have higher priority
    /// while elements without orders (or being set with high order) should be ordered by creation time
    /// </summary>
    void ApplyCurrentApiOrder()
    {
        // Each preset first gets order Count + i, so presets missing from the map keep their
        // current relative order after every mapped value below Count. For [X,Y,Z] with map {Z:0}:
        // X=3, Y=4, Z=0. The parameterless Sort then relies on PresetCore's own comparison.
        Dictionary<Guid, int> orderMap = Marker.api.FilterPresets.GetOrderMap();

        for (int i = 0; i < presets.Count; i++)
        {
            presets[i].order = presets.Count + i;
        }

        foreach (var orderTuple in orderMap)
        {
            var preset = presets.Find(p => p.GUID == orderTuple.Key);
            if (preset != null)
                preset.order = orderTuple.Value;
        }

        presets.Sort();
    }

    /// <summary>
    /// push order to api
    /// </summary>
    public void SaveCurrentOrder()
    {
        // The dictionary returned by GetOrderMap is cleared and refilled with list positions
        // 0..Count-1 before Reorder is called.
        Dictionary<Guid, int> orderMap = Marker.api.FilterPresets.GetOrderMap();
        orderMap.Clear();

        for (int i = 0; i < presets.Count; i++)
        {
            orderMap[presets[i].GUID] = i;
        }

        Marker.api.FilterPresets.Reorder();
    }

    /// <summary>
    /// Fires OnRightsChanged on every call, even when the value did not change.
    /// </summary>
    public void RefreshRights()
    {
        hasRights = Marker.api.IsEnable(null, Marker.OP.ManageIssueFilterSet);
        OnRightsChanged?.Invoke();
    }

    LocalizationImpl localizer => LocalizationImpl.Instance;
}
