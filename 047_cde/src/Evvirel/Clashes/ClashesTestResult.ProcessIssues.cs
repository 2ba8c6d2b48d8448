/*
 * Synchronises the issues linked to stored clashes and clash groups with the latest test result,
 * and declares the row, grouping and key types this partial class uses. ProcessIssues visits every
 * clash and then every group. For each one it loads the linked issue by IssueGUID and picks an
 * action with GetActionForIssuesGroup. ExecuteAction then applies that action: a workflow status
 * change, new rclash data and an optional viewpoint or screenshot rebuilt through TestSingleClash.
 * Entries marked for removal are dropped after both loops, and flushChanges then saves the
 * changes. RemovedRClashComment and RemovedRClashStatus use PrevIssueStatusExtend to notice, once
 * per change, when an issue moves into or out of ManualyClosed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using static global::SceneBuilder;
using UnityEngine;
using vim;
using vim.AppOp;
using static vim.Marker;
using Vector3 = UnityEngine.Vector3;

#pragma warning disable CS0618 // Type or member is obsolete

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult : IClashesTestResult
        {
            /// <summary>
            /// Returns the newest diff comment that set the issue to ManualyClosed, but only when
            /// the stored previous status was something else and the loaded issue is now
            /// ManualyClosed. In that case it saves the new status in PrevIssueStatusExtend and
            /// sets changed so the caller saves it. The method returns null when IssueGUID is
            /// empty, when the issue is not loaded, when there was no such change, or when no
            /// matching comment exists.
            /// </summary>
            static vim.Marker.Comment RemovedRClashComment(IClashBase clashBase, ref bool changed)
            {
                if (clashBase.IssueGUID != Guid.Empty)
                {
                    var loaded = vim.Marker.api.GetLoaded(clashBase.IssueGUID);
                    TypeHelperShared.LogTask("REV-21195");
                    // Catches the change into ManualyClosed by comparing the status recorded last
                    // time with the status the loaded issue has now.
                    if (loaded is not null && clashBase.PrevIssueStatusExtend != vim.Marker.StatusExt.ManualyClosed && loaded.StatusExtend == vim.Marker.StatusExt.ManualyClosed)
                    {
                        vim.Marker.Comment removedRclashComment = null;
                        List<vim.Marker.Comment> list = loaded.Comments;
                        // Walks from the end of the comment list so the most recent matching
                        // comment wins, and stops at the first match.
                        for (int num = list.Count - 1; num >= 0; num--)
                        {
                            var c = list[num];
                            vim.Marker.DiffComment diffComment = c as vim.Marker.DiffComment;
                            // Only diff comments whose Fields value has the bit 16 set count here,
                            // and their new state must also be ManualyClosed.
                            if (diffComment is not null && ((long)diffComment.Fields & 16) != 0L)
                            {
                                StatusExt? statusExtend = diffComment.New?.StatusExtend;
                                StatusExt manualyClosed = vim.Marker.StatusExt.ManualyClosed;
                                // If New is null the nullable stays empty and the comment is
                                // skipped.
                                if (statusExtend.HasValue && statusExtend.GetValueOrDefault() == manualyClosed)
                                {
                                    removedRclashComment = c;
                                    break;
                                }
                            }
                        }

                        // When no comment matches, PrevIssueStatusExtend is left as it was, so the
                        // same change is found again on the next call.
                        if (removedRclashComment is not null)
                        {
                            clashBase.PrevIssueStatusExtend = loaded.StatusExtend;
                            changed = true;
                            return removedRclashComment;
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Mirror of RemovedRClashComment: returns true once, when the recorded previous status
            /// was ManualyClosed and the loaded issue has since left that status. It stores the new
            /// status so later calls return false until the issue is recorded as ManualyClosed
            /// again.
            /// </summary>
            static bool RemovedRClashStatus(IClashBase clashBase, ref bool changed)
            {
                if (clashBase.IssueGUID != Guid.Empty)
                {
                    var loaded = vim.Marker.api.GetLoaded(clashBase.IssueGUID);
                    if (loaded is not null)
                    {
                        TypeHelperShared.LogTask("REV-21195");
                        if (clashBase.PrevIssueStatusExtend == vim.Marker.StatusExt.ManualyClosed && loaded.StatusExtend != vim.Marker.StatusExt.ManualyClosed)
                        {
                            clashBase.PrevIssueStatusExtend = loaded.StatusExtend;
                            changed = true;
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Holds a template and a comment fixed at construction, plus a set of clash Guids that
            /// can still change, in which duplicate Guids collapse to one entry.
            /// </summary>
            public class OverrideClashIssueGeneration
            {
                public readonly IssueTemplateData template;
                public readonly string comment;
                public HashSet<Guid> clashes = new();

                public OverrideClashIssueGeneration(IssueTemplateData template, string comment)
                {
                    this.template = template;
                    this.comment = comment;
                }
            }

            /// <summary>
            /// Pairs a Group with its member clashes keyed by Guid. ProcessIssues uses these
            /// members to work out the group status, to build its rclash, and to remove them
            /// together with the group.
            /// </summary>
            private class GroupExt
            {
                public Group group { get; }
                public Dictionary<Guid, Clash> clashes { get; }

                public GroupExt(Group group)
                {
                    this.group = group;
                    this.clashes = new Dictionary<Guid, Clash>();
                }
            }


            #region Database
            
            
            /// <summary> Rows of the Param table (row 1 holds the format). </summary>
            enum ParamIDX
            {
                /// <summary>
                /// Used as the primary key id of a row in the Param table.
                /// </summary>
                LastClashNumber = 2,
            }

            /// <summary>
            /// ParamAsInt, ParamAsLong and ParamAsBlob all map the same Param table and differ only
            /// in the type of value, so the class chosen decides how a row's value is read.
            /// </summary>
            [SQLite.Table("Param")]
            public class ParamAsInt
            {
                [SQLite.PrimaryKey]
                public int id { get; set; }
                public int value { get; set; }
            }

           
            [SQLite.Table("Param")]
            public class ParamAsLong
            {
                [SQLite.PrimaryKey]
                public int id { get; set; }
                public long value { get; set; }
            }

           
            [SQLite.Table("Param")]
            public class ParamAsBlob
            {
                [SQLite.PrimaryKey]
                public int id { get; set; }
                public byte[] value { get; set; }
            }

            /// <summary>
            /// Each Clash row stores one clash as a byte body under an auto-increment id.
            /// </summary>
            [SQLite.Table("Clash")]
            public class dbClash
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement]
                public long id { get; set; }
                public byte[] body { get; set; }
            }

            /// <summary>
            /// Same layout as dbClash, for the ClashesGroup table.
            /// </summary>
            [SQLite.Table("ClashesGroup")]            
            public class dbGroup
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement]
                public long id { get; set; }
                public byte[] body { get; set; }
            }

            #endregion

            #region Types

            /// <summary>
            /// State shared while clashes are grouped by metadata: the enabled grouping types,
            /// buckets keyed by entity id, string or long value, a list for clashes without the
            /// property, grid and level settings, and labels.
            /// </summary>
            private class MetadataContext
            {
                public bool IsRunTest;
                public HashSet<int> validMetadata;

                public Dictionary<ralveto.Project.Props5.EntityID, List<Clash>> groupsByEntityID;
                public Dictionary<string, List<Clash>> groupsByString;
                public Dictionary<long, List<Clash>> groupsByLong;
                public List<Clash> groupNoProp;

                public List<GridIntersection> GridsIntersectionCache;
                public List<bool> isInCluster;
                public ralveto.Project.Props5.EntityID LinkIdLevels;
                public bool IsUseLevelAboveClash;
                public bool GridsStoreInProximity;
                public float GridsProximityValue;
                public LocalizationContext LocalizationCtx;

                /// <summary>
                /// Casts the enum to int because validMetadata holds plain ints, and throws if
                /// validMetadata was never assigned.
                /// </summary>
                public bool IsValid(SClashesTestGrouping.TypeEnum type) => validMetadata.Contains((int)type);
            }

            private struct LocalizationContext
            {
                public string Group, NoValue, Empty, NoSpace, NoArea, NoZone, NoRoom, NoGrid, NoLevel;

                /// <summary>
                /// Builds the fixed English labels used for group names and missing values.
                /// </summary>
                public static LocalizationContext Create()
                {
                    TypeHelperShared.LogTask("REV-20456");
                    return new ClashesAPI.ClashesTestResult.LocalizationContext
                    {
                        Group = "Group",
                        NoValue = "No value",
                        Empty = "Empty",
                        NoSpace = "No space",
                        NoArea = "No area",
                        NoZone = "No zone",
                        NoRoom = "No room",
                        NoGrid = "No grid",
                        NoLevel = "No level"
                    };
                }
            }

            /// <summary>
            /// Links two items by their indices together with the squared distance between them.
            /// </summary>
            private struct Edge
            {
                public int indx1;
                public int indx2;
                public float sqrDistance;

                public Edge(int indx1, int indx2, float sqrDistance)
                {
                    this.indx1 = indx1;
                    this.indx2 = indx2;
                    this.sqrDistance = sqrDistance;
                }
            }

            /// <summary>
            /// Key for an item pair that does not depend on order: the constructor sorts the two
            /// items, so (A, B) and (B, A) give equal values and equal hashes.
            /// </summary>
            private struct ClashSorted : IEquatable<ClashSorted>
            {
                public ulong ItemAFactoryId;
                public ulong ItemAInFactoryId;
                public ulong ItemBFactoryId;
                public ulong ItemBInFactoryId;

                public bool Equals(ClashSorted other) =>
                    other.ItemAFactoryId == ItemAFactoryId &&
                    other.ItemAInFactoryId == ItemAInFactoryId &&
                    other.ItemBFactoryId == ItemBFactoryId &&
                    other.ItemBInFactoryId == ItemBInFactoryId;
                /// <summary>
                /// Mixes the eight 32-bit halves of the four ids, multiplying and then xoring, in
                /// unchecked int arithmetic.
                /// </summary>
                public override int GetHashCode()
                {
                    return (((((((
                        unchecked((int)2166136261 * 16777619) ^ (int)(ItemAFactoryId & 0xffffffff))
                        * 16777619 ^ (int)((ItemAFactoryId >> 32) & 0xffffffff))
                        * 16777619 ^ (int)(ItemAInFactoryId & 0xffffffff))
                        * 16777619 ^ (int)((ItemAInFactoryId >> 32) & 0xffffffff))
                        * 16777619 ^ (int)(ItemBFactoryId & 0xffffffff))
                        * 16777619 ^ (int)((ItemBFactoryId >> 32) & 0xffffffff))
                        * 16777619 ^ (int)(ItemBInFactoryId & 0xffffffff))
                        * 16777619 ^ (int)((ItemBInFactoryId >> 32) & 0xffffffff);
                }

                public ClashSorted(ulong itemAFactoryId, ulong itemAInFactoryId, ulong itemBFactoryId, ulong itemBInFactoryId)
                {
                    // Same factory: the smaller in-factory id goes first, so ids 7 and 3 give A=3
                    // and B=7. Different factories: the smaller factory id leads, so (5,x,2,y)
                    // becomes A=(2,y), B=(5,x).
                    if (itemAFactoryId == itemBFactoryId)
                    {
                        ItemAFactoryId = ItemBFactoryId = itemAFactoryId;
                        if (itemAInFactoryId < itemBInFactoryId)
                        {
                            ItemAInFactoryId = itemAInFactoryId;
                            ItemBInFactoryId = itemBInFactoryId;
                        }
                        else
                        {
                            ItemAInFactoryId = itemBInFactoryId;
                            ItemBInFactoryId = itemAInFactoryId;
                        }
                    }
                    else if (itemAFactoryId < itemBFactoryId)
                    {
                        ItemAFactoryId = itemAFactoryId;
                        ItemAInFactoryId = itemAInFactoryId;
                        ItemBFactoryId = itemBFactoryId;
                        ItemBInFactoryId = itemBInFactoryId;
                    }
                    else
                    {
                        ItemAFactoryId = itemBFactoryId;
                        ItemAInFactoryId = itemBInFactoryId;
                        ItemBFactoryId = itemAFactoryId;
                        ItemBInFactoryId = itemAInFactoryId;
                    }
                }
            }
            #endregion

            /// <summary>
            /// Returns Ok, InterruptedByUser after cancellation, or the failing result of
            /// flushChanges.
            /// </summary>
            public async Task<ResultInfo> ProcessIssues(ProgressData progress, CancellationToken cancellationToken, bool isRunAndSyncOperation, bool isClashDetectionRun)
            {
                // The disposer sets progress to 1 on every exit path, including an early return or
                // an exception.
                using var progressDispose = new ActionDisposer(() => progress.changeExistingIssuesInIT_Progress = 1f);

                progress.changeExistingIssuesInIT_Progress = 0f;

                var changed = false;
                var automation = ClashesAPI.Instance.currentCustomization.IssueAutomation;
                var viewSettings = ClashesAPI.Instance.currentCustomization.IssueViewSettings;
                var runStat = progress.stats;

                var useLevels = global::ClashHelperShared.GetLevelsIdToUse(ClashesAPI.Instance.currentCustomization);
                
                // The progress denominator is the clash count plus the group count: with 8 clashes
                // and 2 groups, 3 processed gives 0.3. When both are empty the loops never divide.
                long countBeforeProcessed = clashes.Values.Count + groupExts.Values.Count;
                long countProcessed = 0;

                (vim.Marker, IssueActionEnum) ProcessSingleIssue(IClashBase clashBase, ClashStatus clashStatus)
                {
                    // With an empty GUID or an issue that is not loaded, issue stays null and the
                    // action is None, so the caller skips the entry.
                    vim.Marker issue = null;
                    if (clashBase.IssueGUID != System.Guid.Empty)
                        issue = vim.Marker.api.GetLoaded(clashBase.IssueGUID);

                    var action = issue is not null
                        ? GetActionForIssuesGroup(clashStatus, issue)
                        : IssueActionEnum.None;

                    return (issue, action);
                }

                // Returns true when the caller should remove the clash or group. A plain Remove
                // returns at once and never touches the issue or rclash.
                async Task<bool> ExecuteAction(IssueActionEnum action, vim.Marker issue, vim.Marker.RClash rclash, IClashBase clashBase)
                {
                    if (action == IssueActionEnum.Remove)
                        return true;

                    // True when the new rclash differs from the stored one in a way that matters
                    // for a screenshot, and it feeds both refresh decisions.
                    var changeStatus = vim.Marker.RClash.IsEqualsForScreenshot(issue.rclash, rclash) == false;
                    var updateScreenshot = ShouldUpdateScreenshot(issue, viewSettings.SyncUpdateScreenshot, changeStatus, isRunAndSyncOperation, isClashDetectionRun);
                    var updateViewpoint = ShouldUpdateViewpoint(viewSettings.SyncUpdateView, changeStatus);
                    var needChange = false;
                    
                    // Status changes run on the UI context and need a custom workflow to supply
                    // the target status id.
                    if (action == IssueActionEnum.Reopen || action == IssueActionEnum.AutoCloseRemove)
                    {
                        await AsyncUtil.SynchronizationContextUI;

                        var workflow = GetCustomWorkflowAndChangeTypeIfNeeded(issue, automation);

                        // With no workflow the id is null, so the status is left alone. The
                        // default arm is not reached, because only these two actions get here.
                        var changedStatus = action switch
                        {
                            IssueActionEnum.Reopen => workflow.HasValue ? CustomStatusHelper.GetReappearedClashStatusId(workflow.GetValueOrDefault()) : null,
                            IssueActionEnum.AutoCloseRemove => workflow.HasValue ? CustomStatusHelper.GetResolvedClashStatusId(workflow.GetValueOrDefault()) : null,
                            _ => string.Empty
                        };

                        // If no id came back, the action is kept: AutoCloseRemove then ends
                        // without a removal and Reopen without a reopen.
                        if (!string.IsNullOrEmpty(changedStatus))
                        {
                            if (action == IssueActionEnum.AutoCloseRemove)
                            {
                                runStat.closedIssuesCount++;
                            }
                            else
                            {
                                runStat.reopenedIssuesCount++;
                            }

                            runStat.anyIssueStatusChanged = true;

                            var value = new CustomStatusExt(changedStatus, true);
                            issue.CustomStatusExtend = value;
                            TypeHelperShared.LogTask("REV-21195");
                            // Records the status just applied, so the RemovedRClash helpers
                            // compare later states against it.
                            clashBase.PrevIssueStatusExtend = issue.StatusExtend;
                            // A successful auto-close turns into Remove, so the entry is removed
                            // after the issue is updated. A successful reopen becomes None. The
                            // steps below still run in both cases.
                            action = action == IssueActionEnum.AutoCloseRemove ? IssueActionEnum.Remove : IssueActionEnum.None;
                            needChange = true;
                            changed = true;
                        }
                    }

                    // Replaces the issue's rclash data whenever it differs from the freshly built
                    // one.
                    if (vim.Marker.RClash.IsEquals(issue.rclash, rclash) == false)
                    {
                        runStat.anyIssueStatusChanged = true;
                        issue.rclash = rclash;
                        needChange = true;
                    }

                    // The scene is tested again only when a setting asks for a refresh and the
                    // rclash has valid clashes. A result that is not Ok leaves the viewpoint and
                    // screenshot as they were.
                    if ((updateScreenshot || updateViewpoint) && IsValidAnyClashes(rclash))
                    {
                        var (result, p3d) = await TestSingleClash(progress, rclash, cancellationToken,
                            useLevels, viewSettings,
                            updateScreenshot, clashBase);

                        if (result.IsOk)
                        {
                            if (updateViewpoint)
                            {
                                needChange = true;
                                issue.visual_operations = p3d.visual_operations;
                                issue.Set(issue.bind3d, p3d.camera, p3d.sectioncuts, (vim.Marker.Sheet)null, true);
                            }

                            if (updateScreenshot)
                            {
                                // Snapshot
                                await AsyncUtil.SynchronizationContextUI;
                                // Sends both snapshot sizes, then attaches the markup comment from
                                // the same test.
                                vim.Marker.api.ChangeSnapshot(issue, p3d.snapshot.Data_original, p3d.snapshot.Data_small, p3d.snapshot.sub_markups_type, SMarkerOperation.Src.RClashImport);
                            
                                // Reads the snapshot filename after ChangeSnapshot has run.
                                p3d.markupsComment.set_sub_markups(issue.snapshot.Filename);
                                p3d.markupsComment.SetIsRClashSync();
                                var list = new List<vim.Marker.Comment> { p3d.markupsComment };
                                // Timestamps the comment before it is added.
                                vim.Marker.api.UpdateCreatedTime(list);
                                vim.Marker.api.AddComments(issue, list, SMarkerOperation.Src.RClashImport);
                                needChange = false;
                            }
                        }
                    }

                    // Runs only when something changed and the screenshot path has not cleared the
                    // flag.
                    if (needChange)
                    {
                        await AsyncUtil.SynchronizationContextUI;
                        vim.Marker.api.Change(issue, SMarkerOperation.Src.RClashImport);
                    }

                    return action == IssueActionEnum.Remove;
                }

                #region Clashes
                // Created on first use, so null means nothing is to be removed.
                List<Clash> removeClashes = null;
                foreach (var c in clashes.Values)
                {
                    // Cancellation stops the loop early; work already applied is kept and then
                    // saved if anything changed.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var checkStatus = c.Status;

                    var (issue, action) = ProcessSingleIssue(c, checkStatus);

                    if (issue is not null)
                    {
                        // No rclash is built for Remove, since ExecuteAction returns before
                        // reading it.
                        var rclash = action != IssueActionEnum.Remove
                            ? c.NewRClash(viewSettings.ClashColorSelectionA, viewSettings.ClashColorSelectionB, viewSettings.ClashColorResolvedIgnored, automation.IsAddClashNumberToIssueName, out var bind3d)
                            : null;

                        if (await ExecuteAction(action, issue, rclash, c))
                        {
                            removeClashes ??= new List<Clash>();
                            removeClashes.Add(c);
                        }
                    }

                    countProcessed++;
                    // Updated after every entry, including entries without a loaded issue.
                    progress.changeExistingIssuesInIT_Progress = (float)countProcessed / (float)countBeforeProcessed;
                }
                #endregion

                #region ClashesGroup
                List<Group> removeGroups = null;

                foreach (var group in groupExts.Values)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var rCGroup = group.group;

                    // A group's status is worked out from all of its member clashes, not stored on
                    // the group.
                    var checkStatus = rCGroup.GetClashStatus(group.clashes.Values);

                    var (issue, action) = ProcessSingleIssue(rCGroup, checkStatus);

                    if (issue is not null)
                    {
                        var rclash = action != IssueActionEnum.Remove
                            ? rCGroup.NewRClash(group.clashes.Values, viewSettings.ClashColorSelectionA, viewSettings.ClashColorSelectionB, viewSettings.ClashColorResolvedIgnored,
                                automation.IsAddClashNumberToIssueName, out var bind3d) : null;

                        // Removing a group also queues all of its member clashes for removal.
                        if (await ExecuteAction(action, issue, rclash, rCGroup))
                        {
                            removeGroups ??= new List<Group>();
                            removeGroups.Add(group.group);
                            removeClashes ??= new List<Clash>();
                            removeClashes.AddRange(group.clashes.Values);
                        }
                    }

                    countProcessed++;
                    progress.changeExistingIssuesInIT_Progress = (float)countProcessed / (float)countBeforeProcessed;
                }
                #endregion

                // Removal waits until both loops have finished.
                if (removeClashes is not null)
                {
                    this.removeClashes(removeClashes);
                    changed = true;
                }
                if (removeGroups is not null)
                {
                    this.removeGroups(removeGroups);
                    changed = true;
                }

                // Saves only when a status change or a removal happened. A failure is returned as
                // it is.
                if (changed)
                {
                    var removeResult = flushChanges();

                    if (!removeResult.IsOk)
                    {
                        return removeResult;
                    }
                }

                // Reports the interruption even when the save succeeded.
                return cancellationToken.IsCancellationRequested
                    ? new ResultInfo(Result.InterruptedByUser)
                    : ResultInfo.Ok;
            }
        }
    }
}
