/*
 * Assigns each clash from the latest run either the first advanced automation rule it matches or
 * none, by selecting objects in the shared scene tree through each condition's search sets and
 * then testing whether the clash's items are selected. Run seeds every clash with no rule and
 * records location filters for clashes with location data. It then walks the rules in order,
 * testing only clashes still without a rule, so an earlier rule claims a clash before later ones
 * see it. The tree selection is the working state, so each condition is checked right after its
 * own search sets are applied. Callers read results afterwards through GetClashStatusRule and
 * IsClashFilteredOutByLocationTags.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evvirel.Clashes;
using V5 = ralveto.Project.Props5;
using vim;

public class AdvancedClashAutomator
{
    /// <summary>
    /// UNKNOWN_CLASH means the clash was not passed to the last Run, DEFAULT_CONDITION means it was
    /// but no rule claimed it, and ADVANCED_RULE means a rule claimed it.
    /// </summary>
    public enum Status
    {
        UNKNOWN_CLASH,
        DEFAULT_CONDITION,
        ADVANCED_RULE,
    }

    /// <summary>
    /// Key presence marks the clashes of the latest Run; a null value means no rule has claimed the
    /// clash yet.
    /// </summary>
    private readonly Dictionary<IAutomatedClash, SAdvancedAutomationRule?> clash2Rule;
    /// <summary>
    /// Holds the filters only for clashes found filtered out; clashes that passed the filters are
    /// stored with null.
    /// </summary>
    private readonly Dictionary<IAutomatedClash, SLocationFilters> clash2LocationFilters;

    /// <summary>
    /// Both maps share one comparer so a clash resolves to the same key in each; a null comparer
    /// gives default equality.
    /// </summary>
    public AdvancedClashAutomator(IEqualityComparer<IAutomatedClash>? comparer = null)
    {
        clash2Rule = new Dictionary<IAutomatedClash, SAdvancedAutomationRule?>(comparer);
        clash2LocationFilters = new Dictionary<IAutomatedClash, SLocationFilters>(comparer);
    }

    public async Task Run(IEnumerable<IAutomatedClash> clashes, SClashesTestIssueAutomation automationSettings)
    {
        // Run also clears clash2LocationFilters, so no entry from an earlier run stays for
        // clashes that are missing from this run or that have no ItemsLocations.
        clash2Rule.Clear();
        clash2LocationFilters.Clear();
        // Reusable buffer that CheckConditionByCurrentSelection clears and refills for each side
        // of a clash, so no result survives between calls.
        var auxList = new List<V5.EntityID>();

        foreach (var clash in clashes)
        {
            // Dictionary.Add throws if the sequence yields the same clash twice under the
            // comparer.
            clash2Rule.Add(clash, null);
        }
        var locationFilters = automationSettings.AdvancedAutomationData?.LocationFilters;
        if (locationFilters != null)
        {
            // Keys are snapshotted because ApplyLocationFilters writes into clash2Rule inside this
            // loop.
            foreach (var clash in clash2Rule.Keys.ToArray())
            {
                ApplyLocationFilters(clash, locationFilters);
            }
        }

        var treeModel = SceneBuilder.Instance?.TreeModel!;
        var rules = automationSettings.AdvancedAutomationData?.AdvancedAutomationRules;
        // A null or empty rule list skips matching, so every clash keeps a null rule and ends as
        // DEFAULT_CONDITION.
        if (rules?.Count > 0)
        {
            var clash2passedFirstCondition = new Dictionary<IAutomatedClash, bool>();
            var clashesWithNoRules = new List<IAutomatedClash>();

            foreach (var rule in rules)
            {
                clash2passedFirstCondition.Clear();
                clashesWithNoRules.Clear();

                // The pending list is rebuilt for each rule, so clashes claimed by an earlier rule
                // are never retested.
                foreach (var kvp in clash2Rule)
                {
                    if (kvp.Value == null)
                    {
                        clashesWithNoRules.Add(kvp.Key);
                    }
                }
                if (clashesWithNoRules.Count == 0)
                {
                    // No point in proceeding
                    break;
                }

                // A rule with no conditions leaves clash2passedFirstCondition empty, so
                // GetValueOrDefault below yields false and the rule claims nothing.
                if (rule.Conditions?.Count > 0)
                {
                    var firstConditon = rule.Conditions[0];
                    // ApplySearchsets replaces the whole selection, so first-condition results are
                    // cached per clash before the second condition's search sets overwrite it.
                    await ApplySearchsets(treeModel, firstConditon);

                    foreach (var clash in clashesWithNoRules)
                    {
                        var passedFirstCondition = CheckConditionByCurrentSelection(treeModel, clash, firstConditon, auxList);
                        clash2passedFirstCondition[clash] = passedFirstCondition;
                    }
                }
                if (rule.Conditions?.Count > 1)
                {
                    var secondCondition = rule.Conditions[1];
                    await ApplySearchsets(treeModel, secondCondition);

                    foreach (var clash in clashesWithNoRules)
                    {
                        // The plain indexer is safe here because more than one condition implies
                        // the first-condition loop filled an entry for every pending clash.
                        bool passedFirstCondition = clash2passedFirstCondition[clash];
                        if (PassTwoConditions(auxList, treeModel, passedFirstCondition, secondCondition, clash))
                        {
                            clash2Rule[clash] = rule;
                        }
                    }
                }
                else
                {
                    foreach (var clash in clashesWithNoRules)
                    {
                        if (clash2passedFirstCondition.GetValueOrDefault(clash))
                        {
                            clash2Rule[clash] = rule;
                        }
                    }
                }
            }
        }

        // Leaves nothing selected in the tree once matching ends.
        treeModel.UnSelectedAll();
    }

    /// <summary>
    /// Clashes without ItemsLocations get no filter entry, so IsClashFilteredOutByLocationTags
    /// reports false for them.
    /// </summary>
    void ApplyLocationFilters(IAutomatedClash clash, SLocationFilters sLocationFilters)
    {
        if (clash.ItemsLocations == null)
        {
            return;
        }

        if (ClashIsFilteredOutByLocation(clash, sLocationFilters))
        {
            clash2Rule[clash] = default(SAdvancedAutomationRule); // Clash marked as to be filtered out
            // The filters are kept so IsClashFilteredOutByLocationTags can re-evaluate this clash
            // later.
            clash2LocationFilters[clash] = sLocationFilters;
        }
        else
        {
            clash2Rule[clash] = null; // Clash still to be filtered by rules
            clash2LocationFilters[clash] = null!; // Clash still to be filtered by rules
        }
    }

    bool ClashIsFilteredOutByLocation(IAutomatedClash clash, SLocationFilters sLocationFilters)
    {
        // The non-short-circuit | evaluates all five filters, and any single filter that rejects
        // the clash filters it out.
        return
                 CheckIsFilteredOut(clash.ItemsLocations!, r => r.Level, sLocationFilters.LevelFilter)
             | CheckIsFilteredOut(clash.ItemsLocations!, r => r.Room, sLocationFilters.RoomFilter)
             | CheckIsFilteredOut(clash.ItemsLocations!, r => r.Area, sLocationFilters.AreaFilter)
             | CheckIsFilteredOut(clash.ItemsLocations!, r => r.Zone, sLocationFilters.ZoneFilter)
             | CheckIsFilteredOut(clash.ItemsLocations!, r => r.Space, sLocationFilters.SpaceFilter);

        bool CheckIsFilteredOut(IEnumerable<RAutomatedClashItemLocation> items, System.Func<RAutomatedClashItemLocation, string> clashLocationGetter, SLocationFilter? slocationFilter)
        {
            if (slocationFilter == null)
            {
                return false; // No filter specified -> is not filtered out by this filter
            }

            // A true hasFilter means the clash passes this filter. For example, OnlyCreateIfAny
            // with Values {"L1"} and item levels "L1","L2" gives Any true, so the clash is not
            // filtered out. DontCreateIfAll with every level in Values gives false, so it is
            // filtered out. With no items, Any is false and All is true, so OnlyCreateIfAny and
            // DontCreateIfAll filter the clash out. An unrecognised operation never filters.
            bool hasFilter = (SLocationFilterOperation)slocationFilter.Operation switch
            {
                SLocationFilterOperation.OnlyCreateIfAny => items.Any(rAutomatedClashItem =>
                {
                    string itemProp = clashLocationGetter(rAutomatedClashItem);
                    return slocationFilter.Values.Contains(itemProp);
                }),
                SLocationFilterOperation.OnlyCreateIfAll => items.All(rAutomatedClashItem =>
                {
                    string itemProp = clashLocationGetter(rAutomatedClashItem);
                    return slocationFilter.Values.Contains(itemProp);
                }),
                SLocationFilterOperation.DontCreateIfAny => !items.Any(rAutomatedClashItem =>
                {
                    string itemProp = clashLocationGetter(rAutomatedClashItem);
                    return slocationFilter.Values.Contains(itemProp);
                }),
                SLocationFilterOperation.DontCreateIfAll => !items.All(rAutomatedClashItem =>
                {
                    string itemProp = clashLocationGetter(rAutomatedClashItem);
                    return slocationFilter.Values.Contains(itemProp);
                }),
                _ => true,
            };

            return !hasFilter;
        }
    }

    public (Status status, SAdvancedAutomationRule? rule) GetClashStatusRule(IAutomatedClash clash)
    {
        // TryGetValue distinguishes a clash absent from the last run from one present with a null
        // rule.
        if (clash2Rule.TryGetValue(clash, out var rule))
        {
            if (rule != null)
            {
                return (Status.ADVANCED_RULE, rule);
            }
            else
            {
                return (Status.DEFAULT_CONDITION, null);
            }
        }

        return (Status.UNKNOWN_CLASH, null);
    }

    /// <summary>
    /// Recomputes against the stored filters rather than a stored flag, returning false for clashes
    /// that passed, lacked locations or were not in the last run.
    /// </summary>
    public bool IsClashFilteredOutByLocationTags(IAutomatedClash clash)
    {
        var filters = clash2LocationFilters.GetValueOrDefault(clash);
        if (filters == null)
        {
            return false;
        }

        return ClashIsFilteredOutByLocation(clash, filters);
    }

    bool PassTwoConditions(List<V5.EntityID> auxList, SceneBuilder.ITreeModel treeModel,
                           bool firstRulePassed, SAdvancedAutomationCondition secondCondition, IAutomatedClash clash)
    {
        // If any condition fits and the logicOP is or, then return true
        // If the logicOp is And, then the first conditon needs to be true. In addition, the second condition also needs to be true
        if ((SLogicalOPEnum)secondCondition.LogicalOP == SLogicalOPEnum.Or)
        {
            if (firstRulePassed)
            {
                return true;
            }

            var result = CheckConditionByCurrentSelection(treeModel, clash, secondCondition, auxList);
            return result;
        }
        else
        {
            if (firstRulePassed)
            {
                var result = CheckConditionByCurrentSelection(treeModel, clash, secondCondition, auxList);
                return result;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads the current tree selection. Side A is the item list fetched with
    /// GetClashingItems(false) and side B with GetClashingItems(true), each loaded into the shared
    /// auxList.
    /// </summary>
    bool CheckConditionByCurrentSelection(SceneBuilder.ITreeModel treeModel, IAutomatedClash highClash, SAdvancedAutomationCondition condition, List<V5.EntityID> auxList)
    {
        void GetSource()
        {
            auxList.Clear();
            highClash.GetClashingItems(false, auxList);
        }
        void GetTarget()
        {
            auxList.Clear();
            highClash.GetClashingItems(true, auxList);
        }

        bool SomeItemIsSelected()
        {
            // Exists on an empty list is false and TrueForAll is true, so AllObjectsA passes and
            // AnyObjectA fails when side A has no items.
            return auxList.Exists(cl => treeModel.GetIsSelectedInHierarchy(cl));
        }

        bool AllItemsAreSelected()
        {
            return auxList.TrueForAll(cl => treeModel.GetIsSelectedInHierarchy(cl));
        }

        // An unrecognised condition value falls through to the final else and fails.
        var selection = (SAdvancedAutomationConditionEnum)condition.AdvancedAutomationCondition;
        if (selection == SAdvancedAutomationConditionEnum.AnyObject)
        {
            // Side B is loaded only when no side A item is selected.
            GetSource();
            if (SomeItemIsSelected())
            {
                return true;
            }
            GetTarget();
            if (SomeItemIsSelected())
            {
                return true;
            }
            return false;
        }
        else if (selection == SAdvancedAutomationConditionEnum.AnyObjectA)
        {
            GetSource();
            return SomeItemIsSelected();
        }
        else if (selection == SAdvancedAutomationConditionEnum.AnyObjectB)
        {
            GetTarget();
            return SomeItemIsSelected();
        }
        else if (selection == SAdvancedAutomationConditionEnum.AllObjects)
        {
            // Both sides must be fully selected; side B is not loaded once side A fails.
            GetSource();
            if (!AllItemsAreSelected())
            {
                return false;
            }
            GetTarget();
            if (!AllItemsAreSelected())
            {
                return false;
            }
            return true;
        }
        else if (selection == SAdvancedAutomationConditionEnum.AllObjectsA)
        {
            GetSource();
            return AllItemsAreSelected();
        }
        else if (selection == SAdvancedAutomationConditionEnum.AllObjectsB)
        {
            GetTarget();
            return AllItemsAreSelected();
        }
        else if (selection == SAdvancedAutomationConditionEnum.NoObjects)
        {
            // Fails as soon as either side has a selected item.
            GetSource();
            if (SomeItemIsSelected())
            {
                return false;
            }
            GetTarget();
            if (SomeItemIsSelected())
            {
                return false;
            }
            return true;
        }
        else if (selection == SAdvancedAutomationConditionEnum.NoObjectsA)
        {
            GetSource();
            return !SomeItemIsSelected();
        }
        else if (selection == SAdvancedAutomationConditionEnum.NoObjectsB)
        {
            GetTarget();
            return !SomeItemIsSelected();
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// The selection is always cleared first, so a condition with no search sets, or none that
    /// load, leaves nothing selected.
    /// </summary>
    static async Task ApplySearchsets(SceneBuilder.ITreeModel treeModel, SAdvancedAutomationCondition condition)
    {
        treeModel.UnSelectedAll();

        List<SSearchSetRef>? searchSets = condition.SearchSets;
        if (searchSets?.Count > 0)
        {
            var marerSearchSets = new List<vim.MarkerSearchSet>();
            foreach (var item in searchSets)
            {
                // Search sets for which GetLoaded returns null are dropped without notice.
                var marerSearchSet = vim.Marker.api.SearchSets.GetLoaded(item, true);
                if (marerSearchSet != null)
                {
                    marerSearchSets.Add(marerSearchSet);
                }
            }

            var setConditions = new List<V5.Search.SetCondition>();
            foreach (var marerSearchSet in marerSearchSets)
            {
                var setCondition = HelperV5.Convert(marerSearchSet);
                setConditions.Add(setCondition);
            }

            // The resolution enum's default value is passed when combining the set conditions.
            const V5.Search.Set.ResolutionEnum apply = default;
            var currentSet = SSet.DataBridge.GetSetConditionFromSetConditions(setConditions, apply);
            // Awaited so the selection is in place before the caller tests clashes against it.
            await treeModel.SetIsSelectedAsync(currentSet);
        }
    }
}
