/*
 * Works out what happens to issues (markers) linked to clashes and clash groups when a clash
 * test's results are synced, counts those actions for a preview, runs the sync, and wraps SQLite
 * work in transactions. GetSyncPreviewData and SyncITAsync both call makeGroupExts first and set
 * groupExts back to null when they finish. The counting and checking helpers dereference clashes,
 * groups and groupExts with the null-forgiving operator, so they only work inside that window.
 * SyncITAsync runs ProcessIssues, trySignOffLostIssues, CreateIssues and the statistics update in
 * that order on a worker thread, then releases the shared screenshot textures. The transaction
 * helpers start a transaction only when none is open, so nested calls join the outer one.
 */
using System;
using AppOp = vim.AppOp;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using SQLite;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Pool;
using ralveto;
using static ralveto.Project.Props5;
using vim;
using Object = UnityEngine.Object;
using RCI = vim.Marker.RClashItem;
using RClashItem = vim.Marker.RClashItem;
using static MarkersHelperShared;
using static HelperV5;
using static ClashHelperShared;
#nullable enable

namespace Evvirel.Clashes {
    public partial class ClashesAPI {

            public sealed partial class ClashesTestResult : IClashesTestResult {

                /// <summary>
                /// Picks the action for an existing issue from the clash status and the category of
                /// the marker's custom status. A Resolved clash gives Reopen when the category is
                /// Open and None otherwise. An Open-category marker gives Remove when its status
                /// was set automatically. A manual Open marker gives None when the clash is still
                /// Clashing and AutoCloseRemove for any other status. Any non-Open category gives
                /// AutoCloseRemove. Example: an Approved clash whose marker is in a manually set
                /// Open status returns AutoCloseRemove.
                /// </summary>
                IssueActionEnum GetActionForIssuesGroup(ClashStatus clashStatus, Marker m) {
                    var ms = Marker.api.Custom.StatusByName[m.CustomStatusName];
                    var msCategory = ms.Category;
                    if (clashStatus == ClashStatus.Resolved) {
                        // hex = RED = NotClashing
                        return msCategory == Marker.CustomStatus.CategoryEnum.Open ? IssueActionEnum.Reopen : IssueActionEnum.None;
                    }

                    if (msCategory == Marker.CustomStatus.CategoryEnum.Open) {
                        if (m.CustomStatusIsAuto) {
                            // hex = GREEN = AUTO = Clashing, and issue in clash is in "Open_Auto" state.(user can't have it intentionally)
                            return IssueActionEnum.Remove;
                        }

                        if (clashStatus == ClashStatus.Clashing) {
                            // hex = GREEN = MANUAL = Clashing, and issue in "Open" state 
                            return IssueActionEnum.None;
                        }

                        return IssueActionEnum.AutoCloseRemove;
                    } else {
                        // hex = YELLOW -> AUTO/Clashing or AUTO/Approved
                        return IssueActionEnum.AutoCloseRemove;
                    }
                }

                /// <summary>
                /// 0 updates the viewpoint only when the clash changed, 1 always updates it, and
                /// any other value never does; for example 2 returns false even when hasClashChange
                /// is true.
                /// </summary>
                bool ShouldUpdateViewpoint(int syncUpdateView, bool hasClashChange)
                {
                    switch (syncUpdateView)
                    {
                        case 0:
                            return hasClashChange;
                        case 1:
                            return true;
                        default:
                            return false;
                    }
                }

                /// <summary>
                /// Decides whether a screenshot is retaken for a marker during sync. Values not
                /// listed below fall back to the same rule as 0, so they update only on a clash
                /// change.
                /// </summary>
                bool ShouldUpdateScreenshot(Marker m, int UpdateScreenshot, bool hasClashChange, bool isRunAndSyncOperation, bool isClashDetectionRun)
                {
                    switch (UpdateScreenshot)
                    {
                        // 0 - Only if the clash status changes, Fasly
                        // 1 - Use viewpoint in every update, True
                        // 2 - Only apply when try to create new issues
                        // 3 - Bug14303, no capture when run and sync issue.

                        case 1:
                            // Mode 1 is switched off only when a combined run-and-sync operation
                            // also ran clash detection; in every other case it captures.
                            if (isRunAndSyncOperation && isClashDetectionRun)
                                return false;
                            return true;
                        case 0:
                            return hasClashChange;
                        case 2:
                            // Mode 2 needs both a clash change and a pending markup attempt
                            // recorded on the marker.
                            bool isExistTryCreateMarkup = m.IsTryAddMarkupForUpdateClashes();
                            return hasClashChange && isExistTryCreateMarkup;
                        case 3:
                            return false;
                        default:
                            return hasClashChange;
                    }
                }

                /// <summary>
                /// Builds the counts shown before a sync. It prepares groupExts, counts the
                /// existing issues to reopen or close, and adds the lost issues that are still open
                /// to the close count. In sync-all mode only the automated creation count is filled
                /// and both manual counts are 0. Otherwise it computes reviewed-only and all
                /// creation counts and leaves the automated count at 0.
                /// </summary>
                public SyncPreviewData GetSyncPreviewData() {
                    makeGroupExts();
                    var (toReopen, toClose) = CollectPreviewDataExistingIssues();

                    var toCloseLost = CountLostNotClosed();

                    var automation = ClashesAPI.Instance.currentCustomization.IssueAutomation;
                    var isSyncAllClashes = automation.IsSyncAllClashes;
                    var hasAdvancedIssueAutomation = automation.AdvancedAutomationData.HasAdvancedIssueAutomation();
                    if (isSyncAllClashes) {
                        var toCreate = CountNewIssuesWillBe(false);
                        // groupExts is released only after the last count that reads it, so each
                        // later use must build it again through makeGroupExts.
                        groupExts = null;

                        return new SyncPreviewData {
                            isAutomated = true,
                            hasAdvancedIssueAutomation = hasAdvancedIssueAutomation,
                            WhenAutomatedNewIssues = toCreate,
                            WhenManualNewIssues_ReviewedOnly = 0,
                            WhenManualNewIssues_All = 0,
                            issuesToClose = toClose + toCloseLost,
                            issuesToReopen = toReopen
                        };
                    } else {
                        // Computes both counts so the preview can show the number for either
                        // manual choice without another pass.
                        var toCreateReviewedOnly = CountNewIssuesWillBe(true);
                        var toCreateAll = CountNewIssuesWillBe(false);
                        groupExts = null;

                        return new SyncPreviewData {
                            isAutomated = false,
                            hasAdvancedIssueAutomation = hasAdvancedIssueAutomation,
                            WhenAutomatedNewIssues = 0,
                            WhenManualNewIssues_ReviewedOnly = toCreateReviewedOnly,
                            WhenManualNewIssues_All = toCreateAll,
                            issuesToClose = toClose + toCloseLost,
                            issuesToReopen = toReopen
                        };
                    }
                }

                (int toReopen, int toClose) CollectPreviewDataExistingIssues() {
                    // Counts existing linked issues that a sync would reopen or close. A single
                    // clash is judged by its own status, and a group by the status derived from
                    // its member clashes. Remove and None results are not counted, so an
                    // auto-opened issue on a still-clashing clash adds to neither total.
                    int toReopen = 0, toClose = 0;

                    // Yields null when the item has no linked issue or its marker is not loaded,
                    // so those items are skipped by Collect.
                    IssueActionEnum? check(IClashBase clashBase, ClashStatus clashStatus) {
                        if (clashBase.IssueGUID != Guid.Empty) {
                            var issue = Marker.api.GetLoaded(clashBase.IssueGUID);
                            if (issue != null) {
                                var act = GetActionForIssuesGroup(clashStatus, issue);
                                return act;
                            }
                        }
                        return null;
                    }

                    void Collect(IssueActionEnum? act) {
                        if (act.HasValue) {
                            var actValue = act.Value;
                            switch (actValue) {
                                case IssueActionEnum.Remove: break; // nothing to do in this case
                                case IssueActionEnum.Reopen: toReopen++; break;
                                case IssueActionEnum.AutoCloseRemove: toClose++; break;
                            }
                        }
                    }

                    foreach (var clash in clashes!.Values) {
                        var act = check(clash, clash.Status);
                        Collect(act);
                    }

                    foreach (var groupExt in groupExts!.Values) {
                        var group = groupExt.group;
                        // The group's status is derived from the clashes gathered for it in
                        // groupExts, not stored on the group.
                        var clashStatus = group.GetClashStatus(groupExt.clashes.Values);
                        var act = check(group, clashStatus);
                        Collect(act);
                    }

                    return (toReopen, toClose);
                }

                /// <summary>
                /// Counts how many issues a sync would create: one for each single clash and each
                /// group that shouldCreateIssueFromThisGroup accepts. reviewedOnly is passed
                /// straight through to that check.
                /// </summary>
                int CountNewIssuesWillBe(bool reviewedOnly) {
                    int toCreates = 0;

                    foreach (var clash in clashes!.Values) {
                        if (shouldCreateIssueFromThisGroup(clash, reviewedOnly)) {
                            toCreates++;
                        }
                    }

                    foreach (var groupExt in groupExts!.Values) {
                        var group = groupExt.group;
                        // A group with no clashes in groupExts is skipped before the creation
                        // check is made.
                        if (groupExt.clashes.Count > 0 && shouldCreateIssueFromThisGroup(group, reviewedOnly)) {
                            toCreates++;
                        }
                    }

                    return toCreates;
                }

                /// <summary>
                /// Scans every loaded marker, including those unrelated to this test;
                /// isLostNotClosed filters them.
                /// </summary>
                int CountLostNotClosed() {
                    int lostNotClosed = 0;
                    
                    Marker.api.GetAllLoaded(out var ms);
                    foreach (var m in ms) {
                        if (isLostNotClosed(m)) {
                            lostNotClosed++;
                        }
                    }

                    return lostNotClosed;
                }

                /// <summary>
                /// A marker counts as lost when it is linked to a clash or group of the current
                /// test, is not AutoClosed, and its clash GUID is no longer a key in clashes
                /// (single clash) or groups (group). Markers without a clash link, or linked to
                /// another test, return false.
                /// </summary>
                bool isLostNotClosed(Marker m) {
                    if (m.IsExistRClash()) {
                        if (m.rclash.TestGUID == ClashesAPI.Instance.currentTest.GUID) {
                            TypeHelperShared.LogTask("REV-21195");
                            // lose single clash or group is not closed automatically
                            var isAutoClosedIssue = m.StatusExtend == Marker.StatusExt.AutoClosed;
                            if (!isAutoClosedIssue) {
                                if (m.rclash.IsSingleClash) {
                                    if (!clashes!.ContainsKey(m.rclash.GUID)) {
                                        return true; // lost
                                    }
                                }   else {
                                    // Group membership is checked against groups, not groupExts,
                                    // so this also works when groupExts has not been built.
                                    if (!groups!.ContainsKey(m.rclash.GUID)) {
                                        return true; // lost
                                    }
                                }
                            }
                        }
                    }
                    return false; // not lost,clashes/group is closed, or is not rclash (from another module);
                }

		/// <summary>
		/// Keeps the marker's current workflow when its custom type exists, is active and not
		/// deleted, and that type's workflow exists and is not deleted. Otherwise it switches the
		/// marker to the automation's custom type, or to the default type when that name does not
		/// resolve to an active, non-deleted type, and then reads the workflow from the marker
		/// again.
		/// </summary>
		static Marker.CustomWorkflow? GetCustomWorkflowAndChangeTypeIfNeeded(Marker marker, SClashesTestIssueAutomation? automation) 
                {
		    Marker.CustomType? ct = CustomStatusHelper.GetCustomType(marker);
		    Marker.CustomWorkflow? workflow = ct != null ? CustomStatusHelper.GetCustomWorkflow(ct.Value) : null;
		    if (ct != null && !ct.Value.IsDeleted && workflow != null && !workflow.Value.IsDeleted && ct.Value.IsActive) {
			return workflow;
		    }

		    // With a null automation the name is null, and the default type is used unless the
		    // lookup by that name returns an active, non-deleted type.
		    var customTypeName = automation?.CustomType;
		    ct = CustomStatusHelper.GetCustomTypeByName(customTypeName);
		    if (ct == null || ct.Value.IsDeleted || !ct.Value.IsActive) {
			customTypeName = CustomStatusHelper.GetDefaultCustomType().Name;
		    }

		    // An empty or null resolved name leaves the marker's type unchanged, and the workflow
		    // is read from the unchanged marker.
		    if (!string.IsNullOrEmpty(customTypeName)) {
			MarkersHelperShared.ChangeType(marker, customTypeName, false);
		    }
		    return CustomStatusHelper.GetCustomWorkflow(marker);
		}

                /// <summary>
                /// hasAdvancedRule is true under an advanced rule only when the rule has a
                /// CreateIssue action. Under the default condition it follows whether the
                /// automation's default action is CreateIssue, and createIssue is then always null.
                /// </summary>
                static (bool isCreateIssueRule, SAdvancedAutomationActionCreateIssue? creatingRule) GetRuleFromAdvancedAutomation(SClashesTestIssueAutomation automation, AdvancedClashAutomator automator, RAutomatedClash clash)
                {
                    // The status returned by the automator chooses the branch. Only ADVANCED_RULE
                    // can return a CreateIssue action, and an advanced rule without one yields
                    // (false, null).
                    var (status, advancedRule) = automator.GetClashStatusRule(clash);

                    bool hasAdvancedRule;
                    SAdvancedAutomationActionCreateIssue? createIssue;
                    if (status == AdvancedClashAutomator.Status.ADVANCED_RULE) {
                        if (advancedRule != null && advancedRule.Value.Action.CreateIssue != null) {
                            hasAdvancedRule = true;
                            createIssue = advancedRule.Value.Action.CreateIssue;
                        } else {
                            hasAdvancedRule = false;
                            createIssue = null;
                        }
                    } else {
                        // Any status other than the two known ones is logged and then handled like
                        // the default condition.
                        if (status != AdvancedClashAutomator.Status.DEFAULT_CONDITION) {
                            Debug.LogError($"Exception: unexpected condition status: {status}");
                        }
                        // If AdvancedAutomationData is null, the lifted comparison with the int is
                        // false, so no issue rule applies.
                        hasAdvancedRule = automation.AdvancedAutomationData?.Action == (int)SAdvancedAutomationDefaultActionType.CreateIssue;
                        createIssue = null;
                    }

                    return (hasAdvancedRule, createIssue);
                }

                /// <summary>
                /// In sync-all mode the caller's reviewed-only flag is ignored and false is
                /// returned. Otherwise the flag passes through unchanged.
                /// </summary>
                static bool GetReviewedOnlyForTest(bool reviewedOnlyForManualTest, SClashesTestIssueAutomation automation)
                {
                    bool result = reviewedOnlyForManualTest;
                    if (automation.IsSyncAllClashes)
                    {
                        result = false;
                    }

                    return result;
                }

                /// <summary>
                /// Example: clashTextName "Clash", Name "A-B", Number 12 gives "Clash A-B [12]"
                /// with the flag set and "Clash A-B" without it. A null Name becomes empty, which
                /// leaves a trailing space.
                /// </summary>
                static string GetClashName(string clashTextName, IClashBase clashBase, bool IsAddClashNumberToIssueName)
                {
                    var clashBaseName = clashBase.Name ?? "";
                    string result;

                    if (IsAddClashNumberToIssueName)
                    {
                        result = $"{clashTextName} {clashBaseName} [{clashBase.Number}]";
                    }
                    else
                    {
                        result = clashTextName + " " + clashBaseName;
                    }

                    return result;
                }

                /// <summary>
                /// Returns true as soon as any item of the clash yields at least one clashing
                /// entity, checking with true first and then false. A null clash, null Items or an
                /// empty list returns false.
                /// </summary>
                bool IsValidAnyClashes(Marker.RClash? rclash)
                {
                    // The null-conditional Count makes the comparison false for a null clash or
                    // null Items, so the loop below never sees null.
                    if (rclash?.Items?.Count > 0)
                    {
                        // The pooled list is returned to the pool when the scope ends, including
                        // on the early returns inside the loop.
                        using var _ = CollectionPool<List<ralveto.Project.Props5.EntityID>, ralveto.Project.Props5.EntityID>.Get(out var clashingItems);
                        foreach (var item in rclash?.Items!)
                        {
                            var wrapper = new RLowClashWrapper(item);
                            wrapper.GetClashingItem(true, clashingItems);
                            if (clashingItems.Count > 0)
                            {
                                return true;
                            }

                            wrapper.GetClashingItem(false, clashingItems);
                            if (clashingItems.Count > 0)
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }

                /// <summary>
                /// Sets the section box only when cutting is requested and a box exists. In every
                /// other case, including cutByBox with a null box, clipping is switched off.
                /// </summary>
                private void ApplyBox(Box? box, bool cutByBox)
                {
                    if (cutByBox && box != null)
                    {
                        SectionBoxModel.Instance.SetSectionBox(box, false);
                    }
                    else
                    {
                        SceneBuilder.Instance.DisableClipping(false);
                    }
                }

                /// <summary>
                /// Prepares the scene for an issue screenshot. It maps the isolation setting: None
                /// to AS_IS, Isolate to ISOLATE, and any other value to isolate-in-transparency. It
                /// builds base visual operations from the appearance type: a stored appearance set
                /// for Scheme, an empty list for AllInvisible, and one colour-all-white operation
                /// otherwise. It then adds the clash isolation and applies the operations,
                /// returning the converted result.
                /// </summary>
                async Task<Result> ApplyClashAppearance(
                    CancellationToken cancellationToken,
                    RClashListWrapper wrapper,
                    SClashesTestIssueViewSettings viewSettings) 
                {
                    var clashApp = viewSettings.IssueScreenshotSettings.Isolation switch
                    {
                        (int) SClashesTestIssueViewSettings.ScreenshotSettings.IsolationEnum.None => ClashSettings.Visual.AS_IS,
                        (int) SClashesTestIssueViewSettings.ScreenshotSettings.IsolationEnum.Isolate => ClashSettings.Visual.ISOLATE,
                        _ => ClashSettings.Visual.ISOLATE_IN_TRASPARENCY,
                    };
                    bool includeAllClashes = false;

                    var clashIsolationOP =
                        ClashHelperShared.GetClashIsolationOperation((IHighClashesList<RClashWrapper, RLowClashWrapper>) wrapper, includeAllClashes, clashApp);

                    var screenshotSettings = viewSettings.IssueScreenshotSettings;
                    List<SceneBuilder.VisualOperation>? vops;
                    if (screenshotSettings.Appearence.Type == (int)SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.TypeEnum.Scheme)
                    {
                        var appSet = HelperV5.FindAppearSetByGuidOrName(screenshotSettings.Appearence.AtGUID, screenshotSettings.Appearence.AtName);
                        if (appSet != null)
                        {
                            // Loading the set's operations can fail or be cancelled. Cancellation
                            // is checked first and reported as OpCancel, and any other failure
                            // returns the load's own result without changing the scene.
                            var getVOPresInfo = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancellationToken, appSet);
                            if (getVOPresInfo.resInfo.IsOk && !cancellationToken.IsCancellationRequested)
                            {
                                vops = getVOPresInfo.visual_operations;
                            }
                            else
                            {
                                if (cancellationToken.IsCancellationRequested) {
                                    return Result.OpCancel;
                                } else {
                                    return getVOPresInfo.resInfo.res;
                                }
                            }
                        }
                        else
                        {
                            // A missing appearance set is logged and then treated like an empty
                            // list by the null check below.
                            Debug.LogError("template is null");
                            vops = null;
                        }
                    }
                    else if (screenshotSettings.Appearence.Type == (int)SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.TypeEnum.AllInvisible)
                    {
                        vops = new List<SceneBuilder.VisualOperation>();
                    }
                    else
                    {
                        vops = new List<SceneBuilder.VisualOperation> { HelperV5.GetColorAllWhiteVOP() };
                    }

                    if (vops == null)
                    {
                        vops = new List<SceneBuilder.VisualOperation>();
                    }

                    // In transparency mode the clash selection is merged into the list as an
                    // isolate operation. Otherwise the existing isolation is replaced by the clash
                    // isolation operation placed first.
                    if (clashApp == ClashSettings.Visual.ISOLATE_IN_TRASPARENCY){
                        var selection = ClashHelperShared.GetSelectionFromClashes((IHighClashesList<RClashWrapper, RLowClashWrapper>) wrapper, includeAllClashes);
                        await HelperV5.MergeSelectionWithIsolateOperation(vops,
                                selection,
                                HelperV5.VisualOperationMergeStrategy.Add,
                                cancellationToken);
                    } else {
                        HelperV5.RemoveIsolationAndPlaceAsFirst(clashIsolationOP, vops);
                    }

                    var setvis_res = HelperV5.TreeModelResult2amazonLibResult(
                        await HelperV5.SetVisualOperationsAsync(true, cancellationToken, vops, true));
                    return setvis_res;
                }
                
                /// <summary>
                /// Renders the given camera and copies the current camera area into a texture kept
                /// in a field. The render texture is created once at native screen size and reused.
                /// The readback texture is recreated whenever the camera area size changes, and the
                /// old one is destroyed first. Both are shared across calls and released by
                /// DestroyTextures.
                /// </summary>
                Texture2D? TakeScreenShot(UnityEngine.Camera? camera)
                {
                    var cameraRect = CameraArea.Instance.GetCurrentRectInScreen_TopY0();

                    if (syncRenderTexture == null)
                    {
                        syncRenderTexture = TextureHelper.GetRenderTexture("Clash detection renderTexture", true, 
                            UnityHelpersShared.NativeScreenWidth, UnityHelpersShared.NativeScreenHeight);
                    }

                    if (syncScreenShot == null || syncScreenShot.width != cameraRect.width || syncScreenShot.height != cameraRect.height)
                    {
                        if (syncScreenShot != null)
                        {
                            TextureHelper.DestroyTexture(syncScreenShot);
                        }
                        syncScreenShot = TextureHelper.CreateEmpty("Clash detection texture", cameraRect.width, cameraRect.height);
                        syncScreenShot.filterMode = FilterMode.Point;
                    }
                    
                    // The pixels are read inside the callback handed to RenderToTarget, so the
                    // copy happens within that render call.
                    ScreenshotMaker.RenderToTarget(camera, syncRenderTexture, () =>
                    {
                        syncScreenShot.ReadPixels(new Rect(cameraRect.x, cameraRect.y, cameraRect.width, cameraRect.height), 0, 0);
                    });
                    // The same texture object is returned each time and is overwritten by the next
                    // call, so callers must use its content before taking another screenshot.
                    return syncScreenShot;
                }

                /// <summary>
                /// Runs a full issue sync for the test. Each step returns early on a failed result,
                /// and exceptions inside the worker are logged and turned into ErrorInternal.
                /// </summary>
                public async Task<ResultInfo> SyncITAsync(
                    CancellationToken cancellationToken,
                    bool reviewedOnlyForManualTest,
                    OverrideClashIssueGeneration? overrideClashIssueGeneration,
                    ProgressData progress,
                    bool isRunAndSyncOperation /* run and sync is a single operation initialized in inspector clashRun clashRunSync callback */)
                {
                    // Screenshot requests stay disabled for the whole worker run. The lambda
                    // catches every exception, so the await returns normally and the flag is
                    // switched back on afterwards.
                    DisableScreenshot.EnableRequest = false;
                    var resInfo = await Task.Run(async () =>
                    {
                        try
                        {
                            makeGroupExts();
                            progress.state = ProgressState.PROCESSING_ISSUES;

                            // When an override for issue generation is given, processing existing
                            // issues and signing off lost issues are both skipped, and only
                            // CreateIssues runs.
                            if (overrideClashIssueGeneration == null)
                            {
                                var resInfo = await ProcessIssues(
                                    progress, cancellationToken, isRunAndSyncOperation, false);
                                if (!resInfo.IsOk)
                                {
                                    return resInfo;
                                }
                            }

                            if (overrideClashIssueGeneration == null)
                            {
                                var resInfo = await trySignOffLostIssues(progress);
                                if (!resInfo.IsOk)
                                {
                                    return resInfo;
                                }
                            }
                            {
                                var resInfo = await CreateIssues(
                                    cancellationToken,
                                    progress,
                                    overrideClashIssueGeneration,
                                    reviewedOnlyForManualTest);
                                if (!resInfo.IsOk)
                                {
                                    return resInfo;
                                }
                            }

                            // Runs only after all issue steps have succeeded, followed by
                            // recomputing and saving the test statistics.
                            ClashesAPI.Instance.currentRevision.internal_body.FillSyncIT();

                            var stat = computeStat(true);
                            {
                                var resInfo = ClashesAPI.Instance.SetCurrentTestStats(stat, true);
                                if (!resInfo.IsOk)
                                {
                                    return resInfo;
                                }
                            }

                            return ResultInfo.Ok;
                        }
                        catch (Exception exc)
                        {
                            Log.Write(exc);
                            return new ResultInfo(Result.ErrorInternal, exc.Message, exc);
                        }
                    });

                    DisableScreenshot.EnableRequest = true;

                    // Cleanup runs for success, failure and cancellation alike. LoadAll is called
                    // only for failures that are not a user cancel.
                    DestroyTextures();
                    groupExts = null;
                    if (!resInfo.IsOk && !resInfo.IsUserCancel)
                    {
                        LoadAll();
                    }

                    return resInfo;
                }

                /// <summary>
                /// Can be called repeatedly. Nulling the fields makes TakeScreenShot allocate fresh
                /// textures next time.
                /// </summary>
                void DestroyTextures()
                {
                    if (syncRenderTexture != null)
                    {
                        TextureHelper.ReleaseRenderTexture(syncRenderTexture);
                        syncRenderTexture = null;
                    }

                    if (syncScreenShot != null)
                    {
                        TextureHelper.DestroyTexture(syncScreenShot);
                        syncScreenShot = null;
                    }
                }

                /// <summary>
                /// Waits for any running marker list sync, yielding each round and returning
                /// OpCancel if cancellation is requested. It reuses that sync's last result when a
                /// request was executed and otherwise runs SyncListAsync itself. Then every clash
                /// and group with a loaded linked marker is asked for its sync action, and markers
                /// that have one get their comments synced.
                /// </summary>
                async Task<ResultInfo> syncManualRemovedClosedReopenedIssues(AppOp.Context ctx)
                {
                    while (Marker.api.IsSyncListExecuting)
                    {
                        if (ctx.CancellationToken.IsCancellationRequested)
                        {
                            return new ResultInfo(Result.OpCancel);
                        }
                        await Task.Yield();
                    }

                    // InvalidArgument serves only as a not-OK start value, so a fresh
                    // SyncListAsync runs whenever no earlier request result is available.
                    ResultInfo resInfo = new ResultInfo(Result.InvalidArgument); // not inited
                    if (Marker.api.IsSincListRequestExecute)
                    {
                        resInfo = Marker.api.SyncListLastResultInfo;
                    }

                    if (!resInfo.IsOk)
                    {
                        resInfo = await Marker.api.SyncListAsync(ctx, false);
                    }

                    if (!resInfo.IsOk)
                    {
                        return resInfo;
                    }

                    List<Marker> markers = new List<Marker>();

                    void check(IClashBase clashBase)
                    {
                        if (clashBase.IssueGUID != Guid.Empty)
                        {
                            Marker marker = Marker.api.GetLoaded(clashBase.IssueGUID);
                            if (marker != null)
                            {
                                // SyncManualRemove also updates the clash's remove-issue subflow
                                // action. Any non-null action, including that one, queues the
                                // marker for the comment sync.
                                var action = marker.GetCanSyncAction();
                                switch (action) {
                                    case Marker.SetMarkerState.Action.SyncManualRemove:
                                    {
                                        clashBase.UpdateActionInSubflowRemoveIssue();
                                        break;
                                    }
                                }

                                if (action != null)
                                {
                                    markers.Add(marker);
                                }
                            }
                        }
                    }

                    foreach (var clash in clashes!.Values) {
                        check(clash);
                    }

                    // Groups are read from groups rather than groupExts, so this method does not
                    // depend on makeGroupExts.
                    foreach (var group in groups!.Values) {
                        check(group);
                    }

                    if (markers.Count > 0) {
                        resInfo = await Marker.api.SyncMarkersCommentsAsync(ctx, markers);
                        if (!resInfo.IsOk) {
                            return resInfo;
                        }
                    }

                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Brings approval flags in line with changes made to issues outside the test. It
                /// runs three passes in a fixed order. Lost issues clear approval, a comment
                /// returned by RemovedRClashComment approves, and a status returned by
                /// RemovedRClashStatus clears approval again. A clash hit by both the comment and
                /// the status pass therefore ends unapproved. A result for a group is applied to
                /// every clash in it. The changed flag collects all passes, and data is flushed
                /// only when it is set.
                /// </summary>
                ResultInfo checkManualRemovedClosedReopenedIssues(CancellationToken cancellationToken)
                {
                    void clearApproved(Clash clash)
                    {
			clash.IsApproved = false;
			clash.ApprovedByEmail = null;
			// DateTime.MinValue together with a null email is the state for no approval.
			clash.ApprovedAt = DateTime.MinValue;
                    }

		    void setApproved(Clash clash, Marker.Comment comment)
		    {
			// An existing approval keeps its original time and author. Only clashing clashes are
			// approved, using the comment's creation time and author.
			if (clash.IsClashing && !clash.IsApproved) {  
			    clash.IsApproved = true;
			    clash.ApprovedAt = comment.Created;
			    clash.ApprovedByEmail = comment.Author;
			}
		    }

		    bool changed = false;
		    foreach (var clash in clashes!.Values) {
			if (ResetLostIssue(clash, ref changed)) {
			    clearApproved(clash);
			}
		    }
		    foreach (var groupExt in groupExts!.Values) {
			if (ResetLostIssue(groupExt.group, ref changed)) {
			    foreach (var clash in groupExt.clashes.Values) {
				clearApproved(clash);
			    }
			}
		    }

		    foreach (var clash in clashes!.Values) {
			var lc = RemovedRClashComment(clash, ref changed);
			if (lc != null)
			    setApproved(clash, lc);
		    }
		    foreach (var groupExt in groupExts!.Values) {
			var lc = RemovedRClashComment(groupExt.group, ref changed);
			if (lc != null) {
			    foreach (var clash in groupExt.clashes.Values) {
				setApproved(clash, lc);
			    }
			}
		    }

		    foreach (var clash in clashes!.Values) {
			if (RemovedRClashStatus(clash, ref changed)) { 
			    clearApproved(clash);
			}
		    }
		    foreach (var groupExt in groupExts!.Values) {
			if (RemovedRClashStatus(groupExt.group, ref changed)) { 
			    foreach (var clash in groupExt.clashes.Values) {
				clearApproved(clash);
			    }
			}
		    }

                    // FlushChanges is called with false so that the shared changes list stays as
                    // it is, as the existing comment requires.
                    if (changed) {
                        var resInfo = FlushChanges(false); //don't touch 'changes', they are shared with 'Analytics' and 'Existing clashes' wizards' first pages.
                        if (!resInfo.IsOk) {
                            return resInfo;
                        }
                    }
                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Runs func on the connection under a lock on it. If no transaction is open, one
                /// is started and then rolled back in finally even when func succeeds, so nothing
                /// it writes stays. When a transaction was already open, it is left for its owner
                /// to finish. Errors raised by the rollback itself are ignored.
                /// </summary>
                ResultInfo try_transaction_rollback(
                    Func<SQLiteConnection, ResultInfo> func, bool isThrow=false)
                {
                    // The local copy keeps the lock and every call on the same connection object
                    // even if sqlc is changed during the call.
                    var sqlc_copy = sqlc;
                    if (sqlc_copy == null)
                    {
                        Log.Write("ClashesTest.try_transaction_rollback: closed");
                        Log.Write($"{Environment.StackTrace}");
                        // With isThrow set, a closed connection falls through to the lock, where
                        // locking on null throws ArgumentNullException to the caller.
                        if (!isThrow)
                        {
                            return new(Result.ErrorInternal, "ClashesTest is closed");
                        }
                    }

                    lock (sqlc_copy!)
                    {
                        var have_transaction = sqlc_copy.IsInTransaction;
                        try
                        {
                            if (!have_transaction)
                            {
                                sqlc_copy.BeginTransaction();
                            }

                            return func(sqlc_copy);
                        }
                        catch (Exception exc)
                        {
                            Log.Write(exc);
                            if (isThrow)
                            {
                                throw;
                            }
                            return ResultInfo.FromException(exc);
                        }
                        finally
                        {
                            if (!have_transaction)
                            {
                                try
                                {
                                    sqlc_copy!.Rollback();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Like try_transaction_rollback, but a transaction started here is committed when
                /// func returns Result.OK and rolled back for any other result or an exception.
                /// Inside an already open transaction it neither commits nor rolls back, leaving
                /// that to the outer owner. Exceptions are logged and then rethrown when isThrow is
                /// set, or returned as a ResultInfo otherwise.
                /// </summary>
                ResultInfo try_transaction_commit(
                    Func<SQLiteConnection, ResultInfo> func, bool isThrow=false)
                {
                    var sqlc_copy = sqlc;
                    if (sqlc_copy == null)
                    {
                        Log.Write("ClashesTest.try_transaction_commit: closed");
                        Log.Write($"{Environment.StackTrace}");
                        if (!isThrow)
                        {
                            return new(Result.ErrorInternal, "ClashesTest is closed");
                        }
                    }

                    lock (sqlc_copy!)
                    {
                        var have_transaction = sqlc_copy.IsInTransaction;
                        try
                        {
                            if (!have_transaction)
                            {
                                sqlc_copy.BeginTransaction();
                            }

                            var resInfo = func(sqlc_copy);
                            if (!have_transaction)
                            {
                                if (resInfo.res == amazon.lib.Result.OK)
                                {
                                    sqlc_copy.Commit(); // commited or rollbacked
                                }
                                else
                                {
                                    sqlc_copy.Rollback();
                                }
                            }

                            return resInfo;
                        }
                        catch (Exception exc)
                        {
                            Log.Write(exc);
                            // The rollback is attempted only for a transaction begun here, and any
                            // error from it is ignored so the original exception is still the one
                            // reported.
                            if (!have_transaction)
                            {
                                try
                                {
                                    sqlc_copy!.Rollback();
                                }
                                catch
                                {
                                }
                            }
                            if (isThrow)
                            {
                                throw;
                            }
                            return ResultInfo.FromException(exc);
                        }
                    }
                }
            }
    }
}
