/*
 * Runs a clash test across CAD instances split into two selection sides, and fetches one
 * attribute's values per entity as a dictionary. The clash test prepares the selection and ignore
 * rules, records selection counts and prepares tree states. It then builds one work item per
 * eligible instance pair and runs the items either in order or on a bounded number of parallel
 * tasks, feeding found pairs into accumulators. When allowedMaxDist is set, pairs go to a
 * near-pair accumulator, and one partner-less pair is then emitted per selected object that has
 * contacts. Shared state includes rule, runStat, progress and userCancelState, which parallel work
 * items read and may set.
 */
using amazon.lib;
using ralveto.db;
    using Newtonsoft.Json;
    using Evvirel;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Unity.Collections;
    using Unity.Jobs;
    using Unity.Mathematics;
    using UnityEngine;
    using ralveto;
    using static ralveto.Project;
    using static ralveto.Project.Props5;
    using static ralveto.Utils;
    using vim;
    using static ralveto.db.AttribBase;
    using static ralveto.Project.Props5.DBConnection;
    using static ralveto.Utils.GlobalConfig;

    partial class SceneBuilder 
    {
        private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
        {

            /// <summary>
            /// request_end runs in the finally block whatever runClashes returns or throws, so it
            /// follows every call, including early returns and cancellation.
            /// </summary>
            public async Task<TreeModelResult> RunClashesTestAsync(TreeModelSelectionCustom sCustom, Action? CheckingAndRestoringObjectIDsAction)
            {
                try
                {
                    // The null-forgiving operator only silences the nullable warning; a null
                    // action still reaches runClashes and is skipped by the ?.Invoke call below.
                    return await runClashes(sCustom, CheckingAndRestoringObjectIDsAction!);
                }
                finally
                {
                    request_end();
                }

                // Holds the whole test; its catch turns any exception into a result, so the outer
                // try only has to guarantee request_end.
                async Task<TreeModelResult> runClashes(TreeModelSelectionCustom sCustom, Action CheckingAndRestoringObjectIDsAction)
                {
                    try
                    {
                        // Each preparation step returns a TreeModelResult, and the first non-OK
                        // one ends the test before the later rule fields are assigned.
                        var result = await prepareSelection4ClashesTest(sCustom);
                        if (result != TreeModelResult.OK) return result;

                        {
                            var r = await prepareBothSearchSetIgnoreRules4ClashesTest(sCustom);
                            if (r.Item1 != TreeModelResult.OK) return r.Item1;
                            // The search-set ignore rules are stored on the shared rule only after
                            // their preparation succeeded; the property ignore rules below follow
                            // the same pattern.
                            rule.BothSearchSetIgnoreRules = r.Item2;
                        }

                        {
                            var r = prepareBothPropertyIgnoreRules4ClashesTest(sCustom);
                            if (r.Item1 != TreeModelResult.OK) return r.Item1;
                            rule.BothPropertyIgnoreRules = r.Item2;
                        }
                        (int CountAll, int CountSel) a4 = countSelected4ClashesTest(0);
                        (int CountAll, int CountSel) b4 = countSelected4ClashesTest(1);

                        // Counts for sides 0 and 1 are added to runStat with += rather than
                        // assigned, so totals accumulate across runs that share the same runStat.
                        runStat.selectedALinksCount += a4.CountAll;
                        runStat.selectedBLinksCount += b4.CountAll;
                        runStat.selectedACount += a4.CountSel; 
                        runStat.selectedBCount += b4.CountSel;

                        using (new LogStopwatch("ClashesPrepareTreeStatesForBroadPhase"))
                        {
                            // Broad-phase tree states are prepared before the object-ID action and
                            // before pair search; the same rule.RequireNumObjects later limits the
                            // clashed-object enumeration in the max-distance branch.
                            ClashesPrepareTreeStatesForBroadPhase(rule.RequireNumObjects);
                        }

                        using (var checkSw = new LogStopwatch("CheckingAndRestoringObjectIDs"))
                        {
                            CheckingAndRestoringObjectIDsAction?.Invoke();
                            // The elapsed milliseconds are divided by 1000 so runStat holds
                            // seconds.
                            runStat.CheckingAndRestoringObjectIDsElapsedSec = checkSw.ElapsedMilliseconds / 1000;
                        }

                        // A cancellation requested during preparation stops the test here, before
                        // any pair work is queued.
                        if (userCancelState.request) return TreeModelResult.Cancelled;

                        // Work is first collected as closures so the total count is known for the
                        // progress step scale before any item runs.
                        List<Action> listActions = new List<Action>();
                        List<Task> taskList = new List<Task>();
                        // конкурентность
                        LogStopwatch? sw = null;
                        // sw is assigned right after construction because the completion callback
                        // passed to the constructor must reach the stopwatch it belongs to; the
                        // callback stores FindPairElapsedSec when the using block ends.
                        using (var initT = new LogStopwatch($"FindPairs {a4.CountSel} <-> {b4.CountSel}", () => runStat.FindPairElapsedSec = sw!.ElapsedMilliseconds / 1000))
                        {
                            sw = initT;

                            // GetInstancesCadPartRegular(0) yields each instance together with an
                            // integer m that is handed on to the inner enumeration below.
                            foreach ((InstanceCadPartRegular instA, int m) r1 in GetInstancesCadPartRegular(0))// все не PC, которые выделены
                            {
                                // instA is a new local on each iteration, so every closure built
                                // in this loop keeps its own pair of instances.
                                var instA = r1.instA;
                                if (instA.clashesData.IsExistSelected())
                                {
                                    int indxB = r1.Item2;
                                    // With rule.NotCollideInSameModel the value passed to the
                                    // inner enumeration is m plus one instead of m.
                                    if (rule.NotCollideInSameModel) indxB++;
                                    foreach (var r2 in GetInstancesCadPartRegular(indxB)) // все не PC 
                                    {
                                        var instB = r2.Item1;
                                        // A pair is queued only when one instance has a selection
                                        // for the false side and the other for the true side, in
                                        // either order; two instances selected only on the same
                                        // side are skipped.
                                        if (
                                           (instA.clashesData.IsExistSelected(false) && instB.clashesData.IsExistSelected(true))
                                           || (instA.clashesData.IsExistSelected(true) && instB.clashesData.IsExistSelected(false))
                                            )
                                        {
                                            listActions.Add(() =>
                                            {
                                                // The per-pair stopwatch exists only when the
                                                // CLASHES log flag is on; otherwise _ is null, which
                                                // a using declaration accepts without disposing
                                                // anything.
                                                using var _ = GlobalConfig.HasLogFlags(LogFlag.CLASHES)
                                                ? new LogStopwatch($"findPair: {instA.Name} ({instA.entityID}) vs {instB.Name} ({instB.entityID})", null, true, false)
                                                : null;

                                                var (bbb, pairs) = instA.clashesData.FindPairs(
                                                    instB,
                                                    rule,
                                                    userCancelState,
                                                    filterPair,
                                                    progress
                                                );
                                                // Found pairs are handed on only when
                                                // isRequiredAllPartTest is set and FindPairs
                                                // returned a list.
                                                if (isRequiredAllPartTest && pairs != null)
                                                {
                                                    foreach (var pair in pairs)
                                                    {
                                                        // In max-distance mode every pair goes into
                                                        // accumNearPair; otherwise it goes straight to
                                                        // accum.
                                                        if (allowedMaxDist)
                                                        {
                                                            accumNearPair(pair);
                                                        }
                                                        else
                                                        {
                                                            accum(pair);
                                                        }
                                                    }
                                                }
                                            });
                                        }
                                    }
                                }
                            }

                            // PC instances are paired only in the normal mode; in max-distance
                            // mode they are left out entirely.
                            if (!allowedMaxDist)
                            {
                                foreach (var instA in GetInstancesCadPartPC())
                                {
                                    // The ?. guard drops PC instances without clashesData; the
                                    // inner loop uses the regular enumeration with no index and
                                    // the same two-side condition as above.
                                    if (instA.clashesData?.IsExistSelected() == true)
                                    foreach (var instB in GetInstancesCadPartRegular())
                                    {
                                        if ((instA.clashesData.IsExistSelected(false) && instB.clashesData.IsExistSelected(true))
                                            || (instA.clashesData.IsExistSelected(true) && instB.clashesData.IsExistSelected(false))
                                            )
                                            {
                                            listActions.Add(() =>
                                            {
                                                // Here accum is passed in the position that
                                                // filterPair takes in the regular-pair call.
                                                instA.clashesData.FindPairs(instB, rule, userCancelState, accum
                                                    , progress);
                                            });
                                        } 
                                    }
                                }
                            }

                            if (listActions.Count() > 0)
                            {
                                // Each work item gets an equal share of the clashing progress;
                                // with 4 items the step scale is 0.25, and progressPushed records
                                // that a scale was pushed.
                                progress.clashing.PushStepScale(1.0 / listActions.Count());
                                progressPushed = true;
                                // The developer flag runs every item in order on the current
                                // thread, with no semaphore and no cancellation check between
                                // items here.
                                if (developerFlags.HasFlag(DeveloperFlags.CD_NoParallelTasks))
                                {
                                    foreach (var act in listActions)
                                    {
                                        act();
                                    }
                                }
                                else
                                {
                                    // The semaphore starts with MaxConcurrency free slots, so at
                                    // most that many items run act at once even though a task is
                                    // started for every item.
                                    int maxConcurrency = GlobalConfig.MaxConcurrency();
                                    using var concurrencySemaphore = new SemaphoreSlim(
                                        initialCount: maxConcurrency,
                                        maxCount: maxConcurrency);

                                    foreach (var act in listActions)
                                    {
                                        taskList.Add(Task.Factory.StartNew(() =>
                                        {
                                            try
                                            {
                                                // Waiting with the token lets queued tasks leave as
                                                // soon as cancellation is signalled; a task that
                                                // leaves here never took a slot, which is why this
                                                // return sits before the try whose finally releases
                                                // it.
                                                concurrencySemaphore.Wait(userCancelState.Token);
                                            }
                                            catch (OperationCanceledException)
                                            {
                                                return;
                                            }
                                            try
                                            {
                                                // Items that get a slot after cancellation skip
                                                // their work but still release the slot.
                                                if (!userCancelState.request)
                                                {
                                                    act();
                                                }
                                            }
                                            catch
                                            {
                                                // A failing item sets the cancel request so items
                                                // still waiting skip their work, then rethrows;
                                                // Task.WhenAll passes the exception to the outer
                                                // catch, where the flag is already set and the
                                                // result becomes Cancelled.
                                                if (!userCancelState.request)
                                                    userCancelState.request = true;
                                                throw;
                                            }
                                            finally
                                            {
                                                TryReleaseSemaphore(concurrencySemaphore, "RunClashesTestAsync");
                                            }
                                        }));
                                    }

                                    // The semaphore is disposed only when this block ends, after
                                    // WhenAll has seen every task finish.
                                    await Task.WhenAll(taskList);
                                }
                            }
                            else
                            {
                                // With nothing to pair, progress is advanced by a full step so the
                                // clashing stage still completes.
                                Log.Write("No clash tasks!");
                                progress.clashing.step(1);
                            }

                            // In max-distance mode, after the pair search, each selected object on
                            // the false side that has contacts becomes a pair with an empty second
                            // object.
                            if (allowedMaxDist)
                            {
								using var _ = new LogStopwatch("FindNotClashedPair");
                                var clashesCount = 0;
                                // найти 1 пару объектов из ближайщих объектов
                                foreach (var instA in GetInstancesCadPartRegular())
                                {
                                    if (instA.clashesData.IsExistSelected(false))
                                    {
                                        // Cancellation is checked once per instance, not per
                                        // object.
                                        if (userCancelState.request)
                                        {
                                            Log.Write("cancelled");
                                            break;
                                        }

                                        var cl = instA.clashesData;
                                        Log.Write(LogFlag.CD_PERFORMANCE_DATA, $"{instA.Name} ({instA.entityID}): {cl.NumObjClashes()} objs has contacts");
                                        // Object indices come from the instance's clash data,
                                        // limited by rule.RequireNumObjects as in the broad-phase
                                        // preparation.
                                        foreach (var indxObj in cl.GetSelectedClashedObjsEnumerator(0, rule.RequireNumObjects))
                                        {
                                            var objAccess = new ObjRegularAccess(instA, indxObj);
                                            ObjectMem objA = objAccess.instanceCadPart.cadPart.getObject(objAccess.indxObj);

                                            // The second side is a default ObjID with 0, false and
                                            // -1 in the remaining slots, and the pair is marked as
                                            // a new or reopened required clash.
                                            var cp = new ClashesPair(
                                                new ObjID(instA.index, indxObj),
                                                objA.tree_index,
                                                new ObjID(),
                                                0, false, -1);
                                            cp.IsNewOrReopenRequiredClash = true;

                                            if (THIS.Obj_GetAABB(objAccess, out var min, out var max))
                                            {
                                                // The center is the midpoint of the object's box,
                                                // e.g. min (0,0,0) and max (2,4,6) give (1,2,3), and
                                                // it is converted from viewer to world coordinates.
                                                UnityEngine.Vector3 center = (max + min) / 2;
                                                cp.center = THIS.project.bind3D.ConvertViewerToWorld(new vim.Vector3d(center.x, center.y, center.z));
                                            }
                                            else
                                            {
                                                // A missing box is logged only once, and the pair is
                                                // still accumulated without a center being set.
                                                Log.WriteOnce("error getting obj box");
                                            }
                                            accum(cp);
                                        }

                                        // clashesCount adds NumObjClashes for each instance and is
                                        // written into the stopwatch's ExtInfo after the loop.
                                        clashesCount += cl.NumObjClashes();
                                    }
                                }
                                _.ExtInfo = $"unique clashesCount={clashesCount}";
                            }
                        }

                        // A completed run still reports Cancelled if the flag was raised at any
                        // point, including by a failing work item.
                        return userCancelState.request ? TreeModelResult.Cancelled: TreeModelResult.OK;

                    }
                    catch (Exception ex)
                    {
                        // On any exception the selection is cleared before logging, and the result
                        // depends on whether cancellation was requested.
                        unSelectedAll();
                        Log.Write(ex.ToString());
                        return (userCancelState.request ? TreeModelResult.Cancelled : TreeModelResult.UnexpectedError);
                    }
                }
            }
         

            /// <summary>
            /// Wraps GetQuickAttribValuesAsync for a single attribute and turns its items into a
            /// dictionary keyed by EntityID, with values produced by elementSelector; the
            /// dictionary is null whenever the ResultInfo is not Ok.
            /// </summary>
            public async Task<(ResultInfo ri, Dictionary<EntityID, string> dic)> QuickAttribStringValuesAsync
            (
                List<EntityID> entityIds, 
                AttribBase attrib,
                bool cached,
                AttribBase.FlagsEnum flags,
                string component,
                Func<TreeModelResultQuickAttribValues.Item, string> elementSelector,
                bool Internal = false
            )
            {
                // The single attribute is sent as a one-item list, null and 0 fill the two
                // following parameters, and Internal is passed through.
                var res = await GetQuickAttribValuesAsync(
                        entityIds,
                        new List<AttribBase>() { attrib },
                        cached,
                        flags,
                        null,
                        0,
                        Internal);

                if (res.Result != TreeModelResult.OK)
                {
                    Log.Write($"{component}: error '{res.Result}' on getting {attrib.name} stage");
                    // component and attrib.name only label the log message; the TreeModelResult is
                    // converted to a ResultInfo.
                    return (TreeModelResult2ResultInfo(res.Result), null);
                }

                try
                {
                    // ToDictionary throws if two items share an EntityID or if elementSelector
                    // throws, and both cases land in the catch below.
                    return (ResultInfo.Ok, res.Items.ToDictionary(
                        item => item.EntityID, elementSelector));
                }
                catch (Exception ex)
                {
                    Log.Write($"{component}: unexpcted error on preparing {attrib.name} data: {ex.Message}");
                    // Any failure while building the dictionary is reported as ID_CODE_ERROR with
                    // no further detail.
                    return (new ResultInfo(amazon.lib.Result.ID_CODE_ERROR, null, null), null);
                }
            }

        }
    }
