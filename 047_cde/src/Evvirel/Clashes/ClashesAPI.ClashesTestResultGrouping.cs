using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using UnityEngine;
using aux;
using static Evvirel.Clashes.SClashesTestCustomization;
using static Evvirel.Clashes.SClashesTestGrouping;
using amazon.lib;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace Evvirel.Clashes
{public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult : IClashesTestResult
        {
            /// <summary>
            /// Splits one list into sub-lists by the metadata string of each clash. groupsByString
            /// on the context is shared scratch space, so it must be empty on entry and is cleared
            /// on exit; otherwise clashes from a previous input list would leak into these groups.
            /// </summary>
            void groupindByStringKey(MetadataContext context, Item groupingItem, List<Clash> lst, List<List<Clash>> result)
            {
                foreach (var clash in lst)
                {
                    string key = getClashMetadata(context, ref groupingItem, clash);
                    // A null key is folded into the empty-string group, so such clashes still form
                    // a group rather than throwing on the dictionary key.
                    if (key == null)//should never happens
                        key = string.Empty;
                    if (context.groupsByString.TryGetValue(key, out var grp))
                        grp.Add(clash);
                    else
                        context.groupsByString.Add(key, new List<Clash> { clash });
                }

                // Group order follows the dictionary's enumeration order, not the order of the
                // clashes.
                foreach (var val in context.groupsByString.Values)
                {
                    result.Add(val);
                }
                context.groupsByString.Clear();
            }
#if REPEAT_OF_GROUPCLASHESBYATTRIBVALUE // reads a head-model database the tree does not write; groupClashesByAttribValue (ClashesAPI.ClashesTestResultRun.cs) groups by the scene's attribute values
            /// <summary>
            /// Groups by a database attribute through the head model. A non-success result is
            /// returned unchanged and nothing is added to result.
            /// </summary>
            async Task<ResultInfo> groupindByPropertyKeyAsync(MetadataContext context, Item groupingItem, ralveto.db.Attrib attrib, List<Clash> lst, List<List<Clash>> result)
            {
                var res = await context.headModel.Value.GroupByAttrib(attrib, lst);
                if (res.res != (int)Result.Success)
                {
                    return res;
                }
                foreach (var list in res.data)
                {
                    Log.Write("Property Metadata:" + list.Key);

                    // Clashes with no value for the property are left out of every group, so they
                    // stop being grouped here.
                    if (string.IsNullOrEmpty(list.Key))//No value are Skipped
                        continue;

                    // Each returned id is mapped back through guidToClashMap; an id missing from
                    // that map throws KeyNotFoundException.
                    var val = list.Value.ConvertAll(new Converter<ralveto.db.Id, Clash>(s => context.guidToClashMap[IdUtil.GetGuid(s)]));
                    result.Add(val);
                }
                context.groupsByString.Clear();
                return ResultInfo.Ok;
            }


#endif
            /// <summary>
            /// Rebuilds the automatic groups. Order matters: stale automatic groups are removed
            /// first, then only ungrouped, unissued, unreviewed clashes are regrouped, each rule
            /// splits every current group further, and statuses are updated last.
            /// </summary>
            async Task<ResultInfo> groupingClashesAsync(MetadataContext context, SClashesTestCustomization custom, ProgressData progress)
            {
                RunTestStat runStat = progress.stats;
                progress.grouping_Progress = 0.0f;
                Stopwatch watchGlobal = Stopwatch.StartNew();
                {
                    // remove old groups
                    List<Group> groupsToRemove = null;
                    // Only groups that are automatic, not linked to an issue and not reviewed are
                    // removed; manual, issued or reviewed groups and their clashes are kept.
                    foreach (var group in groups.Values)
                        if (group.IssueGUID == Guid.Empty && group.ReviewStatus == ClashReviewStatus.NotReviewed
                            && !group.IsManual)
                        {
                            if (groupsToRemove == null)
                                groupsToRemove = new List<Group>();
                            groupsToRemove.Add(group);
                        }
                    if (groupsToRemove != null) 
                        removeGroups(groupsToRemove);
                }

                List<List<Clash>> all = new List<List<Clash>>();
                var initialList = new List<Clash>();
                foreach (var clash in clashes.Values)
                {
                    if (clash.GroupGUID == Guid.Empty && clash.IssueGUID == Guid.Empty
                        && clash.ReviewStatus == ClashReviewStatus.NotReviewed)
                        initialList.Add(clash);
                }
                // With nothing to group the method returns before the status updates and before
                // progress is set to 1.
                if (initialList.Count == 0)
                    return ResultInfo.Ok;
                all.Add(initialList);

                SClashesTestGrouping grouping = custom.Grouping;
                // Progress budget: 0 or 0.5 for metadata collection, then the rules share what
                // remains minus 0.1 reserved for naming. Example outside a test run with 2 rules:
                // rule 0 starts at 0.5, rule 1 at 0.7.
                float metadataProgressPersents = 0.0f;
                const float namingComputePersents = 0.1f;
                // Metadata is computed here only on regroup; on a test run it is assumed to be
                // computed already.
                if (!context.IsRunTest)
                {
                    metadataProgressPersents = 0.5f;
                    int i = 0;
                    var _all = all[0];
                    foreach (var clash in _all)
                    {
                        computeClashMetadata(clash, context, custom.ClashMetadata, runStat);
                        ++i;
                        progress.grouping_Progress = metadataProgressPersents * ((float)i / _all.Count);
                    }
                }

                if (grouping.Items?.Count > 0)
                {
                    int rulesCounter = 0;
                    foreach (var item in grouping.Items)
                    {
                        progress.grouping_Progress = metadataProgressPersents + (1.0f - metadataProgressPersents - namingComputePersents)* (rulesCounter / (float)grouping.Items.Count);
                        List<List<Clash>> new_all = new List<List<Clash>>();
                        // A rule whose metadata was not collected is skipped and leaves the
                        // current grouping unchanged, though it still advances the progress
                        // counter.
                        if (context.validMetadata.Contains(item.Type))
                        {
                            Stopwatch watchType = Stopwatch.StartNew();
                            switch (item.Type)
                            {
                                case (int)TypeEnum.Selection:
                                    {
                                        foreach (var all_item in all)
                                        {
                                            groupindByEntityIdKey(context, item, all_item, new_all);
                                        }
                                        all = new_all;
                                        break;
                                    }
                                case (int)TypeEnum.Level:
                                case (int)TypeEnum.Grid:
                                case (int)TypeEnum.Room:
                                case (int)TypeEnum.Zone:
                                case (int)TypeEnum.Area:
                                case (int)TypeEnum.Space:
                                    {
                                        foreach (var all_item in all)
                                        {
                                            groupindByStringKey(context, item, all_item, new_all);
                                        }
                                        all = new_all;
                                        break;
                                    }

                                case (int)TypeEnum.Proximity:
                                    {
                                        foreach (var all_item in all)
                                        {
                                            groupingByBroximity(context, item, all_item, new_all);
                                        }
                                        all = new_all;
                                        break;
                                    }

                                case (int)TypeEnum.ChainedProximity:
                                    {
                                        foreach (var allitem in all)
                                        {
                                            groupingByChainedBroximity(context, item, allitem, new_all);
                                        }
                                        all = new_all;
                                        break;
                                    }

                                case (int)TypeEnum.Property:
                                    {
                                        // A property rule without a condition leaves the grouping
                                        // unchanged.
                                        if (item.Property.Condition != null)
                                        {
                                            var attrib = item.Property.Condition.GetAttrib();
                                            foreach (var allitem in all)
                                            {
                                                var res = await groupClashesByAttribValue(context, allitem, item, attrib, new_all);
                                                // A failure aborts the whole grouping after old
                                                // groups were already removed and before any new
                                                // groups are created.
                                                if (!res.IsOk)
                                                    return res;
                                            }
                                            all = new_all;
                                        }
                                    }
                                    break;
                            }
                            watchType.Stop();
                            runStat.debugGroupingsString += $"\n grouping {aux.EnumUtil.FromInt(item.Type, TypeEnum.GroupAllTogether)}  {watchType.ElapsedMilliseconds} ms";
                        }
                        ++rulesCounter;
                    }

                    // Rules run only when grouping.Items is non-empty; with no rules no new groups
                    // are created and only the status pass below runs.
                    foreach (var lst in all)
                    {
                        if (lst?.Count > 0)
                        {
                            var computeNameRes = await BuildGroupName(context, lst, grouping);
                            ResultInfo res = computeNameRes.Item1;
                            string name = computeNameRes.Item2;
                            if (!res.IsOk)
                            {
                                return res;
                            }

                            // GroupGUID is set on every member before the group is registered, so
                            // each clash points at exactly one new group.
                            var group = createGroup(name, false);

                            foreach (var clash in lst)
                                clash.GroupGUID = group.GUID;

                            var groupExt = new GroupExt(group);
                            foreach (var clash in lst)
                                groupExt.clashes.Add(clash.GUID, clash);
                            groupExts.Add(group.GUID, groupExt);
                        }
                    }
                }

                // update group's status
                foreach (var groupExt in groupExts.Values)
                {
                    Group group = groupExt.group;
                    // A group becomes Approved only when all its clashes are approved; an empty
                    // group counts as complete.
                    if (group.IssueGUID == Guid.Empty && group.ReviewStatus == ClashReviewStatus.NotReviewed && !group.IsManual)
                    {
                        bool isComplete = true;
                        foreach (var clash in groupExt.clashes.Values)
                        {
                            if (!clash.IsApproved)
                            {
                                isComplete = false;
                                break;
                            }
                        }
                        if (isComplete)
                           group.ReviewStatus = ClashReviewStatus.Approved;
                    }
                }

                // update clashes individual status
                foreach (var clash in clashes.Values)
                {
                    // Clashes left outside any group get their own approved status here.
                    if (clash.GroupGUID == Guid.Empty && clash.IssueGUID == Guid.Empty &&
                        clash.ReviewStatus == ClashReviewStatus.NotReviewed && clash.IsApproved)
                    {
                        clash.ReviewStatus = ClashReviewStatus.Approved;
                    }
                }

                watchGlobal.Stop();
                runStat.debugGroupingTotalElasped = watchGlobal.ElapsedMilliseconds;
                progress.grouping_Progress = 1.0f;

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Breadth-first clustering: each level adds, for every unclustered clash within dist
            /// of some clash of the previous level, the closest such link. The bounding box of the
            /// whole chain must keep a diagonal under MaxChainLength, so chains cannot grow without
            /// limit.
            /// </summary>
            void groupingByChainedBroximity(MetadataContext context, Item item, List<Clash> allClashes, List<List<Clash>> resultGroups)
            {
                // isInCluster is reused scratch on the context, refilled with one false per clash
                // and cleared on exit.
                if (context.isInCluster == null)
                    context.isInCluster = new List<bool>(allClashes.Count);
                else
                    context.isInCluster.Clear();
                List<bool> isInCluster = context.isInCluster;
                for (int i = 0; i < allClashes.Count; ++i)
                    isInCluster.Add(false);
                float dist = item.ChainedProximity.Distance;
                float distSqr = dist * dist;
                float cellSize = item.ChainedProximity.MaxChainLength;
                float cellSizeSqr = cellSize * cellSize;
                var curLevelNeighboursDict = new Dictionary<int, Edge>();
                var curLevelNeighbours = new List<int>();

                for (int i = 0; i < allClashes.Count; ++i)
                {
                    if (!isInCluster[i])
                    {
                        List<Clash> levelCluster = new List<Clash>();
                        curLevelNeighbours.Clear();
                        curLevelNeighbours.Add(i);
                        Vector3 cur = allClashes[i].Center;
                        Vector3 min = cur;
                        Vector3 max = cur;
                        levelCluster.Add(allClashes[i]);
                        isInCluster[i] = true;

                        while (curLevelNeighbours.Count > 0)
                        {
                            for (int k = 0; k < curLevelNeighbours.Count; ++k)
                            {
                                int left_indx = curLevelNeighbours[k];
                                Vector3 left = allClashes[left_indx].Center;

                                for (int j = 0; j < allClashes.Count; ++j)
                                {
                                    if (!isInCluster[j])
                                    {
                                        Vector3 clashPos = allClashes[j].Center;
                                        Vector3 newMax = SectionBoxHelperShared.Increase(max, clashPos);
                                        Vector3 newMin = SectionBoxHelperShared.Decrease(min, clashPos);

                                        // The box is widened as soon as a candidate is accepted,
                                        // even before it joins at the end of the level, so later
                                        // candidates in the same level are checked against the
                                        // larger box.
                                        if ((newMax - newMin).sqrMagnitude >= cellSizeSqr)
                                            continue;

                                        var delta = (clashPos - left);
                                        // Per-axis rejection avoids the squared-distance
                                        // calculation for far points.
                                        if (Mathf.Abs(delta.x) > dist || Mathf.Abs(delta.y) > dist || Mathf.Abs(delta.z) > dist)
                                            continue;
                                        var sqrDist = delta.sqrMagnitude;
                                        if (sqrDist >= distSqr)
                                            continue;
                                        var edge = new Edge(left_indx, j, sqrDist);
                                        // Keyed by target index, so a clash reachable from several
                                        // members of the level is added only once, through its
                                        // nearest link.
                                        if (curLevelNeighboursDict.TryGetValue(edge.indx2, out var oldE))
                                        {
                                            if (edge.sqrDistance < oldE.sqrDistance)
                                            {
                                                curLevelNeighboursDict[edge.indx2] = edge;
                                            }
                                        }
                                        else
                                        {
                                            curLevelNeighboursDict[edge.indx2] = edge;
                                        }
                                        min = newMin;
                                        max = newMax;
                                    }
                                }
                            }
                            curLevelNeighbours.Clear();

                            foreach (var edge in curLevelNeighboursDict.Values)
                            {
                                levelCluster.Add(allClashes[edge.indx2]);
                                isInCluster[edge.indx2] = true;
                                curLevelNeighbours.Add(edge.indx2);
                            }
                            curLevelNeighboursDict.Clear();
                        }
                        resultGroups.Add(levelCluster);
                    }
                }

                context.isInCluster.Clear();
            }

            /// <summary>
            /// Single pass: each unclustered clash seeds a cluster and absorbs later unclustered
            /// clashes through TryConsumeClash, so the result depends on the order of the list.
            /// </summary>
            void groupingByBroximity(MetadataContext context, Item item, List<Clash> clashes, List<List<Clash>> result)
            {
                if (context.isInCluster == null)
                    context.isInCluster = new List<bool>(clashes.Count);
                else
                    context.isInCluster.Clear();
                var isInCluster = context.isInCluster;
                for (int i = 0; i < clashes.Count; ++i)
                    isInCluster.Add(false);
                float clusterRadius = item.Proximity.Distance;
                for (int i = 0; i < clashes.Count; i++)
                {
                    if (!isInCluster[i])
                    {
                        Clash clash = clashes[i];
                        List<Clash> newCluster = new List<Clash>() { clash };
                        var clusterPos = clash.Center;
                        float radiusOfConsumedClashes = 0;
                        for (int j = i + 1; j < clashes.Count; j++)
                        {
                            if (!isInCluster[j])
                            {
                                Clash c = clashes[j];
                                if (TryConsumeClash(ref clusterPos, ref radiusOfConsumedClashes, clusterRadius, c.Center))
                                {
                                    isInCluster[j] = true;
                                    newCluster.Add(c);
                                }
                            }
                        }
                        result.Add(newCluster);
                    }
                }
                context.isInCluster.Clear();
            }

            /// <summary>
            /// Greedy absorb test for proximity grouping. The cluster is a sphere centred at
            /// clusterPos with radius radiusOfConsumedClashes, starting as a single point of radius
            /// 0. A point is accepted if it lies within clusterRadius plus the remaining slack
            /// (clusterRadius - consumed radius); on acceptance outside the current sphere the
            /// sphere grows to just enclose it. Returns true when the point was consumed;
            /// clusterPos and the radius are updated only in the growing case.
            /// </summary>
            public static bool TryConsumeClash(ref Vector3 clusterPos, ref float radiusOfConsumedClashes, float clusterRadius, Vector3 clashPos)
            {
                // check if clashPos lies within the cluster and consume it if it is so otherwise return false
                Vector3 delta = clashPos - clusterPos;
                // prop shrinks as the cluster grows: with clusterRadius 5 and consumed radius 0 a
                // point up to 10 away is accepted, with consumed radius 5 only up to 5.
                float dif = clusterRadius - radiusOfConsumedClashes;
                float prop = clusterRadius + dif;
                // Cheap per-axis box test before computing the square root in magnitude.
                if (Mathf.Abs(delta.x) <= prop && Mathf.Abs(delta.y) <= prop && Mathf.Abs(delta.z) <= prop)
                {
                    float multiplier = delta.magnitude;
                    // Zero distance is checked first so the division by multiplier below never
                    // divides by zero.
                    if (multiplier == 0 || multiplier <= radiusOfConsumedClashes)
                        return true;
                    if (multiplier <= prop)
                    {
                        // the clash lies between the cluster clash and radius of the consumed clashes then we need to calculate the new cluster pos and its radius
                        float movedLength = (multiplier - radiusOfConsumedClashes) / 2;
                        radiusOfConsumedClashes = radiusOfConsumedClashes + movedLength;
                        Vector3 v = delta / multiplier;
                        clusterPos = clusterPos + (v * movedLength);
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Copies the current customization, then either validates naming for a test run or
            /// resets metadata settings for a regroup, before building the context.
            /// </summary>
            async Task<(ResultInfo, MetadataContext, SClashesTestCustomization)> prepareContextAndCustomForRunOrRegroup(CancellationToken cancellationToken, bool isRunTest)
            {
                var custom = ClashesAPI.Instance.currentCustomization.body;
                if (isRunTest)
                    validateClashNaming(ref custom);
                else
                    custom.ClashMetadata = new SClashesTestClashMetadata();
                validateClashMetadata(ref custom);
                MetadataContext context = createMetadataContext(isRunTest, ref custom);
                
                if (custom.ClashMetadata.IsZone || custom.ClashMetadata.CollectAll)
                {
                    var resultZones = await SceneBuilder.Instance.UpdateZonesAsync(cancellationToken, true);
                    // Only an aborted zone update stops preparation; other failures of that update
                    // are ignored.
                    if (resultZones.res == Result.Aborted)
                        return (resultZones, context, custom);
                }

                if (custom.ClashMetadata.IsGrid || custom.ClashMetadata.CollectAll)
                {
                    var grids = ClashesAPI.Instance.currentCustomization.GridModels;
                    context.GridsIntersectionCache = SceneBuilder.Instance.GenerateGridsIntersectionCache(grids);
                    // When grid models are linked, the proximity settings come from the grid
                    // models; otherwise they come from the visual settings.
                    bool isUsingLink = grids.LinkIdNameds != null;
                    context.GridsStoreInProximity = isUsingLink ? grids.IsStoreGridIntersectionsInProximity : global::project.settings.VisualTabModelImpl.Instance.Grids.IsStoreGridIntersectionsInProximity;
                    context.GridsProximityValue = isUsingLink ? grids.ProximityOfGridIntersections : global::project.settings.VisualTabModelImpl.Instance.Grids.ProximityOfGridIntersections;
                }
                return (ResultInfo.Ok, context, custom);
            }
        }
    }
}
