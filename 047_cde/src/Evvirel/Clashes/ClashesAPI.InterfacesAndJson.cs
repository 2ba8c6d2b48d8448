/*
 * Declares the nested types of ClashesAPI that describe clash tests, clashes, groups, revisions
 * and customizations. It adds two async entry points. One commits a test, and the other rechecks
 * manually removed, closed and reopened issues in the open test. Both run their open, read-only,
 * lock and rights checks before doing any work. A static extension class converts SClashesTest to
 * and from LitJson. Its Compare method turns the differences between two snapshots into
 * ChangedField bits. Its ClashesUpdateStep overloads add one clash or one group at a time into an
 * SClashesTestStat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using FTS.Core;
using LitJson;
using UnityEngine;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using static ralveto.Utils;
using vim;
using Vector3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;

using static Evvirel.Clashes.ClashesAPI;
// ReSharper disable JoinNullCheckWithUsage

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        /// <summary>
        /// Each member takes its own bit, so several changes can be OR-ed into one value. For
        /// example, a new name and new tags give 1 | 8 = 9. Compare sets only the Name, Locked,
        /// Tags, Editors, LastITSyncedResultState and IsPublic bits.
        /// </summary>
        [Flags]
        public enum ChangedField
        {
            None = 0,
            Name     = 1 << 0,
            IsLocal = 1 << 1,
            Locked = 1 << 2,
            Tags = 1 << 3,
                    
            /// <summary>
            /// The bit numbering continues from Tags at 1 &lt;&lt; 3, so no two members share a
            /// bit.
            /// </summary>
            Editors = 1 << 4,
            LastITSyncedResultState  = 1 << 5, 
            Customization  = 1 << 6,  
            Result = 1 << 7, 
            Stats = 1 << 8, 
            IsPublic = 1 << 9,
            IsVisible = 1 << 10,
            SyncITAt = 1 << 11
	    }

        public enum TestTypeCategoryEnum
        {
            Unknown = 0,
            OldType = 1,
            RequiredObject = 2
	    }
        /// <summary>
        /// CommitTestAsync accepts only Admin for local tests and for cloud tests whose
        /// customization changed. CheckManualRemovedClosedReopenedIssuesAsync rejects only None.
        /// </summary>
        public enum RightsEnum
        {
            None,
            EditResult, //grant that collaborator has editor right to test (GetRights)
            Admin   //grant that collaborator editor right and he can create\open\modify customization
        }
        public struct StoredContext
        {
            public bool ShowIssueBubblesIn3D;
            public bool ShowGridsIn3D;
            public settings.GridsIn3DMode GridsIn3DMode;
        }
        /// <summary>
        /// The checks run in a fixed order: the commit-off flag first, then the open and read-only
        /// state, then the current test, then locks and rights. Only after all of them pass is the
        /// web semaphore taken.
        /// </summary>
        public async Task<ResultInfo> CommitTestAsync(System.Threading.CancellationToken cancellationToken, IClashesTest iTest)
        {
            // When this flag is set, the method returns OK at once and skips even the open and
            // read-only checks.
            if (GlobalConfig.SettingsInstance.CD_Flags.HasFlag(GlobalConfig.ConfigFile.ClashDetectFlags.TurnOffCommit))
            {
                Debug.Log("================ CommitTestAsync is turned off ===================");
                return new ResultInfo(amazon.lib.Result.OK, "Turned off by flag") { info = "" };
            }

            // The stopwatch is disposed when the method exits by any path, so the logged time
            // covers the rest of the method.
            using var stopwatch = new LogStopwatch("CommitTest");
            if(false == IsOpen()) return new ResultInfo(amazon.lib.Result.Fail, UserText.ClashDetection_ClashAPINotOpen);
            if (IsRO) return new ResultInfo(amazon.lib.Result.Fail, UserText.ClashDetection_ClashAPIROMode);

            var test = iTest as ClashesTest;

            // The test currently opened through the API cannot be committed.
            if (currentTest == test) return new ResultInfo(amazon.lib.Result.Fail, "ClashesAPI.CurrentTest is opened, not commited");

            // Local tests need Admin rights. Cloud tests must be locked by this user instead.
            if (test.IsLocal)
            {
                if (GetRights(test) != RightsEnum.Admin) return new ResultInfo(amazon.lib.Result.PermissionDenied, null);
            }
            else
            {
                if (false == test.IsLockedByMe) return new ResultInfo(amazon.lib.Result.PermissionDenied, null);
                // if test has no local changes, only unlock it
                if (false == test.IsChanged && false == test.local_revision.IsRemoved)
                {
                    // An unchanged cloud test that is not removed is only unlocked. That path
                    // returns the unlock result directly and never takes the semaphore here.
                    return await UnLockTestsAsync(cancellationToken, new List<IClashesTest> { iTest });
                }
                // if collaborator not admin local changes
                if (GetRights(test) != RightsEnum.Admin && test.cloud_revision?.CustomizationState != test.local_revision?.CustomizationState)
                {
                    return new ResultInfo(amazon.lib.Result.PermissionDenied, null);
                }
            }

            // If the wait throws, for example because the token was cancelled, the method returns
            // OK with no message and commits nothing. The semaphore is not released on that path
            // because it was never acquired.
            try {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch {
                return new ResultInfo(amazon.lib.Result.OK, null);
            }
            // The finally block releases the semaphore only after a successful wait, which keeps
            // its count balanced. The CollectActions scope ends before the release, because its
            // using sits inside the try.
            try {
                using var collectActions = new CollectActions();
                return await doCommitAsync(cancellationToken, test);
            } finally {
                semaphoreWeb.Release();
            }
        }
        /// <summary>
        /// The checks run in order: API open, a current test, a loaded scene, not read-only, the
        /// lock for cloud tests, and any rights above None. The first check that fails returns its
        /// result with null stats.
        /// </summary>
        public async Task<ValueTuple<ResultInfo, RunTestStat>> CheckManualRemovedClosedReopenedIssuesAsync(System.Threading.CancellationToken cancellationToken, ProgressData progress)
        {
            if (!IsOpen()) return (new ResultInfo(amazon.lib.Result.Fail, UserText.ClashDetection_ClashAPINotOpen), null);
            if (currentTest == null) return (new ResultInfo(amazon.lib.Result.Fail, "ClashesAPI.CurrentTest not open"), null);
            if (SceneBuilder.Instance == null) return (new ResultInfo(amazon.lib.Result.Fail, "ClashesAPI: Scene not loaded"), null);

            if (IsRO) return (new ResultInfo(amazon.lib.Result.PermissionDenied, UserText.ClashDetection_ClashAPIROMode), null);

            // A lock is required only when the test is not local. Local tests skip straight to the
            // rights check.
            if (currentTest.IsLocal == false)
            {
                if (false == currentTest.IsLockedByMe) return (new ResultInfo(amazon.lib.Result.PermissionDenied), null);
            }

            if (GetRights(currentTest.GUID) == RightsEnum.None) return (new ResultInfo(amazon.lib.Result.PermissionDenied), null);

            using var stopwatch = new LogStopwatch("ClashesAPI.CheckManualRemovedClosedReopenedIssuesAsync");

            // progress.stats is read after the awaited check, so it holds whatever the check wrote
            // into the same progress object.
            var res = await currentResult.CheckManualRemovedClosedReopenedIssues(cancellationToken, progress);
            return (res, progress.stats);
        }

        public struct SyncPreviewData {
            public bool isAutomated;
            public bool hasAdvancedIssueAutomation;
            public long WhenAutomatedNewIssues;
            public long WhenManualNewIssues_ReviewedOnly;
            public long WhenManualNewIssues_All;
            public long issuesToReopen;
            public long issuesToClose;
        }

        /// <summary>
        /// This private item holds the concrete ClashesTest. HistoryTestItemResult carries the same
        /// pair exposed as IClashesTest.
        /// </summary>
        private struct HistoryTestItem
        {
            public ClashesTest Test;
            public string StampSync;
        }

        /// <summary>
        /// limit, total and page have matching fields in HistoryTestsResult, along with the list of
        /// items.
        /// </summary>
        private struct HistoryTestItemPage
        {
            public int limit;
            public int total;
            public int page;
            public List<HistoryTestItem> list;
        }

        public struct HistoryTestItemResult
        {
            public IClashesTest Test;
            public string StampSync;
        }

        public struct HistoryTestsResult
        {
            public ResultInfo resInfo;
            public int limit;
            public int total;
            public int page;
            public List<HistoryTestItemResult> Items;
        }

        public struct RemovedTestsResult
        {
            public ResultInfo resInfo;
            public List<IClashesTest> Items;
        }

        /// <summary>
        /// The values are numbered explicitly from 0 to 3, so their integers stay fixed if members
        /// are reordered.
        /// </summary>
        public enum ProgressState
        {
            LOADING_ISSUES = 0,
            CLASH_DETECTION = 1,
            GROUPING = 2,
            PROCESSING_ISSUES = 3
        }

        /// <summary>
        /// Clashes and clash groups share these identity, issue link, review and view members.
        /// </summary>
        public interface IClashBase
        {
            Guid GUID { get; }
            string Name { get; set; }
            long Number { get; }
            Guid IssueGUID { get; set; }
            vim.Marker.StatusExt PrevIssueStatusExtend { get; set; }
            ClashReviewStatus ReviewStatus { get; set; }
            Box Box { get; set; }
            Camera Camera { get; set; }
            bool IsUserDefinedView { get; set; }
        }

        public interface IClash : IClashBase
        {
            DateTime FoundAt { get; set; }
            bool IsCollideAsFirstObject { get; set; }
            Guid GroupGUID { get; set; }
            bool IsNew { get; }
            bool IsClashing { get; }
            bool IsApproved { get; set; }
            string ApprovedBy { get; }
            string ApprovedByEmail { get; set; }
            DateTime ApprovedAt { get; set; }
            ClashStatus Status { get; }
            int FirstObject(bool B, List<EntityID> result);
            int Geometry(bool B, List<EntityID> result);
            List<EntityID> EntityIds(bool B);
            int FirstObject(bool B, List<SceneBuilder.ClashV70Item> result);
            int Geometry(bool B, List<SceneBuilder.ClashV70Item> result);
            UnityEngine.Vector3 Center { get; }
            List<UnityEngine.Vector3> Contacts { get; }
            string Level { get; set; }
            string Room { get; set; }
            string Zone { get; set; }
            string Area { get; set; }
            string Space { get; set; }
            SGrid ClosestGrid { get; set; }
            List<SGridPair> GridsInProximity { get; set; }
            string SrcA { get; set; }
            string SrcB { get; set; }
            void DebugView();
        }

        public interface IClashGroup : IClashBase
        {
            /// <summary>
            /// The group computes its status from the clashes it is given. ClashesUpdateStep passes
            /// the group's clashes here.
            /// </summary>
            ClashStatus GetClashStatus(IEnumerable<IClash> clashes);
            bool IsManual { get; set; }
            void SetCameraAndBox(IEnumerable<IClash> clashes, Camera camera, Box box);
        }

        /// <summary>
        /// This is a read-only view of a test. Edits go through the Customization and Result of its
        /// Revision.
        /// </summary>
        public interface IClashesTest
        {
            Guid GUID { get; }
            string Name { get; }
            bool IsLocal { get; }
            bool IsChanged { get; }
            string Autor { get; }
            DateTime Created { get; }
            bool IsPublic { get; }
            bool IsLocked { get; }
            bool IsLockedByMe { get; }
            string LockAuthor { get; }
            DateTime LockDateTime { get; }
            IEnumerable<string> Tags { get; }
            IEnumerable<SClashesTestEditor> Editors { get; }
            Guid LastITSyncedResultState { get; }
            IClashesTestRevision Revision { get; }
        }

        public interface IClashesTestCustomization
        {
            List<SetRef> SearchSets(bool B);
            SClashesTestRule Rule { get; }
            ClashesTestLevelModel LevelModel { get; }
            ClashesTestGridModels GridModels { get; }
            SClashesTestClashNaming ClashNaming { get; }
            SClashesTestClashMetadata ClashMetadata { get; }
            SClashesTestIssueAutomation IssueAutomation { get; }
            SClashesTestIssueViewSettings IssueViewSettings { get; }
            ClashesGrouping Grouping { get; }
            List<ClashTestIgnoreRule> IgnoreRules { get; }
            /// <summary>
            /// Every setter defaults isFlushChanges to true.
            /// </summary>
            ResultInfo SetSearchSets(bool B, List<SetRef> lst, bool isFlushChanges = true);
            ResultInfo SetRuleIsCollideInFirstObject(bool @set, bool isFlushChanges = true);
            ResultInfo SetRuleIsCollideAsFirstObject(bool @set, bool isFlushChanges = true);
            ResultInfo SetRuleTolerance(vim.Vector3 tolerance, bool isFlushChanges = true);
            ResultInfo SetRuleTestType(TestTypeEnum testType, bool isFlushChanges = true);
            ResultInfo SetRuleNotCollideInSameModel(bool @set, bool isFlushChanges = true);
            ResultInfo SetRuleNotCollideRooms(bool @set, bool isFlushChanges = true);
            ResultInfo SetRuleNotCollideAreas(bool @set, bool isFlushChanges = true);
            ResultInfo SetRuleNotCollideSpaces(bool @set, bool isFlushChanges = true);
            ResultInfo SetRuleNotCollideZones(bool @set, bool isFlushChanges = true);
            ResultInfo SetLevelModel(ClashesTestLevelModel model, bool isFlushChanges = true);
            ResultInfo SetGridModels(ClashesTestGridModels models, bool isFlushChanges = true);
            ResultInfo SetClashNaming(SClashesTestClashNaming clashNaming, bool isFlushChanges = true);
            ResultInfo SetClashMetadata(SClashesTestClashMetadata clashMetadata, bool isFlushChanges = true);
            ResultInfo SetIssueAutomation(SClashesTestIssueAutomation issueAutomation, bool isFlushChanges = true);
            ResultInfo SetLocationFiltersAutomation(SClashesTestIssueAutomation issueAutomation, bool isFlushChanges = true);
            ResultInfo SetIssueViewSettings(SClashesTestIssueViewSettings issueViewSettings, bool isFlushChanges = true);
            ResultInfo SetGrouping(ClashesGrouping grouping, bool isFlushChanges = true);
            ResultInfo SetIgnoreRules(List<ClashTestIgnoreRule> listIgnoreRules, bool isFlushChanges = true);
            ResultInfo SetRuleIgnoreDuplicates(bool @set, bool isFlushChanges = true);
            ResultInfo SetRuleSurfaceFlags(SurfaceType surfaceType, bool isFlushChanges = true);
            ResultInfo SetTouchIsClash(bool @set, bool isFlushChanges = true);
            ResultInfo SetUseVerticalDistance(bool @set, bool isFlushChanges = true);
            ResultInfo SetCheckInside(bool @set, bool isFlushChanges = true);
            ResultInfo SetRequiredObjectCount(int сount, bool isFlushChanges = true);
        }

        public interface IClashesTestResult
        {
            IEnumerable<IClash> Clashes { get; }
            IEnumerable<IClashGroup> Groups { get; }
            ResultInfo RemoveClashes(List<IClash> list);
            ResultInfo RemoveGroups(List<IClashGroup> list);
            ResultInfo RemoveGroup(IClashGroup igroup);
            ResultInfo CreateGroup(out IClashGroup igroup);
            /// <summary>
            /// closing defaults to false. NeedToFlush can be both read and set from outside.
            /// </summary>
            ResultInfo FlushChanges(bool closing = false);
            bool NeedToFlush { get; set; }
        }

        /// <summary>
        /// CommitTestAsync compares CustomizationState between the cloud and local revisions to
        /// decide whether a non-admin may commit.
        /// </summary>
        public interface IClashesTestRevision
        {
            int Number { get; }
            bool IsRemoved { get; }
            string Autor { get; }
            DateTime Created { get; }
            IClashesTestCustomization Customization { get; }
            Guid CustomizationState { get; }
            Guid CustomizationSelectionState { get; }
            Guid CustomizationRuleState { get; }
            IClashesTestResult Result { get; }
            Guid ResultState { get; }
            Guid Result3dState { get; }
            Guid ResultSelectionState { get; }
            Guid ResultRuleState { get; }
            SClashesTestStat Stat { get; }
            DateTime LocalCreatedAt { get; }
            string LocalCreatedBy { get; }
            DateTime ClashDetectionAt { get; }
            string ClashDetectionBy { get; }
            DateTime SyncITAt { get; }
            string SyncITBy { get; }
            int Version { get; }
        }
    }

    public static class SClashesTestExtensions
    {
        /// <summary>
        /// Reads the test header from a server object. Dates are parsed with invariant culture, so
        /// the result does not depend on the machine locale.
        /// </summary>
        public static void FromJson(this ref SClashesTest test, JsonData json)
        {
            test.GUID = Utils.fromJson(json["uuid"]);
            test.Name = json["title"].GetString();
            test.IsPublic = json["visibility"].GetInt() != 0;
            test.Autor = json["authorEmail"].GetString();
            test.Created = DateTime.Parse(json["createdAt"].GetString(), System.Globalization.DateTimeFormatInfo.InvariantInfo);
            // A creation date equal to SMarker.dateZero is stored as DateTime.MinValue.
            if (test.Created == SMarker.dateZero)
            {
                test.Created = DateTime.MinValue;
            }

            // lockedAt and isMyLock are read only when a lock author email is present. In the else
            // branch LockDateTime is not assigned.
            test.LockAuthor = json["lockedByUserEmail"].GetString();
            if (!string.IsNullOrEmpty(test.LockAuthor))
            {
                test.IsLock = true;
                test.LockDateTime = DateTime.Parse(json["lockedAt"].GetString(), System.Globalization.DateTimeFormatInfo.InvariantInfo);
                test.IsMyLock = json["isMyLock"].GetBoolean();
            }
            else
            {
                test.IsLock = false;
                test.IsMyLock = false;
            }
            // The remaining fields are filled in place through ref, with no copy.
            test.LastITSyncedResultState_GUID = Utils.fromJson(json["lastItSynced"]);

            tagsFromJson(ref test, json["tags"]);
            editorsFromJson(ref test, json["members"]);
        }
        /// <summary>
        /// A null JSON value gives an empty list, so Tags is not null after this call. Otherwise
        /// the list is sized to the array count and filled in array order.
        /// </summary>
        private static void tagsFromJson(this ref SClashesTest test, JsonData json)
        {
            if (json == null)
            {
                test.Tags = new List<string>();
                return;
            }
            int count = json.Count;
            test.Tags = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                test.Tags.Add(json[i].GetString());
            }
        }
        /// <summary>
        /// Each member object supplies an email and an integer role, stored as Permission. A null
        /// value gives an empty Editors list.
        /// </summary>
        private static void editorsFromJson(this ref SClashesTest test, JsonData json)
        {
            if (json == null)
            {
                test.Editors = new List<SClashesTestEditor>();
                return;
            }
            int count = json.Count;
            test.Editors = new List<SClashesTestEditor>(count);
            for (int i = 0; i < count; i++)
            {
                JsonData cur = json[i];
                var item = new SClashesTestEditor()
                {
                    Email = cur["email"].GetString(),
                    Permission = cur["role"].GetInt()
                };
                test.Editors.Add(item);
            }
        }

        /// <summary>
        /// Writes uuid, title, visibility, tags and members under the same keys FromJson reads,
        /// then the nested revision. Author, creation date, lock fields and lastItSynced are not
        /// written. Visibility is written as 1 or 0, which FromJson reads back as != 0.
        /// </summary>
        public static string ToJson(this in SClashesTest test, SClashesTestRevision Revision, ClashesTestCustomization Customization, ClashesTestResult Result)
        {
            JsonWriter w = new JsonWriter();
            w.WriteObjectStart();
            w.WritePropertyName("uuid"); w.Write(test.GUID.ToString());
            w.WritePropertyName("title"); w.Write(test.Name);
            w.WritePropertyName("visibility"); w.Write(test.IsPublic ? 1 : 0);
            w.WritePropertyName("tags"); TagsToJson(test.Tags, w);
            w.WritePropertyName("members"); EditorsToJson(test.Editors, w);
            w.WritePropertyName("revision"); Revision.ToJson(w, Customization, Result);
            w.WriteObjectEnd();
            return w.ToString();
        }

        /// <summary>
        /// A null or empty list still produces an empty array, because tags?.Count &gt; 0 is false
        /// when tags is null.
        /// </summary>
        public static void TagsToJson(List<string> tags, JsonWriter w)
        {
            w.WriteArrayStart();
            if (tags?.Count > 0)
            {
                foreach (var s in tags)
                {
                    JsonMapper.ToJson(s, w);
                }
            }
            w.WriteArrayEnd();
        }
        /// <summary>
        /// Each editor becomes an object with email and role, the keys editorsFromJson reads back.
        /// A null or empty collection gives an empty array.
        /// </summary>
        public static void EditorsToJson(IReadOnlyCollection<SClashesTestEditor> editors, JsonWriter w)
        {
            w.WriteArrayStart();
            if (editors != null && editors.Count > 0)
            {
                foreach (var cur in editors)
                {
                    w.WriteObjectStart();
                    w.WritePropertyName("email"); w.Write(cur.Email);
                    w.WritePropertyName("role"); w.Write(cur.Permission);
                    w.WriteObjectEnd();
                }
            }
            w.WriteArrayEnd();
        }

        /// <summary>
        /// Each differing part of the two tests sets one bit, and the combined flags are returned.
        /// Created and Autor are not compared. For example, two tests that differ only in lock
        /// author case and visibility return IsPublic alone.
        /// </summary>
        public static ChangedField Compare(this in SClashesTest test, SClashesTest other)
        {
            ChangedField res = ChangedField.None;
            // string.Equals with no comparison argument is ordinal and case-sensitive, so names
            // differing only in case count as changed.
            if (!string.Equals(test.Name, other.Name)) res |= ChangedField.Name;
            // Any difference in lock state, lock ownership, lock author or lock time sets the
            // single Locked bit. The author is compared ignoring case.
            if (test.IsLock != other.IsLock ||
                test.IsMyLock != other.IsMyLock ||
                    false == string.Equals(test.LockAuthor, other.LockAuthor, StringComparison.InvariantCultureIgnoreCase) ||
                    test.LockDateTime != other.LockDateTime
                ) res |= ChangedField.Locked;
            if (false == Utils.IsEquals(test.Tags, other.Tags, true)) res |= ChangedField.Tags;
            if (false == SClashesTestEditor.IsEquals(test.Editors, other.Editors, true)) res |= ChangedField.Editors;
            if (test.LastITSyncedResultState_GUID != other.LastITSyncedResultState_GUID) res |= ChangedField.LastITSyncedResultState;
            if (test.IsPublic != other.IsPublic) res |= ChangedField.IsPublic;
            return res;
        }

        /// <summary>
        /// Adds one clash to the stats. For example, a new, clashing clash with no group, no issue
        /// and Reviewed status adds 1 to ClashesNew, ClashesClashing, GroupsNew, GroupsClashing and
        /// GroupsReviewed.
        /// </summary>
        public static void ClashesUpdateStep(this ref SClashesTestStat testStat, IClash clash)
        {
            if (clash.IsNew) testStat.ClashesNew += 1;
            // Any status other than Clashing counts as resolved.
            if (clash.Status == ClashStatus.Clashing) testStat.ClashesClashing += 1;
            else testStat.ClashesResolved += 1;

            // group
            if (clash.GroupGUID == Guid.Empty)
            {
                if (clash.IsNew) testStat.GroupsNew += 1;
                if (clash.Status == ClashStatus.Clashing) testStat.GroupsClashing += 1;
                else testStat.GroupsResolved += 1;

                // Review counters change only for clashes with no linked issue.
                if (clash.IssueGUID == Guid.Empty)
                {
                    switch (clash.ReviewStatus)
                    {
                        case ClashReviewStatus.Reviewed: testStat.GroupsReviewed += 1; break;
                        case ClashReviewStatus.NotReviewed: testStat.GroupsNotReviewed += 1; break;
                        case ClashReviewStatus.Approved: testStat.GroupsApproved += 1; break;
                        case ClashReviewStatus.OnHold: testStat.GroupsOnHold += 1; break;
                        // Any other review status leaves every review counter unchanged.
                        default: break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one group to the stats. The group's clashes add nothing to the Clashes counters in
        /// this overload.
        /// </summary>
        public static void ClashesUpdateStep(this ref SClashesTestStat testStat, IClashGroup group, IEnumerable<IClash> clashes)
        {
            // The loop stops at the first new clash, so a group adds at most 1 to GroupsNew
            // however many of its clashes are new.
            foreach (var clash in clashes)
            {
                if (clash.IsNew)
                {
                    testStat.GroupsNew += 1;
                    break;
                }
            }

            // The group's status comes from GetClashStatus over the same clashes. Anything other
            // than Clashing counts as resolved.
            if (group.GetClashStatus(clashes) == ClashStatus.Clashing) testStat.GroupsClashing += 1;
            else testStat.GroupsResolved += 1;

            // As in the per-clash overload, review status is counted only when no issue is linked,
            // and other statuses add nothing.
            if (group.IssueGUID == Guid.Empty)
            {
                switch (group.ReviewStatus)
                {
                    case ClashReviewStatus.Reviewed: testStat.GroupsReviewed += 1; break;
                    case ClashReviewStatus.NotReviewed: testStat.GroupsNotReviewed += 1; break;
                    case ClashReviewStatus.Approved: testStat.GroupsApproved += 1; break;
                    case ClashReviewStatus.OnHold: testStat.GroupsOnHold += 1; break;
                    default: break;
                }
            }
        }
    }
}
