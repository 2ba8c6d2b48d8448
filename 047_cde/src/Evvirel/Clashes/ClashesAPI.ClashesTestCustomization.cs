/*
 * Wraps one stored clash-test customization record `s` and exposes it in two directions. Read-side
 * properties build view models from `s` on first access and cache them behind validity flags.
 * Setters write into `s` only after checkChanges allows it, then record the edit through one of
 * three register methods. Those methods compare the revision's state GUIDs with the baseline
 * captured by setRevisionStartState, so setRevisionStartState must run before any setter. With
 * isFlushChanges false, several edits can be batched and written later by one saveChanges call
 * inside the caller's own transaction. setBody and onSceneLoaded clear the flags so the next read
 * rebuilds from `s`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using UnityEngine;
using amazon.lib;
using SQLite;
using System.Collections.Immutable;
using static Evvirel.Clashes.ClashesAPI;
using vim;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        #region ClashesTestCustomization
        public sealed partial class ClashesTestCustomization : IClashesTestCustomization
        {
            #region models
            /// <summary>
            /// Built from s.LevelModel on first read, then reused until SetLevelModel, setBody or
            /// onSceneLoaded clears isLevelModelValid.
            /// </summary>
            public ClashesTestLevelModel LevelModel
            {
                get
                {
                    if (!isLevelModelValid)
                    {
                        // When IsUseThisSettings is false the link is null whatever linkIdNamed
                        // holds; otherwise the stored scene-bind id is translated through
                        // entityIdBySceneBindUniqueId. That translation is why onSceneLoaded
                        // clears this cache.
                        levelModel.LinkIdNamed = s.LevelModel.IsUseThisSettings
                            ? entityIdBySceneBindUniqueId(s.LevelModel.linkIdNamed)
                            : null;
                        levelModel.IsUseLevelAboveClash = s.LevelModel.IsUseLevelAboveClash;
                        isLevelModelValid = true;
                    }
                    return levelModel;
                }
            }

            /// <summary>
            /// Cached like LevelModel; it is also translated through entityIdBySceneBindUniqueId,
            /// so onSceneLoaded clears it too.
            /// </summary>
            public ClashesTestGridModels GridModels
            {
                get
                {
                    if (!isGridModelsValid)
                    {
                        // A null or empty stored list gives LinkIdNameds null, not an empty list,
                        // which matches what SetGridModels stores for an empty input.
                        if (s.GridModels.linkIdNameds?.Count > 0)
                        {
                            gridModels.LinkIdNameds = new List<EntityIdNamed>(s.GridModels.linkIdNameds.Count);
                            foreach (SPermanentLinkIdNamed link in s.GridModels.linkIdNameds)
                            {
                                // Every stored link must translate to an entity id, because
                                // reading .Value on an untranslated (null) result throws
                                // InvalidOperationException.
                                gridModels.LinkIdNameds.Add(entityIdBySceneBindUniqueId(link).Value);
                            }
                        }
                        else
                        {
                            gridModels.LinkIdNameds = null;
                        }
                        gridModels.IsStoreGridIntersectionsInProximity = s.GridModels.IsStoreGridIntersectionsInProximity;
                        gridModels.ProximityOfGridIntersections = s.GridModels.ProximityOfGridIntersections;
                        isGridModelsValid = true;
                    }
                    return gridModels;
                }
            }

            /// <summary>
            /// Rebuilt from s.ClashNaming on first read; SetClashNaming and setBody force a
            /// rebuild.
            /// </summary>
            public SClashesTestClashNaming ClashNaming
            {
                get
                {
                    if (!isClashNamingValid)
                    {
                        clashNaming = s.ClashNaming;
                        // A null NameFormat becomes an empty list, so callers can iterate or add
                        // without a null check; otherwise the items are copied into a new list
                        // object.
                        clashNaming.NameFormat = clashNaming.NameFormat == null
                            ? new List<SClashesNameFormatItem>()
                            : new List<SClashesNameFormatItem>(clashNaming.NameFormat);
                        isClashNamingValid = true;
                    }
                    return clashNaming;
                }
            }

            /// <summary>
            /// These three settings are returned straight from `s` with no cache or validity flag,
            /// so they always show the current stored value.
            /// </summary>
            public SClashesTestClashMetadata ClashMetadata => s.ClashMetadata;
            public SClashesTestIssueAutomation IssueAutomation => s.IssueAutomation;
            public SClashesTestIssueViewSettings IssueViewSettings => s.IssueViewSettings;

            /// <summary>
            /// Converts the stored grouping items into typed GroupingItem objects; the result is
            /// cached until SetGrouping or setBody clears isGroupingValid.
            /// </summary>
            public ClashesGrouping Grouping
            {
                get
                {
                    if (!isGroupingValid)
                    {
                        if (s.Grouping.Items?.Count > 0)
                        {
                            grouping.Items = new List<GroupingItem>(s.Grouping.Items.Count);
                            foreach (SClashesTestGrouping.Item item in s.Grouping.Items)
                            {
                                GroupingItem groupingItem = null;
                                // Type is stored as an int and cast back here, so every stored
                                // value is looked up in the switch below.
                                switch ((SClashesTestGrouping.TypeEnum)item.Type)
                                {
                                    // Each of the four types with a payload gets its own subclass,
                                    // built from the field that matches that type; SetGrouping
                                    // relies on this pairing when it casts back.
                                    case SClashesTestGrouping.TypeEnum.Selection:
                                        groupingItem = new GroupingBySelection(item.Selection);
                                        break;
                                    case SClashesTestGrouping.TypeEnum.Proximity:
                                        groupingItem = new GroupingByProximity(item.Proximity);
                                        break;
                                    case SClashesTestGrouping.TypeEnum.ChainedProximity:
                                        groupingItem = new GroupingByChainedProximity(item.ChainedProximity);
                                        break;
                                    case SClashesTestGrouping.TypeEnum.Property:
                                        groupingItem = new GroupingByProperty(item.Property);
                                        break;
                                    // These types carry no payload, so a plain GroupingItem that
                                    // holds only the type is enough.
                                    case SClashesTestGrouping.TypeEnum.Level:
                                    case SClashesTestGrouping.TypeEnum.Grid:
                                    case SClashesTestGrouping.TypeEnum.Room:
                                    case SClashesTestGrouping.TypeEnum.Zone:
                                    case SClashesTestGrouping.TypeEnum.Area:
                                    case SClashesTestGrouping.TypeEnum.Space:
                                    case SClashesTestGrouping.TypeEnum.GroupAllTogether:
                                        groupingItem = new GroupingItem((SClashesTestGrouping.TypeEnum)item.Type);
                                        break;
                                }
                                // A type value that matches no case leaves groupingItem null and
                                // is dropped. The rebuilt list can therefore be shorter than the
                                // stored one.
                                if (groupingItem != null)
                                {
                                    grouping.Items.Add(groupingItem);
                                }
                            }
                        }
                        else
                        {
                            // Unlike GridModels, an empty or null stored list gives an empty list
                            // here, so Items is never null after a rebuild.
                            grouping.Items = new List<GroupingItem>();
                        }
                        grouping.NameFormat = s.Grouping.NameFormat == null
                            ? new List<SClashesNameFormatItem>()
                            : new List<SClashesNameFormatItem>(s.Grouping.NameFormat);
                        isGroupingValid = true;
                    }
                    return grouping;
                }
            }

            /// <summary>
            /// Always starts from a fresh list, so an empty or null stored list gives an empty
            /// result. The list is cached until SetIgnoreRules or setBody.
            /// </summary>
            public List<ClashTestIgnoreRule> IgnoreRules
            {
                get
                {
                    if (!isIgnoreRulesValid)
                    {
                        ignoreRules = new List<ClashTestIgnoreRule>();
                        if (s.IgnoreRules?.Count > 0)
                        {
                            foreach (SClashTestIgnoreRule rule in s.IgnoreRules)
                            {
                                ClashTestIgnoreRule ignoreRule = new ClashTestIgnoreRule() { RuleType = rule.RuleType };
                                // Null or empty stored search-set lists leave the rule's lists at
                                // their defaults rather than creating empty lists.
                                if (rule.SearchSets?.Count > 0)
                                {
                                    ignoreRule.SearchSets = new List<SetRef>(rule.SearchSets.Count);
                                    foreach (SSearchSetRef setRef in rule.SearchSets)
                                    {
                                        ignoreRule.SearchSets.Add(new SetRef(setRef.GUID, setRef.path));
                                    }
                                }
                                if (rule.SearchSetsB?.Count > 0)
                                {
                                    ignoreRule.SearchSetsB = new List<SetRef>(rule.SearchSetsB.Count);
                                    foreach (SSearchSetRef setRef in rule.SearchSetsB)
                                    {
                                        ignoreRule.SearchSetsB.Add(new SetRef(setRef.GUID, setRef.path));
                                    }
                                }
                                if (rule.Condition != null)
                                {
                                    PropertyCondition condition = rule.Condition;
                                    // The condition is rebuilt as a new PropertyCondition with new
                                    // NameType wrappers for category and property, so the returned
                                    // rule does not hold the stored condition object. Value and
                                    // Test are passed through as they are.
                                    ignoreRule.Condition = new PropertyCondition(condition.Flags,
                                        new PropertyCondition.NameType(condition.Category),
                                        new PropertyCondition.NameType(condition.Property),
                                        condition.Value, condition.Test);
                                }
                                ignoreRules.Add(ignoreRule);
                            }
                        }
                        isIgnoreRulesValid = true;
                    }
                    return ignoreRules;
                }
            }
            #endregion

            #region setters
            /// <summary>
            /// B picks the target list: true writes SearchSetsB, false writes SearchSetsA. A null
            /// lst stores an empty list rather than null. For example, lst = null and B = false
            /// leaves s.SearchSetsA as a list of zero items.
            /// </summary>
            public ResultInfo SetSearchSets(bool B, List<SetRef> lst, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                List<SSearchSetRef> searchSets = new List<SSearchSetRef>();
                if (lst != null)
                {
                    foreach (SetRef setRef in lst)
                    {
                        searchSets.Add(new SSearchSetRef() { GUID = setRef.GUID, path = setRef.Path });
                    }
                }
                if (B)
                {
                    s.SearchSetsB = searchSets;
                }
                else
                {
                    s.SearchSetsA = searchSets;
                }
                // Search-set edits count as selection changes, which have their own state GUID
                // separate from rule and settings changes.
                registerSelectionChanges();
                // Without a flush, the checkChanges result (Ok) is returned and `changed` stays
                // set until saveChanges runs in the caller's transaction.
                return isFlushChanges ? flushChanges() : result;
            }

            /// <summary>
            /// Every rule setter below follows the same pattern: guard with checkChanges, overwrite
            /// one field of s.Rule, register a rule change, then flush if asked.
            /// </summary>
            public ResultInfo SetRuleIsCollideInFirstObject(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.IsCollideInFirstObject = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleIsCollideAsFirstObject(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.IsCollideAsFirstObject = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleTolerance(vim.Vector3 tolerance, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.Tolerance = tolerance;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            /// <summary>
            /// The only setter that uses the typed checkChanges, which also asks CanChangeCategory
            /// whether the current stored type may become testType at this revision version. The
            /// enum is stored as an int.
            /// </summary>
            public ResultInfo SetRuleTestType(TestTypeEnum testType, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges(testType);
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.TestType = (int)testType;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleNotCollideInSameModel(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.NotCollideInSameModel = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleNotCollideRooms(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.NotCollideRooms = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleNotCollideAreas(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.NotCollideAreas = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleNotCollideSpaces(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.NotCollideSpaces = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleNotCollideZones(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.NotCollideZones = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetRuleIgnoreDuplicates(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.IgnoreDublicates = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            /// <summary>
            /// The whole SurfaceType value replaces the stored one; nothing is combined with flags
            /// already set.
            /// </summary>
            public ResultInfo SetRuleSurfaceFlags(SurfaceType surfaceType, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.SurfaceType = surfaceType;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetTouchIsClash(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.TouchIsClash = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetUseVerticalDistance(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.UseVerticalDistance = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetCheckInside(bool @set, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.CheckInside = @set;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            /// <summary>
            /// The count is stored as given; no range check is made here.
            /// </summary>
            public ResultInfo SetRequiredObjectCount(int count, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.Rule.RequiredObjectCount = count;
                registerRuleChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetLevelModel(ClashesTestLevelModel model, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                // A present link turns IsUseThisSettings on and stores its scene-bind id. An
                // absent link resets linkIdNamed to default and turns the flag off, so LevelModel
                // then reads back a null link.
                if (model.LinkIdNamed.HasValue)
                {
                    s.LevelModel.IsUseThisSettings = true;
                    s.LevelModel.linkIdNamed = sceneBindUniqueIdByEntityId(model.LinkIdNamed.Value);
                }
                else
                {
                    s.LevelModel.linkIdNamed = default(SPermanentLinkIdNamed);
                    s.LevelModel.IsUseThisSettings = false;
                }
                s.LevelModel.IsUseLevelAboveClash = model.IsUseLevelAboveClash;
                // Clearing the flag makes the next LevelModel read rebuild through
                // entityIdBySceneBindUniqueId instead of returning the previous object.
                isLevelModelValid = false;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetGridModels(ClashesTestGridModels models, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                // A null or empty list is stored as null, which GridModels reads back as null.
                if (models.LinkIdNameds?.Count > 0)
                {
                    s.GridModels.linkIdNameds = new List<SPermanentLinkIdNamed>(models.LinkIdNameds.Count);
                    foreach (EntityIdNamed link in models.LinkIdNameds)
                    {
                        s.GridModels.linkIdNameds.Add(sceneBindUniqueIdByEntityId(link));
                    }
                }
                else
                {
                    s.GridModels.linkIdNameds = null;
                }
                s.GridModels.IsStoreGridIntersectionsInProximity = models.IsStoreGridIntersectionsInProximity;
                s.GridModels.ProximityOfGridIntersections = models.ProximityOfGridIntersections;
                isGridModelsValid = false;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetClashNaming(SClashesTestClashNaming clashNaming, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.ClashNaming = clashNaming;
                // NameFormat gets its own copy, and an empty list is stored as null. ClashNaming
                // turns null back into an empty list, so setting [] reads back as [].
                s.ClashNaming.NameFormat = clashNaming.NameFormat?.Count > 0
                    ? new List<SClashesNameFormatItem>(clashNaming.NameFormat)
                    : null;
                isClashNamingValid = false;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetClashMetadata(SClashesTestClashMetadata clashMetadata, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                // The value is stored as given, and the uncached ClashMetadata property returns it
                // directly.
                s.ClashMetadata = clashMetadata;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetIssueAutomation(SClashesTestIssueAutomation issueAutomation, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.IssueAutomation = issueAutomation;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            /// <summary>
            /// Replaces only LocationFilters inside s.IssueAutomation.AdvancedAutomationData and
            /// leaves the rest of the stored automation untouched. The container is created first
            /// if it is missing.
            /// </summary>
            public ResultInfo SetLocationFiltersAutomation(SClashesTestIssueAutomation issueAutomation, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                if (s.IssueAutomation.AdvancedAutomationData == null)
                {
                    s.IssueAutomation.AdvancedAutomationData = new SAdvancedAutomationData();
                }
                // If the incoming value has no AdvancedAutomationData, the stored filters become
                // null.
                s.IssueAutomation.AdvancedAutomationData.LocationFilters = issueAutomation.AdvancedAutomationData?.LocationFilters;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetIssueViewSettings(SClashesTestIssueViewSettings issueViewSettings, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                s.IssueViewSettings = issueViewSettings;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            public ResultInfo SetGrouping(ClashesGrouping grouping, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                // Items are turned back into their stored form; a null or empty Items list is
                // stored as null, and Grouping later reads that back as an empty list.
                if (grouping.Items?.Count > 0)
                {
                    s.Grouping.Items = new List<SClashesTestGrouping.Item>(grouping.Items.Count);
                    foreach (GroupingItem groupingItem in grouping.Items)
                    {
                        // Each item starts from default, so types without a payload store only
                        // their Type, with every payload field left at its default.
                        SClashesTestGrouping.Item item = default(SClashesTestGrouping.Item);
                        item.Type = (int)groupingItem.type;
                        // For the four payload types, the object must be the matching subclass.
                        // Otherwise the `as` cast yields null and reading the payload throws
                        // NullReferenceException. Items built by the Grouping getter always meet
                        // this.
                        switch (groupingItem.type)
                        {
                            case SClashesTestGrouping.TypeEnum.Selection:
                                item.Selection = (groupingItem as GroupingBySelection).Selection;
                                break;
                            case SClashesTestGrouping.TypeEnum.Proximity:
                                item.Proximity = (groupingItem as GroupingByProximity).Proximity;
                                break;
                            case SClashesTestGrouping.TypeEnum.ChainedProximity:
                                item.ChainedProximity = (groupingItem as GroupingByChainedProximity).ChainedProximity;
                                break;
                            case SClashesTestGrouping.TypeEnum.Property:
                                item.Property = (groupingItem as GroupingByProperty).Property;
                                break;
                        }
                        s.Grouping.Items.Add(item);
                    }
                }
                else
                {
                    s.Grouping.Items = null;
                }
                s.Grouping.NameFormat = grouping.NameFormat?.Count > 0
                    ? new List<SClashesNameFormatItem>(grouping.NameFormat)
                    : null;
                isGroupingValid = false;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }

            /// <summary>
            /// Mirrors the IgnoreRules getter in reverse. Each search-set reference becomes an
            /// SSearchSetRef, the condition is rebuilt as a new object, and an empty or null input
            /// list is stored as null.
            /// </summary>
            public ResultInfo SetIgnoreRules(List<ClashTestIgnoreRule> listIgnoreRules, bool isFlushChanges = true)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                if (listIgnoreRules?.Count > 0)
                {
                    s.IgnoreRules = new List<SClashTestIgnoreRule>(listIgnoreRules.Count);
                    foreach (ClashTestIgnoreRule ignoreRule in listIgnoreRules)
                    {
                        SClashTestIgnoreRule rule = new SClashTestIgnoreRule() { RuleType = ignoreRule.RuleType };
                        if (ignoreRule.SearchSets?.Count > 0)
                        {
                            rule.SearchSets = new List<SSearchSetRef>(ignoreRule.SearchSets.Count);
                            foreach (SetRef setRef in ignoreRule.SearchSets)
                            {
                                rule.SearchSets.Add(new SSearchSetRef() { GUID = setRef.GUID, path = setRef.Path });
                            }
                        }
                        if (ignoreRule.SearchSetsB?.Count > 0)
                        {
                            rule.SearchSetsB = new List<SSearchSetRef>(ignoreRule.SearchSetsB.Count);
                            foreach (SetRef setRef in ignoreRule.SearchSetsB)
                            {
                                rule.SearchSetsB.Add(new SSearchSetRef() { GUID = setRef.GUID, path = setRef.Path });
                            }
                        }
                        if (ignoreRule.Condition != null)
                        {
                            PropertyCondition condition = ignoreRule.Condition;
                            rule.Condition = new PropertyCondition(condition.Flags,
                                new PropertyCondition.NameType(condition.Category),
                                new PropertyCondition.NameType(condition.Property),
                                condition.Value, condition.Test);
                        }
                        s.IgnoreRules.Add(rule);
                    }
                }
                else
                {
                    s.IgnoreRules = null;
                }
                isIgnoreRulesValid = false;
                registerSettingsChanges();
                return isFlushChanges ? flushChanges() : result;
            }
            #endregion

            #region IClashesTestCustomization
            public bool IsRO => s.IsRO;
            public Guid GUID => s.GUID;
            /// <summary>
            /// Set by setRevisionStartState. The register methods, the typed checkChanges and
            /// flushChanges' first-change logic all read it without a null check, so it must be set
            /// before any setter runs.
            /// </summary>
            public ClashesTestRevision revision { get; private set; }

            /// <summary>
            /// Checks are made in order: a read-only test is refused first, then a revision whose
            /// Version is above 2. For example, Version 3 gives VersionMismatch and Version 2 gives
            /// Ok; a null revision skips the version check.
            /// </summary>
            private ResultInfo checkChanges()
            {
                if (IsRO)
                {
                    return new ResultInfo(amazon.lib.Result.AccessDenied, "Disabled change R/O test", null);
                }
                if (revision?.Version > 2)
                {
                    return new ResultInfo(amazon.lib.Result.VersionMismatch, "This clash test has been modified in a newer Evvirel version", null);
                }
                return ResultInfo.Ok;
            }

            private ResultInfo checkChanges(TestTypeEnum testType)
            {
                ResultInfo result = checkChanges();
                if (!result.IsOk)
                {
                    return result;
                }
                // Passes the revision version, the type currently stored in s.Rule.TestType and
                // the requested type; any refusal stops SetRuleTestType before it writes anything.
                if (!CanChangeCategory(revision.Version, (TestTypeEnum)s.Rule.TestType, testType))
                {
                    return new ResultInfo(amazon.lib.Result.NotAllowed, "This clash test has been modified for change ctegory", null);
                }
                return ResultInfo.Ok;
            }

            private void registerSelectionChanges()
            {
                // isFirstChange is true while the revision's selection state still equals the
                // baseline captured by setRevisionStartState, meaning no selection edit has been
                // recorded since then.
                bool isFirstChange = startCustomizationSelectionState == revision.CustomizationSelectionState;
                if (isFirstChange)
                {
                    // On the first selection edit, both the selection GUID and the overall
                    // customization GUID get new values, and the revision version is recomputed
                    // from the category of the current test type.
                    revision.internal_body.CustomizationSelectionState_GUID = Guid.NewGuid();
                    revision.internal_body.CustomizationState_GUID = Guid.NewGuid();
                    revision.internal_body.Version = VersionByCategory(GetCategory((TestTypeEnum)revision.customization.Rule.TestType));
                }
                registerChanges(isFirstChange);
            }

            private void registerRuleChanges()
            {
                // Same first-change test as selection edits, against the rule-state baseline; a
                // rule edit also renews the overall customization GUID.
                bool isFirstChange = startCustomizationRuleState == revision.CustomizationRuleState;
                if (isFirstChange)
                {
                    revision.internal_body.CustomizationRuleState_GUID = Guid.NewGuid();
                    revision.internal_body.CustomizationState_GUID = Guid.NewGuid();
                    revision.internal_body.Version = VersionByCategory(GetCategory((TestTypeEnum)revision.customization.Rule.TestType));
                }
                registerChanges(isFirstChange);
            }

            private void registerSettingsChanges()
            {
                // Settings edits renew only the overall customization GUID, not the selection or
                // rule GUIDs.
                bool isFirstChange = startCustomizationState == revision.CustomizationState;
                if (isFirstChange)
                {
                    revision.internal_body.CustomizationState_GUID = Guid.NewGuid();
                    revision.internal_body.Version = VersionByCategory(GetCategory((TestTypeEnum)revision.customization.Rule.TestType));
                }
                registerChanges(isFirstChange);
            }

            /// <summary>
            /// `changed` marks `s` for writing; revision_changed is set only when a register method
            /// minted new GUIDs, so saveChanges writes the revision body only then.
            /// </summary>
            private void registerChanges(bool updateRevision)
            {
                changed = true;
                if (updateRevision)
                {
                    revision_changed = true;
                }
            }

            private ResultInfo flushChanges()
            {
                // saveChanges runs inside a cache transaction. The lambda returns Ok even when
                // saveChanges returns false, so the returned result comes from the transaction,
                // not from whether a row was written.
                return Instance.cache.try_transaction_commit((SQLiteConnection dbc) =>
                {
                    saveChanges(dbc);
                    return ResultInfo.Ok;
                }, false);
            }

            /// <summary>
            /// Returns false when nothing changed since the last save, or when db_id is 0; in that
            /// case no update is issued.
            /// </summary>
            public bool saveChanges(SQLiteConnection dbc)
            {
                if (!changed)
                {
                    return false;
                }
                bool saved = true;
                if (s.db_id != 0L)
                {
                    // The customization row is always written here; the revision row is written
                    // too only if a state GUID was renewed.
                    Instance.cache.Update(ref s);
                    if (revision_changed)
                    {
                        Instance.cache.Update(ref revision.internal_body);
                    }
                }
                else
                {
                    saved = false;
                }
                // Both flags are cleared on every path past the first check, including the db_id 0
                // path. A later call returns false until another setter marks a change.
                changed = false;
                revision_changed = false;
                return saved;
            }

            /// <summary>
            /// Captures the three state GUIDs as the baseline that the register methods compare
            /// against. Call it again after a save if later edits should renew the GUIDs again.
            /// </summary>
            public void setRevisionStartState(ClashesTestRevision rev)
            {
                revision = rev;
                startCustomizationState = rev.CustomizationState;
                startCustomizationSelectionState = rev.CustomizationSelectionState;
                startCustomizationRuleState = rev.CustomizationRuleState;
            }

            public SClashesTestCustomization body => s;
            /// <summary>
            /// Writes through this reference change `s` without clearing any validity flag, so
            /// cached models keep their old values until setBody or a setter clears them.
            /// </summary>
            public ref SClashesTestCustomization internal_body => ref s;

            /// <summary>
            /// Returns a copy of the body with every search-set reference passed through
            /// Marker.api.SearchSets.Refresh: lists A and B, each advanced-automation condition,
            /// and both lists of each ignore rule.
            /// </summary>
            public SClashesTestCustomization RefreshedBody()
            {
                SClashesTestCustomization refreshed = body;
                MarkerAPI.SearchSetsAPI searchSets = Marker.api.SearchSets;
                refreshed.SearchSetsA = searchSets.Refresh(refreshed.SearchSetsA);
                refreshed.SearchSetsB = searchSets.Refresh(refreshed.SearchSetsB);
                // automationRules and IgnoreRules are the same list objects that `s` holds, so the
                // element write-backs below also change the lists stored in `s`.
                var automationRules = refreshed.IssueAutomation.AdvancedAutomationData?.AdvancedAutomationRules;
                if (automationRules != null)
                {
                    for (int i = 0; i < automationRules.Count; i++)
                    {
                        // Each element is read into a local, updated, and then assigned back to
                        // its index, so the refreshed value is what the list keeps.
                        SAdvancedAutomationRule rule = automationRules[i];
                        if (rule.Conditions != null)
                        {
                            for (int j = 0; j < rule.Conditions.Count; j++)
                            {
                                SAdvancedAutomationCondition condition = rule.Conditions[j];
                                condition.SearchSets = searchSets.Refresh(condition.SearchSets);
                                rule.Conditions[j] = condition;
                            }
                        }
                        automationRules[i] = rule;
                    }
                }
                if (refreshed.IgnoreRules != null)
                {
                    for (int i = 0; i < refreshed.IgnoreRules.Count; i++)
                    {
                        SClashTestIgnoreRule rule = refreshed.IgnoreRules[i];
                        rule.SearchSets = searchSets.Refresh(rule.SearchSets);
                        rule.SearchSetsB = searchSets.Refresh(rule.SearchSetsB);
                        refreshed.IgnoreRules[i] = rule;
                    }
                }
                return refreshed;
            }

            public void setBody(SClashesTestCustomization s)
            {
                // Replacing the record clears all five validity flags, so each cached model is
                // rebuilt from the new record on its next read.
                this.s = s;
                isLevelModelValid = false;
                isGridModelsValid = false;
                isClashNamingValid = false;
                isGroupingValid = false;
                isIgnoreRulesValid = false;
            }

            public void onSceneLoaded()
            {
                // Only the level and grid models translate scene-bind ids, so only their caches
                // depend on which scene is loaded.
                isLevelModelValid = false;
                isGridModelsValid = false;
            }
            #endregion

            public ClashesTestCustomization(SClashesTestCustomization s)
            {
                // The revision stays null until setRevisionStartState is called.
                setBody(s);
            }
        }
        #endregion
    }
}
