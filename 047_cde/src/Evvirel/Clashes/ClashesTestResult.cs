/*
 * Runs one clash detection pass for the current test and merges its findings into the stored
 * clashes and groups. Run opens a transaction on dbc, prepares the test context, then hands the
 * scene tree two callbacks: CheckingAndRestoringObjectIDs, which resets the stored clashes, tries
 * to restore lost entity ids and indexes the clashes by a sorted id key, and a per-pair callback
 * that matches each detected pair to an indexed clash or creates a new one. Afterwards, clashes
 * that were not found stop clashing, stale entries without issues are removed, clashes are
 * regrouped and numbered, flushChanges writes everything through the connection, and the revision
 * state is saved before issues are processed. The static helpers at the end close, collect or
 * unlink the issue markers tied to clashes.
 */
using amazon.lib;
using aux;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using static ralveto.Project.Props5;
using vim;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult : IClashesTestResult
        {
            /// <summary>
            /// Returns the transaction's result. On success the test stats are recomputed and
            /// saved, which can still turn the result into a failure. Textures are destroyed and
            /// groupExts is cleared whatever the outcome, and LoadAll runs on any failure.
            /// isRunAndSyncOperation is only passed on to ProcessIssues.
            /// </summary>
            public async Task<ResultInfo> Run(CancellationToken cancellationToken, ProgressData progress, bool isRunAndSyncOperation)
            {
                // runStat is the same object as progress.stats, so the restore counters, the
                // resolved count and the added and removed counts all land in the stats the caller
                // holds.
                var runStat = progress.stats;
                var watchGlobal = Stopwatch.StartNew();
                // Detection, the removal sweeps, grouping, numbering, the flush and issue
                // processing all run inside this one call on dbc. Whatever ResultInfo the lambda
                // returns becomes res.
                var res = await try_transaction_commit_async(async (dbc) =>
                {
                    // If preparation fails, its result is returned before detection starts, so no
                    // stored clash has been touched yet.
                    var (res, context, custom) = await prepareContextAndCustomForRunOrRegroup(cancellationToken, true);
                    if (!res.IsOk)
                    {
                        return res;
                    }

                    //клинч находим новые, обновляем которые, и отмечаем finded
                    var new_clashes = new Dictionary<Guid, Clash>();
                    // Keys are built from the scene bind ids plus either first-object or geometry
                    // ids, as IsCollideAsFirstObject selects. The map is filled by
                    // CheckingAndRestoringObjectIDs and also receives each new clash, so a second
                    // pair with the same key cannot create a duplicate.
                    var mapByEvvirelId = new Dictionary<ClashSorted, Clash>(clashes.Count);

                    //clash detection
                    SceneBuilder.TreeModelCancelToken token = new();
                    // Cancelling the caller's token forwards the cancel to the tree model through
                    // token, which lets RunClashesTestAsync stop early. The null-conditional calls
                    // make this do nothing if the builder or its tree model is gone.
                    cancellationToken.Register(()=>{ SceneBuilder.Instance?.TreeModel?.Cancel(token); });
                    progress.state = ProgressState.CLASH_DETECTION;
                    // Taken once, so every clash created in the callback during this pass gets the
                    // same FoundAt.
                    var foundAt = DateTime.UtcNow;
                    // True for test types where IsRequiredObject holds. Such pairs may lack a B
                    // object, and their lookup may fall back to matching on A alone.
                    bool allowedMaxDist = SClashesTestRule.IsRequiredObject(custom.Rule.TestType);
                    ralveto.Utils.GlobalConfig.InitRestoreClashEntityAccuracy();
                    // The pair callback returns true when the pair was recorded as a found or new
                    // clash. It returns false when the pair is dropped or only used to refresh
                    // ids. Point-cloud test pairs are the exception: for them it returns the
                    // in-box check or true, without creating anything.
                    var r = await SceneBuilder.Instance.TreeModel.RunClashesTestAsync(token, custom, progress
                        , () => CheckingAndRestoringObjectIDs(mapByEvvirelId, custom, progress, runStat)
                        , (pair) => {
                            // A pair that yields no A ids is dropped at once.
                            if (!pair.GetEvvirelIDs(false, out var sceneBindUniqueIdA, out var geometryEvvirelIdA, out var firstObjectEvvirelIdA))
                            {
                                return false;
                            }
                            // Missing B ids are tolerated only when allowedMaxDist is set. The
                            // pair then goes on with whatever B values GetEvvirelIDs left in its
                            // out parameters.
                            if (!pair.GetEvvirelIDs(true, out var sceneBindUniqueIdB, out var geometryEvvirelIdB, out var firstObjectEvvirelIdB))
                            {
                                if (!allowedMaxDist) //это мусор
                                {
                                    return false;
                                }
                            }
                            ClashSorted key;
                            // A restore-required pair is keyed on A alone, with zero for both B
                            // parts, so it can only match a stored clash indexed with zero B ids.
                            if (pair.IsRestoreRequiredClash)
                            {
                                key = new ClashSorted((ulong)sceneBindUniqueIdA, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectEvvirelIdA : geometryEvvirelIdA), 0, 0);
                            }
                            else
                            {
                                // IsCollideAsFirstObject picks first-object ids over geometry ids.
                                // This must match how CheckingAndRestoringObjectIDs builds its
                                // keys, or stored clashes will never be found.
                                key = new ClashSorted((ulong)sceneBindUniqueIdA, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectEvvirelIdA : geometryEvvirelIdA)
                                    , (ulong)sceneBindUniqueIdB, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectEvvirelIdB : geometryEvvirelIdB));
                            }
                            Clash ex = null;
                            // The callback runs in parallel. This lock on dbc serializes access to
                            // mapByEvvirelId, new_clashes and the progress counters, so those
                            // must only be touched under it.
                            lock (dbc)     
                            {
                                // An exact key match is tried first. The linear fallback scan runs
                                // only for tests that allow a missing B, and it runs while the
                                // lock is held.
                                if (!mapByEvvirelId.TryGetValue(key, out ex) && allowedMaxDist)
                                {
                                    // For tests where B may be missing, a clash with no exact key
                                    // match falls back to the first stored clash that has the same
                                    // A object (scene bind and object ID, on either side of the
                                    // sorted key). Dictionary order decides which one is taken
                                    // when there are several.
                                    var objectIdA = (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectEvvirelIdA : geometryEvvirelIdA);
                                    ex = mapByEvvirelId.Where(item =>
                                        (item.Key.ItemAFactoryId == (ulong)sceneBindUniqueIdA && item.Key.ItemAInFactoryId == objectIdA)
                                        || (item.Key.ItemBFactoryId == (ulong)sceneBindUniqueIdA && item.Key.ItemBInFactoryId == objectIdA))
                                        .FirstOrDefault().Value;
                                }
                            }
                            // isContactsModified records that AddClashContacts already appended to
                            // the contacts in this call, so the later equality check must not
                            // overwrite them.
                            Clash clash = null;
                            bool found = ex != null;
                            bool isContactsModified = false;
                            if (found)
                            {
                                // For a point-cloud test, a matched clash only answers whether the
                                // point lies in its box. The clash itself is not updated or
                                // counted.
                                if (pair.IsPointCloudTest)
                                {
                                    return pair.IsExistingPointInBox(ex);
                                }
                                // The clash was already found earlier in this pass. A point-cloud
                                // pair appends its points to the contacts, while any other repeat
                                // hit is dropped, so a stored clash is counted at most once per
                                // run.
                                if (ex.internal_body.finded)
                                {
                                    if (pair.IsPointCloud)
                                    {
                                        AddClashContacts(ex, pair);
                                        isContactsModified = true;
                                        ex.internal_body.changed = true;
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                // A restore-required pair only refreshes ids on the stored clash.
                                // Names, boxes and the changed flag are updated only when an id
                                // actually differed. The pair is never counted.
                                if (pair.IsRestoreRequiredClash)
                                {
                                    if (UpdateClashEntityIDs(true, ex, pair, ref ex.internal_body))
                                    {
                                        ex.SrcA = SceneProps.Instance.GetEvvirelName(pair.Head(false));
                                        ex.SrcB = SceneProps.Instance.GetEvvirelName(pair.Head(true));
                                        ex.internal_body.aabbs = pair.GetAABBs();
                                        ex.internal_body.changed = true;
                                    }
                                    return false;
                                }
                                // Clearing the B slots makes the following non-restore
                                // UpdateClashEntityIDs call write B from this pair, because that
                                // call only fills empty slots.
                                if (pair.IsNewOrReopenRequiredClash)
                                {
                                    ex.internal_body.sceneBindUniqueIdB = 0;
                                    ex.internal_body.firstObjectB_evvirel_id = 0;
                                    ex.internal_body.geometryB_evvirel_id = 0;
                                }
                                // Setting finded keeps the clash clashing in the sweep after
                                // detection. It also sends later pairs with the same key into the
                                // repeat branch above.
                                ex.internal_body.finded = true;
                                UpdateClashEntityIDs(false, ex, pair, ref ex.internal_body);
                                ex.internal_body.aabbs = pair.GetAABBs();
                                ex.internal_body.changed = true;
                                clash = ex;
                            }
                            else
                            {
                                // With no stored match there is nothing to restore, so the pair is
                                // dropped. A point-cloud test pair with no match returns true but
                                // creates no clash.
                                if (pair.IsRestoreRequiredClash)
                                {
                                    return false;
                                }
                                if (pair.IsPointCloudTest)
                                {
                                    return true;
                                }
                                // The GUID, name, contacts and FoundAt are filled in further down,
                                // after the key has been claimed under the lock.
                                clash = new Clash(new SClash()
                                {
                                    finded = true
                                    , sceneBindUniqueIdA = (ulong)sceneBindUniqueIdA
                                    , geometryA_evvirel_id = (ulong) geometryEvvirelIdA
                                    , firstObjectA_evvirel_id = (ulong)firstObjectEvvirelIdA
                                    , sceneBindUniqueIdB = (ulong)sceneBindUniqueIdB
                                    , geometryB_evvirel_id = (ulong)geometryEvvirelIdB
                                    , firstObjectB_evvirel_id = (ulong)firstObjectEvvirelIdB
                                    , aabbs = pair.GetAABBs()
                                });
                                // This is checked again because another thread may have added the
                                // same key since the lookup above. In that case the later pair is
                                // dropped and its new clash is discarded.
                                lock (dbc)
                                {
                                    if (mapByEvvirelId.ContainsKey(key))
                                    {
                                        return false;
                                    }
                                    mapByEvvirelId.Add(key, clash);
                                }
                            }
                            // Every accepted pair counts as found. Only the pairs that created a
                            // clash also count as new.
                            lock (dbc)
                            {
                                progress.progressClashesFound++;
                                if (!found)
                                {
                                    progress.progressNewClashesFound++;
                                }
                            }
                            if (found)
                            {
                                if(!clash.IsClashing)
                                {
                                    clash.IsClashing = true;
                                }
                                clash.IsCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;

                                // v decides whether the name is recomputed. That happens when the
                                // clash has no issue and either has no group, points to a group
                                // GUID missing from groups, or belongs to a group without an
                                // issue. For example, a clash whose group has an IssueGUID keeps
                                // its name.
                                bool v = false;
                                if (clash.IssueGUID == Guid.Empty)
                                {
                                    if (clash.GroupGUID == Guid.Empty)
                                    {
                                        v = true;
                                    }
                                    else
                                    {
                                        if (groups.TryGetValue(clash.GroupGUID, out var group))
                                        {
                                            if (group.IssueGUID == Guid.Empty)
                                            {
                                                v = true;
                                            }
                                        }
                                        else
                                        {
                                            v = true;
                                        }
                                    }
                                }
                                if (v)
                                {
                                    var newname = computeClashName(pair, ref custom);
                                    // The name is written and changed is set only when it differs,
                                    // so an unchanged name causes no database update.
                                    if (!string.Equals(clash.internal_body.Name, newname))
                                    {
                                        clash.internal_body.Name = newname;
                                        clash.internal_body.changed = true;
                                    }
                                }
                                // Contacts are replaced only when the center or a contact moved by
                                // more than 0.001, and only when AddClashContacts did not already
                                // edit them in this call.
                                if(!isContactsModified && !isEqualsClashContacts(clash, pair))
                                {
                                    setClashContacts(clash, pair);
                                    clash.internal_body.changed = true;
                                }
                            }
                            else
                            {
                                // changed stays false for a new clash because flushChanges inserts
                                // every clash with db_id 0 regardless of that flag. The clash goes
                                // into new_clashes under the lock, not into clashes.
                                clash.internal_body.GUID = Guid.NewGuid();
                                clash.internal_body.Name = computeClashName(pair, ref custom);
                                clash.IsCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;
                                clash.internal_body.FoundAt = foundAt;
                                setClashContacts(clash, pair);
                                clash.IsClashing = true;
                                clash.IsNew = true;
                                clash.internal_body.changed = false;
                                lock (dbc)
                                {
                                    new_clashes.Add(clash.internal_body.GUID, clash);
                                }
                            }
                            // Metadata and the A and B source names are refreshed for matched and
                            // new clashes alike.
                            computeClashMetadata(clash, context, custom.ClashMetadata, runStat);
                            clash.SrcA = SceneProps.Instance.GetEvvirelName(pair.Head(false));
                            clash.SrcB = SceneProps.Instance.GetEvvirelName(pair.Head(true));
                            return true;
                        }
                    );
                    // A non-OK tree result ends the run before the resolve sweep. The new clashes
                    // are then never added to clashes.
                    if (r != SceneBuilder.TreeModelResult.OK)
                    {
                        return SceneBuilder.TreeModelResult2ResultInfo(r);
                    }
                    // A stored clash that no pair marked finded but that was still clashing
                    // becomes resolved. This relies on CheckingAndRestoringObjectIDs having reset
                    // finded for the stored clashes.
                    foreach (var e in clashes)
                    {
                        var clash = e.Value;
                        if (!clash.internal_body.finded && clash.IsClashing)
                        {
                            clash.IsClashing = false;
                            runStat.clashesResolved++;
                        }
                    }

                    // New clashes go into clashes only after detection. The callback reads and
                    // writes mapByEvvirelId, not clashes, while the scan is still running.
                    foreach (var e in new_clashes)
                    {
                        clashes.Add(e.Key, e.Value);
                    }
                    new_clashes = null;
                    mapByEvvirelId = null;

                    // Removal, grouping, numbering, the flush and issue processing run on the
                    // thread pool, and their result is returned as the transaction's result.
                    return await Task.Run(async () =>
                    {
                        // The group sweep below iterates groupExts, so makeGroupExts has to run
                        // before it.
                        makeGroupExts();

                        // The first sweep collects clashes that no longer clash and have neither
                        // an issue nor a group.
                        var removeClashList = new List<Clash>();
                        foreach(var kv in clashes)
                        {
                            var clash = kv.Value;
                            if(clash.IsClashing == false)
                            {
                                if(clash.IssueGUID == Guid.Empty && clash.GroupGUID == Guid.Empty)
                                {
                                    removeClashList.Add(clash);
                                }
                            }    
                        }
                        removeClashes(removeClashList);     //remove single not clashing without issue
                        var removeGroupList = new List<Group>();
                        // The second sweep works only on groups without an issue. It removes their
                        // members that no longer clash and queues any group whose clashes
                        // collection is empty afterwards.
                        foreach (var kv in groupExts)
                        {
                            var ggroup = kv.Value;
                            if (ggroup.group.IssueGUID == Guid.Empty)
                            {
                                removeClashList.Clear();
                                foreach (var kv2 in ggroup.clashes)
                                {
                                    var clash = kv2.Value;
                                    if (clash.IsClashing == false)
                                    {
                                        removeClashList.Add(clash);
                                    }
                                }
                                removeClashes(removeClashList);     //remove stale clashes, not clashing in group without issue
                                if(ggroup.clashes.Count == 0)
                                {
                                    removeGroupList.Add(ggroup.group);
                                }
                            }
                        }
                        removeGroups(removeGroupList);              //remove groups if there are no clashes in it

                        runStat.removedClashesCount += removeClashList.Count;
                        runStat.removedGroupsCount += removeGroupList.Count;

                        progress.state = ProgressState.GROUPING;
                        // grouping_Progress is set to complete even when grouping fails and its
                        // result is returned.
                        var res = await groupingClashesAsync(context, custom, progress);
                        progress.grouping_Progress = 1;
                        if (!res.IsOk)
                        {
                            return res;
                        }

                        // One timestamp is shared by every clash numbered in this pass.
                        DateTime now = DateTime.UtcNow;
                        int addedClashesCount = 0;
                        int addedGroupsCount = 0;
                        int addedSingleGroupsCount = 0;
                        foreach (var kv in groupExts)
                        {
                            var ggroup = kv.Value;
                            var grp = ggroup.group;
                            // A group with Number 0 takes the next number, followed by its own
                            // unnumbered clashes. For example, with lastClashNumber at 40, a new
                            // group with two new clashes gets 41, the clashes get 42 and 43, and
                            // lastClashNumber ends at 43.
                            if (grp.internal_body.Number == 0)
                            {
                                grp.internal_body.Number = ++lastClashNumber;
                                addedGroupsCount++;
                                foreach (var kv2 in ggroup.clashes)
                                {
                                    var clash = kv2.Value;
                                    if(clash.internal_body.Number == 0)
                                    {
                                        clash.internal_body.Number = ++lastClashNumber;
                                        addedClashesCount++;
                                    }
                                }
                            }
                        }
                        // Clashes still unnumbered here, such as those in groups that already had
                        // a number, get the next numbers and have FoundAt overwritten with now.
                        // Those with no group are also counted as added single groups.
                        foreach (var kv in clashes)
                        {
                            var clash = kv.Value;
                            if (clash.internal_body.Number == 0)
                            {
                                clash.internal_body.FoundAt = now;
                                clash.internal_body.Number = ++lastClashNumber;
                                addedClashesCount++;
                                if(clash.internal_body.GroupGUID == Guid.Empty)
                                {
                                    addedSingleGroupsCount++;
                                }
                            }
                        }
                        runStat.addedClashesCount += addedClashesCount;
                        runStat.addedGroupsCount += addedGroupsCount;
                        runStat.addedSingleGroupsCount += addedSingleGroupsCount;

                        // The flush runs after numbering, so the numbers and lastClashNumber are
                        // written in the same pass.
                        flushChanges(dbc);

                        var rev = ClashesAPI.Instance.currentRevision;
                        // The result state gets a fresh GUID, and the result selection and rule
                        // state GUIDs are copied from the customization ones. This marks the
                        // stored results as produced from the current settings and scene state.
                        rev.internal_body.ResultState_GUID = Guid.NewGuid();
                        rev.internal_body.Version = ClashesAPI.VersionByCategory(GetCategory((TestTypeEnum)rev.customization.Rule.TestType));
                        rev.internal_body.Result3dState_GUID = SceneBuilder.Instance.project.Scene3dState;
                        rev.internal_body.ResultSelectionState_GUID = rev.internal_body.CustomizationSelectionState_GUID;
                        rev.internal_body.ResultRuleState_GUID = rev.internal_body.CustomizationRuleState_GUID;
                        rev.internal_body.FillClashDetect(now);
                        // The revision is saved through the cache's own transaction. If that
                        // fails, its result is returned and issues are not processed.
                        var res2 = ClashesAPI.Instance.cache.try_transaction_commit((cdbc) =>
                        {
                            ClashesAPI.Instance.cache.Update(ref rev.internal_body);
                            return ResultInfo.Ok;
                        });
                        if (!res2.IsOk)
                        {
                            return res2;
                        }

                        progress.state = ProgressState.PROCESSING_ISSUES;
                        // Issue processing comes last, and its result becomes the result of the
                        // whole run.
                        return await ProcessIssues(progress, cancellationToken, isRunAndSyncOperation, true);
                    });
                }, false);
                if (res.IsOk)
                {
                    var stat = computeStat(true);
                    res = ClashesAPI.Instance.SetCurrentTestStats(stat, true);
                }
                DestroyTextures();
                groupExts = null;               
                if(!res.IsOk)
                {
                    LoadAll();
                }
                watchGlobal.Stop();
                runStat.debugTotalRunElapsed = watchGlobal.ElapsedMilliseconds;
                return res;
            }

            /// <summary>
            /// The stored clashes are processed in parallel. Each one has finded and IsNew reset,
            /// each needed side is checked for a positive entity id, a missing id is restored when
            /// enabled, and the clash is then indexed in mapByEvvirelId by the same sorted key Run
            /// builds. A clash whose ids cannot be restored is counted as lost and left out of the
            /// map, so no pair can match it in this pass.
            /// </summary>
            private void CheckingAndRestoringObjectIDs(Dictionary<ClashSorted, Clash> mapByEvvirelId
                ,in SClashesTestCustomization custom, ProgressData progress, RunTestStat runStat)
            {
                // With no stored clashes there is nothing to index, and progress is marked
                // complete.
                if (clashes.Count == 0)  
                {
                    progress.restoring_Progress = 1;
                    return;
                }            
                var SB = SceneBuilder.Handle;
                var model = SB.TreeModel;
                bool isCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;
                bool restoreEnable = ralveto.Utils.GlobalConfig.IsRestoreClashEntity();
                bool checkEnable = false;
                float clearance = 0;
                // clearance is the largest absolute tolerance component, so a tolerance of (0.1,
                // -0.3, 0.2) gives 0.3. It stays 0 for test types not suited to clearance.
                if (custom.Rule.TestTypeSituableForClearance)
                {
                    clearance = MathF.Abs(custom.Rule.Tolerance.x);
                    clearance = MathF.Max(clearance, MathF.Abs(custom.Rule.Tolerance.y));
                    clearance = MathF.Max(clearance, MathF.Abs(custom.Rule.Tolerance.z));
                }
                progress.restoring_Progress = 0;
                int progressCur = 0;
                // Each processed clash adds this share of progress. With 200 clashes, each one
                // adds 0.005.
                float progressMul = 1.0f / clashes.Count;

                // This dictionary is shared by every parallel worker and passed to both the check
                // and the restore calls.
                ConcurrentDictionary<SceneBuilder.RestoreClashItem, SceneBuilder.RestoreClashItem> restored = new();
                // For IsRequiredObject tests only side A (i = 0) is examined. Otherwise both sides
                // are examined.
                int abCount = SClashesTestRule.IsRequiredObject(custom.Rule.TestType) ? 1 : 2;
                Parallel.ForEach(clashes, (entry) =>
                {
                    // Once cancellation is requested, the remaining clashes keep their old flags,
                    // are not indexed and do not advance progress.
                    if (model.IsCancelRequested)
                    {
                        return;
                    }

                    var clash = entry.Value;
                    // finded must start false so that clashes no pair matches can be resolved
                    // after detection.
                    clash.internal_body.finded = false;
                    clash.IsNew = false;
                    bool can_process = true;
                    bool modified = false;

                    for(int i = 0; i < abCount; i++)
                    {
                        bool is2 = (i == 1);
                        // A side counts as present when its first-object or geometry id, chosen by
                        // the rule, is positive.
                        bool entityExist = ((isCollideAsFirstObject ? clash.FirstObject(is2) : clash.Geometry(is2)) > 0);
                        if (entityExist && restoreEnable && checkEnable)
                        {
                            entityExist = SB.CheckClashEntity(isCollideAsFirstObject, restored, clash, is2, clearance);
                            if (!entityExist)
                            {
                                clash.ClearEntitySlots();
                            }
                        }
                        // A missing side is restored when restoring is enabled. On success the
                        // loop moves on to the next side. On failure it stops, and the clash is
                        // not indexed.
                        if (!entityExist)
                        {
                            if (restoreEnable && SB.RestoreClashEntity(restored, clash, is2, clearance))
                            {
                                modified = true;
                                continue;
                            }
                            else
                            {
                                can_process = false;
                                break;
                            }
                        }
                    }
                    if(can_process)
                    {
                        var body = clash.internal_body;
                        var key = new ClashSorted(body.sceneBindUniqueIdA, isCollideAsFirstObject ? body.firstObjectA_evvirel_id : body.geometryA_evvirel_id
                                    , body.sceneBindUniqueIdB, isCollideAsFirstObject ? body.firstObjectB_evvirel_id : body.geometryB_evvirel_id);
                        lock (mapByEvvirelId)
                        {
                            // Which clash wins a duplicate key depends on the parallel scheduling.
                            // The loser is only counted and stays unindexed for this pass.
                            if (mapByEvvirelId.ContainsKey(key))
                            {
                                runStat.evvirelIdDublicatesCount++;
                            }
                            else
                            {
                                mapByEvvirelId.Add(key, clash);
                            }
                        }
                    }
                    else
                    {
                        // The same lock also serializes the runStat counters across workers.
                        lock (mapByEvvirelId)
                        {
                            runStat.evvirelIdLostedCount++;
                        }       
                    }
                    // A restored clash is marked changed so that flushChanges writes its new ids.
                    if (modified)
                    {
                        lock (mapByEvvirelId)
                        {
                            runStat.evvirelIdRestoredCount++;
                            clash.internal_body.changed = true;
                            clash.ClearEntitySlots();
                        }
                    }
                    // Interlocked.Increment gives each worker a distinct count, and the product is
                    // published atomically. For example, the 50th of 200 clashes writes 0.25.
                    var a = Interlocked.Increment(ref progressCur) * progressMul;
                    Interlocked.Exchange(ref progress.restoring_Progress, a);
                });
                // Progress is set to complete after the loop, even when it was cut short by
                // cancellation.
                progress.restoring_Progress = 1;
            }

            /// <summary>
            /// Replaces the clash's center and contacts. When the A head has a transform, Bind
            /// holds each point mapped through the inverse transform, and the clash is bound to
            /// that head. Otherwise Bind for the center copies Abs, the bind is cleared, and
            /// contacts carry Abs only. A null or empty contact list sets Contacts to null.
            /// </summary>
            private void setClashContacts(Clash clash, in SceneBuilder.ClashesPair pair)
            {
                clash.internal_body.Center.Abs = pair.center;
                var head = pair.Head(false);
                if (SceneBuilder.Instance.project.bind3D.GetTransform(head, out var transform))
                {
                    clash.internal_body.Center.Bind = transform.TransformPointInv(pair.center);
                    clash.setBind(head);
                    if (pair.contacts?.Count > 0)
                    {
                        clash.internal_body.Contacts = new List<SCenter>(pair.contacts.Count);
                        foreach (var c in pair.contacts)
                        {
                            clash.internal_body.Contacts.Add(new SCenter()
                            {
                                Abs = c,
                                Bind = transform.TransformPointInv(c)
                            });
                        }
                    }
                    else
                    {
                        clash.internal_body.Contacts = null;
                    }
                }
                else
                {
                    clash.internal_body.Center.Bind = clash.internal_body.Center.Abs;
                    clash.setBind(EntityID.Empty);
                    if (pair.contacts?.Count > 0)
                    {
                        clash.internal_body.Contacts = new List<SCenter>(pair.contacts.Count);
                        foreach (var c in pair.contacts)
                        {
                            clash.internal_body.Contacts.Add(new SCenter()
                            {
                                Abs = c,
                            });
                        }
                    }
                    else
                    {
                        clash.internal_body.Contacts = null;
                    }
                }
            }
            /// <summary>
            /// Compares only Abs positions, with a tolerance of 0.001 per comparison. It checks the
            /// center first, then the contacts pairwise in order. Null and empty contact lists
            /// count as equal, so stored null against an empty pair list gives true, while the same
            /// points in a different order give false.
            /// </summary>
            private bool isEqualsClashContacts(Clash clash, SceneBuilder.ClashesPair pair)
            {
                double epsilon = 0.001;
                if (!Vector3d.IsEquals(clash.internal_body.Center.Abs, pair.center, epsilon))
                {
                    return false;
                }
                if (clash.internal_body.Contacts?.Count > 0)
                {
                    if (pair.contacts?.Count > 0)
                    {
                        var count = clash.internal_body.Contacts.Count;
                        if (count != pair.contacts?.Count)
                        {
                            return false;
                        }
                        for (int i = 0; i < count; i++)
                        {
                            if (!Vector3d.IsEquals(clash.internal_body.Contacts[i].Abs, pair.contacts[i], epsilon))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    return false;
                }
                if (pair.contacts?.Count > 0)
                {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Writes the pair's scene and evvirel ids into the stored clash: both sides on a restore
            /// pass, otherwise only a side whose slot is empty (B after a new or reopened clash
            /// cleared it). A side the pair has no ids for is left as it is. True when an id changed.
            /// </summary>
            private static bool UpdateClashEntityIDs(bool restore, Clash clash, in SceneBuilder.ClashesPair pair, ref SClash body)
            {
                bool changed = false;
                if ((restore || body.sceneBindUniqueIdA == 0) && pair.GetEvvirelIDs(false, out var sceneA, out var geometryA, out var firstObjectA))
                {
                    // changed is computed before the fields are overwritten. The ids are written
                    // even when they are equal.
                    changed |= body.sceneBindUniqueIdA != (ulong)sceneA || body.geometryA_evvirel_id != (ulong)geometryA || body.firstObjectA_evvirel_id != (ulong)firstObjectA;
                    body.sceneBindUniqueIdA = (ulong)sceneA;
                    body.geometryA_evvirel_id = (ulong)geometryA;
                    body.firstObjectA_evvirel_id = (ulong)firstObjectA;
                }
                if ((restore || body.sceneBindUniqueIdB == 0) && pair.GetEvvirelIDs(true, out var sceneB, out var geometryB, out var firstObjectB))
                {
                    changed |= body.sceneBindUniqueIdB != (ulong)sceneB || body.geometryB_evvirel_id != (ulong)geometryB || body.firstObjectB_evvirel_id != (ulong)firstObjectB;
                    body.sceneBindUniqueIdB = (ulong)sceneB;
                    body.geometryB_evvirel_id = (ulong)geometryB;
                    body.firstObjectB_evvirel_id = (ulong)firstObjectB;
                }
                return changed;
            }
            /// <summary>
            /// Appends rather than replaces: first the pair's center, then its contacts. A clash
            /// holding 2 contacts that receives a pair with 3 contacts ends with 6 entries.
            /// Contacts is created when null, with capacity set to the pair's contact count or 1.
            /// The clash center and bind are left untouched.
            /// </summary>
            private void AddClashContacts(Clash clash, in SceneBuilder.ClashesPair pair)
            {
                if (clash.internal_body.Contacts == null)
                {
                    clash.internal_body.Contacts = new List<SCenter>(pair.contacts?.Count ?? 1);
                }
                var head = pair.Head(false);
                if (SceneBuilder.Instance.project.bind3D.GetTransform(head, out var transform))
                {
                    clash.internal_body.Contacts.Add(new SCenter() { Abs = pair.center, Bind = transform.TransformPointInv(pair.center) });
                    if (pair.contacts?.Count > 0)
                    {
                        foreach (var c in pair.contacts)
                        {
                            clash.internal_body.Contacts.Add(new SCenter() { Abs = c, Bind = transform.TransformPointInv(c) });
                        }
                    }
                }
                else
                {
                    clash.internal_body.Contacts.Add(new SCenter() { Abs = pair.center});
                    if (pair.contacts?.Count > 0)
                    {
                        foreach (var c in pair.contacts)
                        {
                            clash.internal_body.Contacts.Add(new SCenter() { Abs = c});
                        }
                    }
                }
            }
            /// <summary>
            /// Writes the in-memory state through dbc. Clashes and groups with db_id 0 are inserted
            /// and take the id left on the row object. Others are updated only when changed is set.
            /// Queued deletions are then issued, and their lists are cleared so a later flush does
            /// not repeat them.
            /// </summary>
            private void flushChanges(SQLiteConnection dbc)
            {
                foreach (var kv in clashes)
                {
                    var clash = kv.Value;
                    if (clash.internal_body.db_id == 0)
                    {
                        // add
                        clash.internal_body.changed = false;
                        var one = new dbClash
                        {
                            body = SClash.SerializeToBytes(clash.body)
                        };
                        dbc.Insert(one);
                        clash.internal_body.db_id = one.id;
                    }
                    else if (clash.internal_body.changed)
                    {
                        // update
                        var one = new dbClash
                        {
                            id = clash.internal_body.db_id,
                            body = SClash.SerializeToBytes(clash.body)
                        };
                        dbc.Update(one);
                        clash.internal_body.changed = false;
                    }                
                }
                foreach (var kv in groups)
                {
                    var group = kv.Value;
                    if (group.internal_body.db_id == 0)
                    {
                        // add
                        group.internal_body.changed = false;
                        var one = new dbGroup
                        {
                            body = SGroup.SerializeToBytes(group.body)
                        };
                        dbc.Insert(one);
                        group.internal_body.db_id = one.id;
                    }
                    else if (group.internal_body.changed)
                    {
                        var one = new dbGroup
                        {
                            id = group.internal_body.db_id,
                            body = SGroup.SerializeToBytes(group.body)
                        };
                        dbc.Update(one);
                        group.internal_body.changed = false;
                    }
                }
                foreach (var id in clashesRemoved)
                {
                    dbc.Delete<dbClash>(id);
                }
                clashesRemoved.Clear();
                foreach (var id in groupsRemoved)
                {
                    dbc.Delete<dbGroup>(id);
                }
                groupsRemoved.Clear();
                // lastClashNumber is written in the same flush as the rows numbered from it.
                dbc.Update(new ParamAsLong { id = 2, value = lastClashNumber });
            }

            /// <summary>
            /// Finds the resolved status id of the marker's custom workflow. Without one, it logs a
            /// warning and leaves both the marker and changed untouched. Otherwise it sets that
            /// status, submits the change with the RClashImport source, sets changed and counts the
            /// issue as closed.
            /// </summary>
            internal static void CloseIssueAsResolved(Marker m, ProgressData progress, ref bool changed)
            {
                var customization = ClashesAPI.Instance.currentCustomization;
                var workflowAutomation = customization.IssueAutomation;
                var customWorkflow = GetCustomWorkflowAndChangeTypeIfNeeded(m, workflowAutomation);
                var specialStatus1Id = customWorkflow.HasValue ? CustomStatusHelper.GetResolvedClashStatusId(customWorkflow.GetValueOrDefault()) : null;

                if (string.IsNullOrEmpty(specialStatus1Id))
                {
                    UnityEngine.Debug.LogWarning($"Can't find out specialStatus1Id for issue: {m.Id} | {m.Title}");
                    return;
                }

                m.CustomStatusExtend = new Marker.CustomStatusExt(specialStatus1Id, true);
                Marker.api.Change(m, SMarkerOperation.Src.RClashImport, false, true);

                changed = true;
                progress.stats.closedIssuesCount++;
            }

            /// <summary>
            /// Collects a clash's marker only when it is loaded, is now ManualyClosed, and the
            /// status stored on the clash was not already ManualyClosed, so each manual close is
            /// picked up once. Clashes without an issue are skipped.
            /// </summary>
            internal static void CollectManuallyClosedIssue(IClashBase clashBase, List<Marker> markers)
            {
                if (clashBase.IssueGUID != Guid.Empty)
                {
                    var marker = Marker.api.GetLoaded(clashBase.IssueGUID);
                    if (marker != null)
                    {
                        TypeHelperShared.LogTask("REV-21195");
                        if (clashBase.PrevIssueStatusExtend != Marker.StatusExt.ManualyClosed && marker.StatusExtend == Marker.StatusExt.ManualyClosed)
                        {
                            markers.Add(marker);
                        }
                    }
                }
            }

            /// <summary>
            /// When the linked marker is not loaded, the clash is unlinked from its issue, its
            /// review status is reset to NotReviewed, changed is set and the method returns true.
            /// The method never sets changed back to false, so a caller can gather the flag over
            /// many clashes.
            /// </summary>
            internal static bool ResetLostIssue(IClashBase clashBase, ref bool changed)
            {
                //якщо маркер не знайдено
                if (clashBase.IssueGUID != Guid.Empty)
                {
                    var marker = Marker.api.GetLoaded(clashBase.IssueGUID);
                    if (marker == null)
                    {
                        clashBase.IssueGUID = Guid.Empty;
                        clashBase.ReviewStatus = ClashReviewStatus.NotReviewed;
                        changed = true;
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
