/*
 * Serves the scene tree model's CAD lookups and runs a clash test between two selected sets. The
 * lookups route an entity ID to its owning CAD factory through TryGetFactory and return identity,
 * default or Empty values with false when no CAD factory owns it. RunClashesTestAsync builds and
 * validates a pair rule, then on a pool thread fills set A into slot 0 and set B into slot 1 of
 * each instance's clashesData. It then applies exclusion and ignore rules and runs RunClash for
 * each A×B instance pair that passes the bounding-box filter. The current selection is reused as a
 * scratch buffer by every preparation step, so the selection, snapshot and exclusion calls must
 * stay in their shown order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Evvirel.Clashes;
using UnityEngine;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using ArrayStates = ralveto.Project.Props5.ArrayStates;
using static ralveto.Utils;
using vim;
using project;
using static ralveto.Project.Props5.Search;
using project.settings;
using ralveto;

public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        public List<ralveto.Project.Props5.IEntitiesFactory> entitiesFactories;

        private int selectionCount;
        private bool selectionCountValid;
        private int postSelectionCount;
        private bool postSelectionCountValid;
        
        private volatile bool busy;
        private long busy_count;
        
        private bool _smartSelectionChanged;
        private long _smartSelectionChangedCounter;
        
        private SmartSelectionRW smartSelection;        
        
        private long cur_markerSearchSetStateRevision;

        private int cur_revision_combined;
        private int cur_UserPropsModifyCounter;
        private int cur_UserPropValuesModifyCounter;
        private int batchModeCounter;
        
        /// <summary>
        /// Gives the entity factory parent of the CAD part behind a render object; a non-ObjRender
        /// object, an unknown ObjId or a missing dbc all give EntityID.Empty.
        /// </summary>
        public EntityID InstanceCadPartEntityIDbyObj(Obj obj)
        {
            return (obj is ObjRender objRender && 
                    THIS.GetObjRegularAccess(objRender.ObjId, out var objRegularAccess))
                ? objRegularAccess.instanceCadPart.dbc?.entityFactoryParent ?? EntityID.Empty
                : EntityID.Empty;
        }

        /// <summary>
        /// Only an EntitiesFactoryCad can answer; for any other owner, or none, the matrix is
        /// default and the result is false.
        /// </summary>
        public bool GetInstanceCadPartMatrix(EntityID instId, out Matrix4x4 matrix)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad item4)
                return item4.GetInstanceCadPartMatrix(instId, out matrix);

            matrix = default;
            return false;
        }

        /// <summary>
        /// On a miss the transform is identity rather than default, so a caller that ignores the
        /// false result still gets a neutral transform; virt is passed through unchanged.
        /// </summary>
        public bool GetInstanceCadPartTransform(EntityID instId, out vim.Transform_d transform, bool virt = true)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad item4)
                return item4.GetInstanceCadPartTransform(instId, out transform, virt);

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }

        public bool GetInstanceCadPartUserTransform(EntityID instId, out vim.Transform_d transform, bool virt = true)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad item4)
                return item4.GetInstanceCadPartUserTransform(instId, out transform, virt);

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }

        /// <summary>
        /// Reads the CAD model's own matrix rather than a part's, and also fails when the factory
        /// has no cad loaded.
        /// </summary>
        public bool GetCadModelMatrix(EntityID instId, out vim.Transform_d transform)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad item4 && item4.cad is not null)
            {
                transform = item4.cad.model_matrix_d;
                return true;
            }
            else
            {
                transform = vim.Transform_d.CreateIdentity();
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the entity is not owned by a CAD factory.
        /// </summary>
        public long GetCadHostAppId(EntityID entityId)
        {
            return (TryGetFactory(entityId) is EntitiesFactoryCad item4) ? item4.cad_HostAppId : 0L;
        }

        public bool Find(EntityID entityId, out ralveto.Project.PermanentInstanceCadPartId permanentId)
        {
            if (TryGetFactory(entityId) is EntitiesFactoryCad item4)
                return item4.Find(entityId, out permanentId);

            permanentId = default;
            return false;
        }

        /// <summary>
        /// Tries the sceneBindUniqueId map first when that id is non-zero, then the factory whose
        /// cad_hash_uuid equals cad_id, and scans every factory only when cad_id is zero or matches
        /// no factory; if a matching factory is found but cannot resolve the id, no scan follows
        /// and the result is false.
        /// </summary>
        public bool Find(PermanentInstanceCadPartId permanentId, out EntityID entityId)
        {
            if (permanentId.sceneBindUniqueId != 0L && mapSceneBindUniqueId2Head.TryGetValue(permanentId.sceneBindUniqueId, out entityId))
            {
                return true;
            }

            // When cad_id and instance_cad_part_id are both zero there is nothing left to search
            // by.
            if (permanentId.cad_id != 0 || permanentId.instance_cad_part_id != 0)
            {
                var item4 = ((permanentId.cad_id != 0)
                    ? items.FirstOrDefault((EntitiesFactoryCad t) => t.cad_hash_uuid == permanentId.cad_id)
                    : null);

                if (item4 is not null)
                {
                    if (item4.Find(permanentId, out entityId))
                    {
                        return true;
                    }
                }
                else
                {
                    foreach (EntitiesFactoryCad item in items)
                    {
                        if (item.Find(permanentId, out entityId))
                        {
                            return true;
                        }
                    }
                }
            }

            entityId = EntityID.Empty;
            return false;
        }
        
        /// <summary>
        /// Heads are created one by one so that list[i] belongs to items[i], and only then filled
        /// in parallel; each parallel task writes only its own element, and items must not change
        /// while this runs.
        /// </summary>
        public List<ICadHeadsData> FillCadsHeadsData()
        {
            var list = new List<ICadHeadsData>();
            items.ForEach(item => list.Add(item.CreateCadHeadsData()));
            Parallel.For(0, items.Count, i => items[i].FillCadHeadsData(list[i]));
            return list;
        }

        /// <summary>
        /// One search set becomes a direct reference condition; several become a token set of the
        /// form (s1 OR s2 OR s3), for example LeftBracket, C1, OR, C2, OR, C3, RightBracket for
        /// three sets. A null or empty list logs, leaves condition null and returns
        /// UnexpectedError.
        /// </summary>
        private TreeModelResult makeCondition4ClashesTest(List<SSearchSetRef> SearchSets, out SetCondition condition)
        {
            condition = null;
            if (SearchSets == null || SearchSets.Count == 0)
            {
                Log.Write("makeCondition4ClashesTest: conditions is empty");
                return TreeModelResult.UnexpectedError;
            }

            if (SearchSets.Count == 1)
            {
                var item4 = SearchSets[0];
                var setRef = new SetRef(item4.GUID, item4.path);
                condition = new SetCondition(setRef, null);
            }
            else
            {
                var tokens = new List<Set.Token>();
                tokens.Add(new Set.Token(Set.TokenEnum.LeftBracket));
                // The flag suppresses OR before the first condition so the operators sit only
                // between conditions.
                var flag = true;
                foreach (var SearchSet in SearchSets)
                {
                    if (flag)
                        flag = false;
                    else
                        tokens.Add(new Set.Token(Set.TokenEnum.OR));

                    tokens.Add(new Set.Token(Set.TokenEnum.Condition, 
                            new SetCondition(new SetRef(SearchSet.GUID, SearchSet.path), null)));
                }

                tokens.Add(new Set.Token(Set.TokenEnum.RightBracket));

                var tSet = new Set(false, Set.ResolutionEnum.Any, tokens);
                condition = new SetCondition(null, tSet);
            }

            return TreeModelResult.OK;
        }

        /// <summary>
        /// Copies the current selection into slot indx of each instance's clashesData, with 0 used
        /// for set A and 1 for set B. Hierarchy states are rebuilt first because the selection has
        /// just changed. Regular parts copy the per-item states and bump the revision, point clouds
        /// record through FillSelected, and instances whose TryInitClashesData returns false are
        /// skipped.
        /// </summary>
        private void fillSelected4ClashesTest(int indx)
        {
            InvalidSelectedStatesInInHierarchy();
            MakeSelectedStatesInInHierarchy();
            foreach (var instance in GetInstancesCadPartRegular())
            {
                if (instance.TryInitClashesData())
                {
                    instance.clashesData.selectedItemsForTest[indx].Set(instance.dbc.IsSelectedStatesInHierarchy);
                    instance.clashesData.selectedItemsForTest[indx].IncRevision();
                }
            }

            foreach (var instance in GetInstancesCadPartPC())
            {
                if(instance.TryInitClashesData())
                    instance.clashesData.FillSelected(indx);
            }
        }

        /// <summary>
        /// Replaces the selection with the condition's result, so the A and B snapshots must
        /// already be taken. It then combines the new hierarchy states into slot 0 and/or slot 1
        /// with AND_XOR and bumps each revision; instances without clashesData are left untouched.
        /// </summary>
        private async Task<TreeModelResult> excludeSelected4ClashesTest(Search.Condition condition, bool A = true, bool B = true)
        {
            var result = await ChangeSelection(condition);
            if (result != TreeModelResult.OK)
                return result;

            InvalidSelectedStatesInInHierarchy();
            MakeSelectedStatesInInHierarchy();
            foreach (var instance in GetInstancesCadPartRegular())
            {
                if (instance.clashesData is not null)
                {
                    var states = instance.clashesData.selectedItemsForTest;
                    if (A)
                    {
                        states[0].AND_XOR(instance.dbc.IsSelectedStatesInHierarchy);
                        states[0].IncRevision();
                    }

                    if (B)
                    {
                        states[1].AND_XOR(instance.dbc.IsSelectedStatesInHierarchy);
                        states[1].IncRevision();
                    }
                }
            }

            return TreeModelResult.OK;
        }

        /// <summary>
        /// Counts instances with at least one item set in slot indx and the total of those items; a
        /// selected point cloud counts as one model and one object.
        /// </summary>
        private (int modelsCount, int objCount) countSelected4ClashesTest(int indx)
        {
            var modelsCount = 0;
            var objCount = 0;

            foreach (var instance in GetInstancesCadPartRegular())
            {
                if (instance.clashesData is not null)
                {
                    var count = instance.clashesData.selectedItemsForTest[indx].CachedCountSetted;
                    if (count > 0)
                    {
                        modelsCount++;
                        objCount += count;
                    }
                }
            }

            foreach (var inst in THIS.instanceCadParts)
            {
                if (inst is InstanceCadPartPointCloud instance && instance.clashesData is not null
                    && instance.clashesData.selectedForTest[indx])
                {
                    modelsCount++;
                    objCount++;
                }
            }

            return (modelsCount, objCount);
        }

        /// <summary>
        /// Clears the selection, selects and snapshots A, then selects and snapshots B, then
        /// applies area, room, space and zone exclusions and the ignore rules of types 0 to 2. Any
        /// non-OK result stops the sequence at once.
        /// </summary>
        private async Task<TreeModelResult> prepareSelection4ClashesTest(SClashesTestCustomization sCustom)
        {
            using var sw = new LogStopwatch("prepareSelection4ClashesTest", null, true);
            var result = TreeModelResult.UnexpectedError;
            unSelectedAll();
            result = makeCondition4ClashesTest(sCustom.SearchSetsA, out var condition);
            if (result != TreeModelResult.OK)
                return result;
            
            result = await ChangeSelection(condition);
            if (result != TreeModelResult.OK)
                return result;
            fillSelected4ClashesTest(0);
            
            result = makeCondition4ClashesTest(sCustom.SearchSetsB, out condition);
            if (result != TreeModelResult.OK)
                return result;
            
            result = await ChangeSelection(condition);
            if (result != TreeModelResult.OK)
                return result;
            fillSelected4ClashesTest(1);

            {
                var rule = sCustom.Rule;
                if (rule.NotCollideAreas)
                {
                    result = await excludeSelected4ClashesTest(GetRoomOrAreaSearchCondition(SpatialType.Areas), true,
                        true);
                    if (result != TreeModelResult.OK)
                        return result;
                }

                if (rule.NotCollideRooms)
                {
                    result = await excludeSelected4ClashesTest(GetRoomOrAreaSearchCondition(SpatialType.Rooms), true,
                        true);
                    if (result != TreeModelResult.OK)
                        return result;
                }

                if (rule.NotCollideSpaces)
                {
                    result = await excludeSelected4ClashesTest(GetRoomOrAreaSearchCondition(SpatialType.Spaces), true,
                        true);
                    if (result != TreeModelResult.OK)
                        return result;
                }

                // Zone exclusion runs only when a zones search set exists, and only UserCancel
                // aborts here; any other failure is dropped and result reset to OK.
                if (rule.NotCollideZones)
                {
                    var setRef = VisualTabModelImpl.Instance.Zones.SearchSetRef;
                    if (setRef is not null)
                    {
                        result = await excludeSelected4ClashesTest(new SetCondition(setRef, null), true, true);
                        if (result == TreeModelResult.UserCancel)
                            return result;
                        result = TreeModelResult.OK;
                    }
                }

                if (sCustom.IgnoreRules?.Count > 0)
                {
                    foreach (var srule in sCustom.IgnoreRules)
                    {
                        var isByTypeExclusionA = false;
                        var isByTypeExclusionB = false;
                        // Type 0 excludes from both slots, 1 only from A and 2 only from B; other
                        // rule types set neither flag and are handled by the ignore-rule
                        // preparation methods below.
                        switch (srule.RuleType)
                        {
                            case 0: //excludeFromBoth:
                                isByTypeExclusionA = isByTypeExclusionB = true;
                                break;
                            case 1: //excludeFromA:
                                isByTypeExclusionA = true;
                                break;
                            case 2: //excludeFromB:
                                isByTypeExclusionB = true;
                                break;
                        }

                        if (isByTypeExclusionA || isByTypeExclusionB)
                        {
                            // A rule of types 0 to 2 without search sets is skipped without error.
                            if (srule.SearchSets?.Count > 0)
                            {
                                result = makeCondition4ClashesTest(srule.SearchSets, out var condition5);
                                if (result != TreeModelResult.OK)
                                    return result;
                                result = await excludeSelected4ClashesTest(condition5, isByTypeExclusionA,
                                    isByTypeExclusionB);
                                if (result != TreeModelResult.OK)
                                    return result;
                            }
                        }
                    }
                }

                // Every failing step has already returned, so this returns OK.
                return result;
            }
        }

        /// <summary>
        /// Selects by the given search sets and appends one new state array, sized to the hierarchy
        /// state count and filled from the current selection, to bothIgnore of each regular
        /// instance that has clashesData and for which IsExistSelected is true.
        /// </summary>
        private async Task<TreeModelResult> setIgnoreBothSearchSet4ClashesTest(List<SSearchSetRef> SearchSets)
        {
            TreeModelResult result;
            result = makeCondition4ClashesTest(SearchSets, out var condition);
            if (result != TreeModelResult.OK)
                return result;
            
            result = await ChangeSelection(condition);
            if (result != TreeModelResult.OK)
                return result;
            InvalidSelectedStatesInInHierarchy();
            MakeSelectedStatesInInHierarchy();
            foreach (var instance in GetInstancesCadPartRegular())
            {
                if (instance.clashesData?.IsExistSelected() ?? false)
                {
                    var clashesData = instance.clashesData;
                    // bothIgnore is created lazily, on the first set appended to that instance.
                    if (clashesData.bothIgnore is null)
                        clashesData.bothIgnore = new List<ArrayStates>();
                    var state = new ArrayStates(instance.dbc.IsSelectedStatesInHierarchy.Count);
                    state.Set(instance.dbc.IsSelectedStatesInHierarchy);
                    clashesData.bothIgnore.Add(state);
                }
            }

            return TreeModelResult.OK;
        }

        /// <summary>
        /// Type 4 rules use one search set for both sides, so indxA equals indxB; type 5 rules add
        /// one set for A and one for B with consecutive indices. Rule types [4, 5] therefore give
        /// (0,0) and (1,2). The list stays null when no rule of type 4 or 5 is present.
        /// </summary>
        private async Task<(TreeModelResult result, List<ClashesBothSearchSetIgnoreRule> rules)> prepareBothSearchSetIgnoreRules4ClashesTest(
            SClashesTestCustomization sCustom)
        {
            List<ClashesBothSearchSetIgnoreRule> rules = null;
            if (sCustom.IgnoreRules?.Count > 0)
            {
                int indx = 0;
                foreach (SClashTestIgnoreRule srule in sCustom.IgnoreRules)
                {
                    if (srule.RuleType == 4 || srule.RuleType == 5)
                    {
                        if (rules == null)
                            rules = new List<ClashesBothSearchSetIgnoreRule>();
                        ClashesBothSearchSetIgnoreRule rule;
                        rule= new ClashesBothSearchSetIgnoreRule();
                        switch (srule.RuleType)
                        {
                            case 4:
                                var result1 = await setIgnoreBothSearchSet4ClashesTest(srule.SearchSets);
                                if (result1 != TreeModelResult.OK)
                                    return (result1, null);
                                rule.indxA = rule.indxB = indx++;
                                break;
                            case 5:
                                var result2 = await setIgnoreBothSearchSet4ClashesTest(srule.SearchSets);
                                if (result2 != TreeModelResult.OK)
                                    return (result2, null);
                                rule.indxA = indx++;
                                var result3 = await setIgnoreBothSearchSet4ClashesTest(srule.SearchSetsB);
                                if (result3 != TreeModelResult.OK)
                                    return (result3, null);
                                rule.indxB = indx++;
                                break;
                        }

                        rules.Add(rule);
                    }
                }
            }

            return (TreeModelResult.OK, rules);
        }

        /// <summary>
        /// Type 3 rules ignore by property condition. When the user props return a quick attribute
        /// the rule stores it in userAttrib. Otherwise every regular instance prepares its states
        /// for that attribute in parallel and the rule takes the next index. Three type 3 rules
        /// where only the first has a quick attribute get indices default, 0 and 1. A missing
        /// condition fails with UnexpectedError.
        /// </summary>
        private (TreeModelResult result, List<ClashesBothPropertyIgnoreRule> rules) prepareBothPropertyIgnoreRules4ClashesTest(SClashesTestCustomization sCustom)
        {
            List<ClashesBothPropertyIgnoreRule> rules = null;
            if (sCustom.IgnoreRules?.Count > 0)
            {
                int indx = 0;
                foreach (SClashTestIgnoreRule srule in sCustom.IgnoreRules)
                {
                    if (srule.RuleType == 3)
                    {
                        if (srule.Condition == null)
                        {
                            Log.Write("prepareBothPropertyIgnoreRules4ClashesTest: conditions is empty");
                            return (TreeModelResult.UnexpectedError, null);
                        }

                        // Flags and attribute are read once so that the parallel lambda below uses
                        // the same values for every instance.
                        var acc = new {
                            flags = srule.Condition.Flags,
                            base_attrib = srule.Condition.GetAttrib()
                        };
                        if (rules == null)
                            rules = new List<ClashesBothPropertyIgnoreRule>();
                        ClashesBothPropertyIgnoreRule rule;
                        rule = new ClashesBothPropertyIgnoreRule();
                        var rBAttribs = new List<AttribBase>() { acc.base_attrib };
                        THIS.project.UserProps.GetQuickAttribs(rBAttribs, (AttribBase.FlagsEnum)acc.flags, out var outAttribs);
                        if (outAttribs?.Count > 0)
                            rule.userAttrib = outAttribs[0];
                        else
                        {
                            Parallel.ForEach (GetInstancesCadPartRegular(),
                                new Action<InstanceCadPartRegular>((instance) =>
                                {
                                    instance.PrepareClashClashGetIsSelectedStates(acc.base_attrib, acc.flags);
                                }));
                            rule.indx = indx++;
                        }

                        rules.Add(rule);
                    }
                }
            }

            return (TreeModelResult.OK, rules);
        }

        /// <summary>
        /// Runs the whole clash test and reports found pairs through accum. The result is
        /// UserCancel on cancellation, UnexpectedError on any other exception, and otherwise the
        /// first non-OK step result or OK.
        /// </summary>
        public async Task<TreeModelResult> RunClashesTestAsync(
            TreeModelCancelToken token,
            SClashesTestCustomization sCustom, ClashesAPI.ProgressData progress, Action CheckingAndRestoringObjectIDsAction,
            Func<ClashesPair, bool> accum)
        {
            GlobalConfig.ResetLogFlags();
            ClashesPairRules rule;
            {
                // Tolerance is copied component by component into a Unity vector; the point cloud
                // limits come from the global settings, not from sCustom.
                rule = new ClashesPairRules()
                {
                    IsCollideAsFirstObject = sCustom.Rule.IsCollideAsFirstObject,
                    IsCollideInFirstObject = sCustom.Rule.IsCollideInFirstObject,
                    Tolerance = new UnityEngine.Vector3(sCustom.Rule.Tolerance.x, sCustom.Rule.Tolerance.y,
                        sCustom.Rule.Tolerance.z),
                    TestType = sCustom.Rule.TestType,
                    optTestTypeFlags = (TestRuleFlags)sCustom.Rule.testRuleOptions,
                    NotCollideInSameModel = sCustom.Rule.NotCollideInSameModel,
                    RequireNumObjects = sCustom.Rule.RequiredObjectCount,
                    MaxCollectCloudContacts = GlobalConfig.SettingsInstance.CD_MaxCollectCloudContacts,
                    MaxPointCloudSubClashes = GlobalConfig.SettingsInstance.CD_MaxPointCloudSubClashes,
                };
                Log.Write(string.Format("rule: {0}", rule));
                // The rule is logged again only when isValid is true; only tsResult decides
                // whether the test goes on.
                var (isValid, tsResult) = rule.Validate();
                if (isValid)
                {
                    Log.Write($"after validation:");
                    Log.Write($"rule: {rule}");
                }

                if (tsResult != TreeModelResult.OK)
                    return tsResult;
            }
            var allowedMaxDist = SClashesTestRule.IsRequiredObject(rule.TestType);
            var isRequiredAllPartTest = rule.CheckInside || rule.RequireAllPartsTest;
            // request_start, the batch guard and clashDetectInit are paired with request_end,
            // PopStepScale and batch.Dispose, which run after the background task completes.
            request_start(token, 0);
            var batch = new BatchModeGuard(this, false);
            THIS.clashDetectInit();
            var progressPushed = false;

            // All preparation and clashing run on the thread pool; throwIfCancel raises
            // CancelException, which the catch below maps to UserCancel.
            var testResult = await Task.Run(async () =>
            {
                var result = TreeModelResult.UnexpectedError;
                try
                {
                    // Blocks this pool thread until sets A and B and the exclusions are ready.
                    result = prepareSelection4ClashesTest(sCustom).Result;
                    if (result != TreeModelResult.OK)
                        return result;
                    progress.UpdateTimeStat();
                    progress.stats.SearchingSelection += progress.SearchingSelection;
                    // Tells the code after the task to pop the step scale once the run ends.
                    progressPushed = true;
                    token.throwIfCancel();
                    progress.clashing.PushStepScale(progress.SearchingSelection);
                    var uiProgressData = new ProgressData();
                    uiProgressData.Index = new List<int>(new[] { 0, 0, 100, 98 });
                    result = await request_perform(uiProgressData);
                    if (result != TreeModelResult.OK)
                        return result;

                    // Per-set counts are computed only for diagnostic logging at level 2 or
                    // higher.
                    if (GlobalConfig.logClashTest >= 2)
                    {
                        var b = countSelected4ClashesTest(0);
                        Log.Write($"selected:A: objects: {b.objCount}, models: {b.modelsCount}");
                        Log.Write($"selected:A: items {GetStatInstanceCadPart()}, models {GetStatInstanceCad()}");
                        b = countSelected4ClashesTest(1);
                        Log.Write($"selected:B: objects: {b.objCount}, models: {b.modelsCount}");
                        Log.Write($"selected:B: items {GetStatInstanceCadPart()}, models {GetStatInstanceCad()}");
                    }

                    token.throwIfCancel();
                    // Ignore-rule preparation changes the selection again, so it has to follow the
                    // A and B snapshots.
                    var (result1, bsIgnoreRules) = await prepareBothSearchSetIgnoreRules4ClashesTest(sCustom);
                    if (result1 != TreeModelResult.OK)
                        return result1;
                    var (result2, bpIgnoreRules) = this.prepareBothPropertyIgnoreRules4ClashesTest(sCustom);
                    if (result2 != TreeModelResult.OK)
                        return result2;
                    token.throwIfCancel();

                    await Task.Run(() =>
                    {
                        if (CheckingAndRestoringObjectIDsAction != null)
                        {
                            CheckingAndRestoringObjectIDsAction();
                            token.throwIfCancel();
                        }

                        // Regular instances add the items set in each slot and selected point
                        // clouds add their baseCount, so A = 200 and B = 50 give an overall of
                        // 10000 candidate pairs.
                        var AObjCount = 0;
                        var BObjCount = 0;
                        foreach (var instance in GetInstancesCadPartRegular())
                        {
                            if (instance.clashesData is not null)
                            {
                                AObjCount += instance.clashesData.selectedItemsForTest[0].CachedCountSetted;
                                BObjCount += instance.clashesData.selectedItemsForTest[1].CachedCountSetted;
                            }
                        }

                        foreach (InstanceCadPart instCadPart in THIS.instanceCadParts)
                        {
                            if (instCadPart is InstanceCadPartPointCloud instance && instance.clashesData is not null &&
                                instance.clashesData.selectedForTest[0])
                                AObjCount += instance.baseCount;

                            if (instCadPart is InstanceCadPartPointCloud instance1 &&
                                instance1.clashesData is not null && instance1.clashesData.selectedForTest[1])
                                BObjCount += instance1.baseCount;
                        }


                        progress.allSetAItemCount = AObjCount;
                        progress.allSetBItemCount = BObjCount;
                        progress.overall = progress.allSetAItemCount * progress.allSetBItemCount;
                        if (GlobalConfig.logClashTest >= 1)
                        {
                            Log.Write(string.Format("selected setA {0}, setB {1}, Total {2}",
                                progress.allSetAItemCount, progress.allSetBItemCount,
                                progress.overall));
                        }

                        uiProgressData.reportProgress = 0d;
                        // A failed progress report sets CommandFailed, which stops the run after
                        // the statistics are recorded.
                        if (request_perform(uiProgressData).Result != TreeModelResult.OK)
                            result = TreeModelResult.CommandFailed;
                        progress.stats.OverallClashing +=
                            ((int)Stopwatch.StartNew().ElapsedMilliseconds * 10 - progress.PreparingOperands) / 10;
                        progress.stats.overall = progress.overall;
                        progress.UpdateTimeStat();
                        progress.clashing.pushTimeInit();
                        if (result != TreeModelResult.OK)
                            return;
                        // Only instances with at least one item in a slot join that set, and one
                        // instance can sit in both sets.
                        var setA = GetInstancesCadPartRegular()
                            .Where(instance => instance.clashesData != null && instance.clashesData.selectedItemsForTest[0].CachedCountSetted > 0).ToList();
                        var setB = GetInstancesCadPartRegular()
                            .Where(instance => instance.clashesData != null && instance.clashesData.selectedItemsForTest[1].CachedCountSetted > 0).ToList();
                        // The broad-phase size is the mean of the two counts with a floor of 10: A
                        // = 4 and B = 6 give 10, while A = 300 and B = 100 give 200.
                        ClashesPrepareTreeStatesForBroadPhase(Math.Max((AObjCount + BObjCount) / 2, 10));
                        var key = EntityID.Empty;
                        var p = false;
                        var proc = -1;
                        foreach (var instanceA in setA)
                        {
                            foreach (var instanceB in setB)
                            {
                                // Pairs from different CAD instances always run. Pairs within the
                                // same CAD instance run only if NotCollideInSameModel is off or
                                // their boxes intersect, and, for a clearance test, only if the
                                // second bounding-box check with allowedMaxDist also passes.
                                if (!instanceA.instanceCad.Equals(instanceB.instanceCad) ||
                                    (!rule.NotCollideInSameModel || BoundingBoxIntersects4Clashes(true, instanceA, instanceB,
                                        true)) && (!SClashesTestRule.IsClearanceTest(rule.TestType) ||
                                                   BoundingBoxIntersects4Clashes(true, instanceA, instanceB,
                                                       false, allowedMaxDist, false, true)))
                                {
                                    token.throwIfCancel();
                                    // Checked before each pair, so the loop stops after the first
                                    // RunClash that does not return OK.
                                    if (result != TreeModelResult.OK)
                                        return;
                                    PreProcessInstances4Clashes(instanceA, instanceB, rule,
                                        CheckingAndRestoringObjectIDsAction, uiProgressData, bsIgnoreRules,
                                        bpIgnoreRules,
                                        true);
                                    // RunClash reports its pairs through accum and blocks this
                                    // thread until that pair is done.
                                    result = instanceA.RunClash(instanceB, rule,
                                            token, accum,
                                            null,
                                            null,
                                            null,
                                            uiProgressData)
                                        .Result;
                                }
                            }
                        }

                        Interlocked.Exchange(ref _clashTestIntMetricsCollector, 0);
                    });
                    if (result != TreeModelResult.OK)
                        return result;
                    // Sent only after a successful run; the send after the task runs whatever the
                    // result.
                    THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
                }
                catch (TreeModelCancelToken.CancelException)
                {
                    result = TreeModelResult.UserCancel;
                }
                catch (Exception ex)
                {
                    Log.Write($"ERROR:{ralveto.Rfail.Rfail.__FILE_LINE_STR__}: {ex}");
                    result = TreeModelResult.UnexpectedError;
                }

                return result;
            });
            // The task's lambda catches every exception, so request_end is reached after both
            // success and failure.
            request_end();
            // PopStepScale runs only when progressPushed was set, matching the push made during
            // preparation.
            if (progressPushed)
                progress.clashing.PopStepScale();
            THIS?.sendChangedVisualState(new ChangedVisualState() { Selection = true });

            batch.Dispose();
            return testResult;
        }

        public IEnvBCFImpl CreateEnvBCFImpl(vim.AppOp.Context ctx)
        {
            return new EnvBCFImpl(this, ctx);
        }
    }
}
