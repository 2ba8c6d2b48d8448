/*
 * Static helpers the issue screens use to read and change markers. Saving a view goes through the
 * tree model: the current visual operations are taken, the selection operation (Op None) is
 * replaced, moved last and prepared, and selection names are built separately. Applying a view
 * goes the other way in SetViewFromMarkerAsync, which sets section, sheet, appearance, selection,
 * clash colors and camera, in that order. Edits to priority, assignee, watchers and tags return
 * early when nothing changes, write the value, call api.Change when applyImmediately is set, and
 * record a statistic. Two static references remember the last issue whose view was applied and
 * whose camera was restored, and lazy dictionaries cache status, priority and color data.
 */
using amazon.lib;
using aux;
using info;
using JetBrains.Annotations;
using markup;
using Notifications;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using static vim.Marker;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Evvirel.Clashes;

public static partial class MarkersHelperShared
{
	public const float DistanceIfNotCollisionFeet = 10f;

	/// <summary>
	/// Distance, in scene units, that GetIssuePositionByRay moves a hit point off the surface along
	/// the normal, after the normal may have been flipped.
	/// </summary>
	private const float IssuePositionByRayOffset = 0.7f;

	/// <summary>
	/// Above this many selected objects, GetCurrentSelectionNamesForIssueSave stores no selection
	/// names at all. The value also sizes the shared id buffer.
	/// </summary>
	private const int MAX_SELECTED_NAMES = 256;

	/// <summary>
	/// Caps how many non-empty ATIDs GetSelectionNames looks up. Entries past the cap get an empty
	/// ATID but are still saved.
	/// </summary>
	private const int MAX_SELECTED_ATIDS = 32;

	/// <summary>
	/// Two comments from the same reporter, created at most this many seconds apart, can be merged
	/// (see CanMergeComments).
	/// </summary>
	public const int GroupMessagesSecondsInterval = 30;

	/// <summary>
	/// Set by the two view-applying branches of SetViewFromMarkerAsync; IsLastIssueViewApplied
	/// compares against it by reference.
	/// </summary>
	private static MarkerComponent lastIssueViewApplied { get; set; }

	/// <summary>
	/// Set at the start of RepositionCameraOnIssue, before any camera position is known, and read
	/// by IsRepositionedOnThisIssue.
	/// </summary>
	private static MarkerComponent lastRepositionedOnIssue { get; set; }

	public static void CopyIssueLinkToClipboard(string link, Rect rectForToast)
	{
		ClipboardHelper.CopyTextToClipboard(link);
		var text = UserText.GetLocalizedString("IssueTracker.Info.IdCopied");
		Color? color = ToastNotificationManager.DefaultColor;
		// Moves the toast rectangle by its own height along y, so the message does not sit over
		// the rect it was given.
		rectForToast.y -= rectForToast.height;
		ToastNotificationManager.Instance.ShowBasic(text, color, rectForToast);
	}

	public static string GetNoMatchesFilterCaption(bool isSearchStringFilterActive)
	{
		if (isSearchStringFilterActive)
		{
			return UserText.NoMatchesFound;
		}

		return UserText.NoIssuesMatchCurrentFilters;
	}

	/// <summary>
	/// Removes every selection (None) operation, then appends one for the override. A null override
	/// leaves the list with no selection operation at all.
	/// </summary>
	private static void ReplaceSelectionOperation(List<VisualOperation> visualOperations, SmartSelection selectionOverride)
    {
		RemoveSelectionOP(visualOperations);
		AddSelectionOP(visualOperations, selectionOverride);
	}


	private static void RemoveSelectionOP(List<VisualOperation> visualOperations)
	{
		// Selection is stored as a visual operation whose Op is None. RemoveAll drops every such
		// entry, not just the first one.
		visualOperations?.RemoveAll(v => v.Op == VisualOperationEnum.None);
	}

	private static void AddSelectionOP(List<VisualOperation> visualOperations, SmartSelection selectionOverride)
	{
		if (visualOperations != null && selectionOverride != null)
		{
			var op = VisualOperation.CreateNone(selectionOverride);
			visualOperations.Add(op);
		}
	}

	/// <summary>
	/// The hide-unloaded operation is appended first and the selection moved last afterwards. This
	/// order puts any selection operation after the appended hide operation when the list reaches
	/// the scene builder.
	/// </summary>
	private static async Task<VisualOperationsPrepareForSaveResult> CheckAndPrepareOperationsForSave(CancellationToken cancelToken, List<VisualOperation> visualOperations)
	{
		AddHideUnloadedLinksVisualOP(visualOperations);
		MoveSelectionOperationToTheLastPlace(visualOperations);
		return await SceneBuilder.Instance.VisualOperationsPrepareForSaveToMarker(visualOperations, cancelToken);
	}

	private static void MoveSelectionOperationToTheLastPlace(List<VisualOperation> visualOperations)
	{
		if (visualOperations != null)
		{
			// Only the first None operation is moved: [None, Hide, Isolate] becomes [Hide,
			// Isolate, None]. A list already ending in None is left as it is.
			var index = visualOperations.FindIndex(vop => vop.Op == VisualOperationEnum.None);

			if (index >= 0 && index != visualOperations.Count - 1)
			{
				// move VisualOperationEnum.None to the last place in the existing list
				var vop1 = visualOperations[index];
				visualOperations.RemoveAt(index);
				visualOperations.Add(vop1);
			}
		}
	}

	/// <summary>
	/// A missing tree model is reported as success with null operations, so callers must handle a
	/// null list without treating it as an error.
	/// bypassArchtextureCheck is written from the clash screenshot's call: no arch-texture check runs here to bypass.
	/// </summary>
	public static async Task<(vim.SMarker.VisualOperations visual_operations, ResultInfo error)> GetCurrentVisualOperations(CancellationToken cancelToken, bool removeIsolation = false, bool removeSelection = false, bool bypassArchtextureCheck = false)
	{
		var model = SceneBuilder.Instance?.TreeModel;
		if (model == null)
		{
			return (null, new ResultInfo(amazon.lib.Result.Ok));
		}

		var visual_operations = model.GetVisualOperations();
		if (removeIsolation)
		{
			HelperV5.RemoveIsolateOperations(visual_operations);
		}
		if (removeSelection)
		{
			HelperV5.RemoveSelectOperations(visual_operations);
		}

		var res = await CheckAndPrepareOperationsForSave(cancelToken, visual_operations);
		return (res.visual_operations, res.resInfo);
	}

	/// <summary>
	/// Tests raysCount directions on a cone around forward. Forward is first tilted by angleDeg
	/// about a right axis, then spun about forward in steps of 360/raysCount degrees (8 rays give
	/// 0, 45, ..., 315). The method returns the distance of the first ray in that order that hits,
	/// not the nearest hit. With no hit it returns false and a distance of 0.
	/// </summary>
	private static bool RaysInCone(Vector3 position, Vector3 forward, int raysCount, float angleDeg, out float distance)
	{
		distance = 0;

		Vector3 right = SceneBinding.FindRight(forward);

		var rotationAroundRightAxis = UnityEngine.Quaternion.AngleAxis(angleDeg, right);

		DebugLog(raysCount + " RaysInCone around " + forward);

		for (int i = 0; i < raysCount; i++)
		{
			var degrees = i * 360f / raysCount;

			Vector3 rayForRayCast = rotationAroundRightAxis * forward;

			rayForRayCast = UnityEngine.Quaternion.AngleAxis(degrees, forward) * rayForRayCast;

			if (UnityHelpersShared.Raycast(new Ray(position, rayForRayCast), out var hit, true))
			{
				DebugLog("hit: " + hit.distance);
				distance = hit.distance;
				return true;
			}
		}
		return false;
 	}

	private static void AddHideUnloadedLinksVisualOP(List<VisualOperation> visualOperations)
	{
		// A null list is logged and skipped instead of thrown on, so the save path goes on without
		// the hide operation.
		if (visualOperations == null)
		{
			Debug.LogError("Exception: AddHideUnloadedLinksVisualOP unexpected null visualOperations list");
			return;
		}

		// The helper may return no operation; in that case nothing is appended.
		var vop = HelperV5.GetVisualOperationToHideNotLoadedHeads();
		if (vop != null)
		{
			visualOperations.Add(vop);
		}
	}

	public static SheetRevision TryGetRevisionByVimData(vim.Marker.SheetRevision revision)
	{
		SheetRevision result = null;
		if (revision != null)
		{
			// The result stays null unless the sheet is found by its uuid and a revision with the
			// stored project revision uuid is found on that sheet.
			if (SheetsHelper.GetSheetDocByUUID(revision.uuid).CreateNN() is var vibSheet && vibSheet.HasValue)
            {
                var sheet = vibSheet.Value;
                if (sheet.nn.Revisions().Find(pr => pr?.uuid == revision.project_revision_uuid).CreateNN() is var vibRevision && vibRevision.HasValue)
                {
                    var vimRevision = vibRevision.Value;
                    ISheetCdeRevision cdeRevision = null;

                    var cde_link = revision.cde_link;
                    // The cde revision is optional. It is built only when the link exists and a
                    // cde with the same provider is listed; otherwise the result carries null for
                    // it.
                    if (cde_link != null)
                    {
                        var cdeIndex = CdeHelper.CDEs.FindIndex(cde => cde.nn.Provider() == cde_link.Provider);
                        if (cdeIndex >= 0)
                        {
                            cdeRevision = new SheetCdeRevizion(CdeHelper.CDEs[cdeIndex].nn.TryCreateFile(cde_link));
                        }
                    }
                    result = new SheetRevision(sheet, vimRevision, cdeRevision);
                }
            }
		}
		return result;
	}

	public static bool IsChangedSceneView(MarkerComponent issue, List<IssueChange> changes)
	{
		if (issue != null)
		{
			// Collects every issue whose change touched the scene view and tests membership with a
			// set lookup. A null issue is never reported as changed.
			var issuesWithSceneViwChange = new HashSet<MarkerComponent>(changes.FindAll(change => IssueChange.IsSceneViewChanged(change)).ConvertAll(ch=>ch.issue));
			if (issuesWithSceneViwChange.Contains(issue))
			{
				return true;
			}
		}

		return false;
	}

	private static List<VisualOperation> ExtractHidingOperations(List<VisualOperation> visual_operations)
	{
		// Null in gives null out; otherwise a new list holding only the Hide operations.
		return visual_operations?.FindAll(vop => vop.Op == VisualOperationEnum.Hide);
	}

	/// <summary>
	/// Saved selection names take priority. They are restored through the tree model and turned
	/// into a selection; if restoring fails, the current selection is kept and Ok is still
	/// returned. Without names, the last selection operation among the marker's visual operations
	/// is used, and a marker with none clears the selection.
	/// </summary>
	private static async Task<amazon.lib.Result> ApplySelectionFromIssue(SceneBuilder.ISceneProps model, vim.Marker data, CancellationToken token)
    {
		if (data.selectionNames?.Items != null)
        {
			var entities = new List<EntityID>(data.selectionNames.Items.Count);
            if (await GetEntitiesFromSelectionNames(model, data.selectionNames, entities, token) == TreeModelResult.OK)
            {
				var selection = CreateSmartSelectionFromRestoredSelectionNames(entities);
				await model.SetIsSelectedAsync(selection);
			}
        }
		else
        {
			(var res, var selection) = await GetSelectionConditionFromMarker(data, token);
			if (res != amazon.lib.Result.Ok)
			{
				return res;
			}
			if (selection != null)
			{
				await model.SetIsSelectedAsync(selection);
			}
			else
			{
				model.UnSelectedAll();
			}
		}
		return amazon.lib.Result.Ok;
	}

    public static async Task<TreeModelResult> GetEntitiesFromSelectionNames(SceneBuilder.ISceneProps model, vim.Marker.SelectionNames selectionNames, List<EntityID> buffer, CancellationToken cancellationToken)
    {
		// The linked tree-model token lives until the method returns, so it covers the whole
		// restore call.
		using var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancellationToken);
		var res = await model.RestoreEntitiesAsync(selectionNames, treeModelCancelToken);
		// The buffer is only appended to, never cleared, and only on success. Both callers shown
		// pass a fresh list sized to the name count.
		if (res == TreeModelResult.OK)
        {
			foreach (var name in selectionNames.Items)
			{
				if (name.Entities != null)
                {
					buffer.AddRange(name.Entities);
                }
			}
		}
		return res;
	}

	public static async Task<(amazon.lib.Result, SmartSelection)> GetSelectionConditionFromMarker(vim.Marker data, CancellationToken token)
	{
		var getVisualOpsResult = await SceneBuilder.Instance.GetVisualOpsFromMarker(data, token);
		if (getVisualOpsResult.resInfo.res != amazon.lib.Result.Ok)
		{
			return (getVisualOpsResult.resInfo.res, null);
		}

		var visual_operations = getVisualOpsResult.visual_operations;
		// When several selection operations are stored, FindLast takes the latest one. None at all
		// gives a null selection together with Ok.
		var sel = visual_operations?.FindLast(vop => vop.Op == VisualOperationEnum.None);
		return (amazon.lib.Result.Ok, sel?.Selection);
	}

	public static MarkupsComment CreateMarkupComment(SnapshotAndPreview snapshot, List<Marker.Markup> vimMarkups, string backgroundName, int backgroundType)
	{
		// The snapshot's byte length becomes the stated size of the comment. Both streams are
		// handed over to the comment.
		var mainStream = new System.IO.MemoryStream(snapshot.Snapshot);
		var previewStream = new System.IO.MemoryStream(snapshot.Preview);
		string backupMime = snapshot.MimeType;

		return new MarkupsComment(services.AccountController.UserEmail, vimMarkups, backupMime, mainStream.Length, "snapshot",
			mainStream, previewStream, backgroundName, backgroundType);
	}

	public static void SendMarkup(Marker marker, List<Marker.Markup> markups, issue.TextureInfo? newIssueBackground, SnapshotAndPreview snapshot)
	{
		//Two stage process: (1) Save screenshot (2) Save markups
		if (newIssueBackground != null) //v5.0.639 we want to update snapshot ONLY if it is changed and not for regular save
		{
			var issueSnapshot = new SnapshotAndPreview(newIssueBackground.Value.texture, false, true);
			var newBackgroundMainStream = new System.IO.MemoryStream(issueSnapshot.Snapshot);
			var newBackgroundPreviewStream = new System.IO.MemoryStream(issueSnapshot.Preview);
			api.ChangeSnapshot(marker,
				newBackgroundMainStream, newBackgroundPreviewStream, (int)newIssueBackground.Value.etype, SMarkerOperation.Src.Regular, false, false);
		}

		// Background name and type are read from the marker after the optional snapshot change
		// above. With no snapshot they stay null and UNKNOWN.
		string backgroundName = null;
		int backgroundType = (int)issue.BackgroundType.UNKNOWN;
		var snap = marker.GetSnapshot();
		if (snap != null)
		{
			backgroundName = snap.Filename;
			backgroundType = snap.sub_markups_type;
		}

		var comment = CreateMarkupComment(snapshot, markups, backgroundName, backgroundType);

		Send(marker, new List<Marker.Comment>() { comment });
	}

	public static void Send(Marker marker, List<Marker.Comment> comments)
	{
		// Created times are stamped before the comments are added.
		api.UpdateCreatedTime(comments);
		api.AddComments(marker, comments);
	}

	private static async Task<TreeModelResult> TryReplaceSelectionOperationWithOperationFromSelectionNames(vim.Marker.SelectionNames selectionNames, List<VisualOperation> vpos, CancellationToken cancelToken)
	{
		var model = SceneBuilder.Instance?.TreeModel;
		// Having nothing to replace counts as success. A missing list, tree model or names each
		// return OK and leave the list untouched.
		if (vpos == null || model == null || selectionNames?.Items == null || selectionNames.Items.Count <= 0)
		{
			return TreeModelResult.OK;
		}

		var buffer = new List<EntityID>(selectionNames.Items.Count);
		var treeModelResult = await GetEntitiesFromSelectionNames(model, selectionNames, buffer, cancelToken);
        if (treeModelResult == TreeModelResult.OK)
        {
			var smartSelection = CreateSmartSelectionFromRestoredSelectionNames(buffer);
			RemoveSelectionOP(vpos);
			AddSelectionOP(vpos, smartSelection);
		}
		return treeModelResult;
	}

	public static async Task<(vim.SMarker.VisualOperations visual_operations, ResultInfo error)> GetCurrentVisualOperationsForIssueSave(CancellationToken cancelToken,
		bool isOverrideSelection, EntityID selectionOverrideId, bool addIsolateSelectionInTransparencyOperation, bool isolateFirst = true)
    {
		var model = SceneBuilder.Instance?.TreeModel;
		if (model != null)
        {
			var visual_operations = model.GetVisualOperations();
			// Override replaces every stored selection operation with a selection of the single
			// given entity.
			if (isOverrideSelection)
			{
				var newSelection = HelperV5.GetSelection(selectionOverrideId);
				ReplaceSelectionOperation(visual_operations, newSelection);
			}


			// The isolation is built from the selection operation, so it runs after the override
			// above and isolates the overridden entity.
			if (addIsolateSelectionInTransparencyOperation)
			{
				TryAddIsolateSelectionInTransparency(visual_operations, isolateFirst);
			}

			var res2 = await CheckAndPrepareOperationsForSave(cancelToken, visual_operations);
			amazon.lib.Log.Write("VisualOperationsPrepareForSaveToMarker result:" + res2.resInfo);
			return (res2.visual_operations, res2.resInfo);
		}
		// No tree model means nothing to save: null operations with Ok.
		return (null, new ResultInfo(amazon.lib.Result.Ok));
	}

	public static async Task<(vim.SMarker.VisualOperations visual_operations, vim.Marker.SelectionNames selectionNames)?> GetCurrentVisualOpsAndSelectionData(CancellationToken cancelToken,
		bool isOverrideSelection = false, EntityID selectionOverrideId = default, bool addIsolateSelectionInTransparencyOperation = false, bool isolateFirst = true)
	{
		var visualOps = await GetCurrentVisualOperationsForIssueSave(cancelToken, isOverrideSelection, selectionOverrideId, addIsolateSelectionInTransparencyOperation, isolateFirst);
		// If either half fails the result is null, so a caller never gets operations without their
		// matching selection names.
		if (!visualOps.error.IsOk)
		{
			return null;
		}

		// A linked tree-model token is made for the selection step and disposed when the method
		// returns.
		using var treeModelCancelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancelToken);
		var selection = await GetCurrentSelectionNamesForIssueSave(treeModelCancelToken, isOverrideSelection, selectionOverrideId);
		if (selection.error != TreeModelResult.OK)
		{
			return null;
		}
		return (visualOps.visual_operations, selection.selectionNames);
	}

	public static bool TryAddIsolateSelectionInTransparency(List<VisualOperation> visualOperations, bool isolationAsFirst)
	{
		// Uses the first None operation found. Returns false when there is no selection operation
		// to isolate.
		var selectionOp = visualOperations.Find(vop => vop.Op == VisualOperationEnum.None);
		if (selectionOp == null)
		{
			return false;
		}

		var opData = VisualOpData.DefaultIsolateInTransparency();
		var isolateOp = VisualOperation.SafeCreate(selectionOp.Selection, opData);
		// isolationAsFirst picks which helper positions the new isolate-in-transparency operation
		// in the list.
		if (isolationAsFirst)
		{
			HelperV5.RemoveIsolationAndPlaceAsFirst(isolateOp, visualOperations);
		}
		else
		{
			HelperV5.RemoveIsolationAndPlaceAsLast(isolateOp, visualOperations);
		}
		return true;
	}

	public static async Task<(vim.Marker.SelectionNames selectionNames, TreeModelResult error)> GetCurrentSelectionNamesForIssueSave(
		TreeModelCancelToken cancelToken)
	{
		var model = SceneBuilder.Instance?.TreeModel;
		if (model != null)
		{
			SelectionNames selectionNames = null;
			// Up to 256 selected objects are named and prepared. Above that, names stay null and
			// OK is returned, so large selections carry no names.
			if (model.CountSelected <= MAX_SELECTED_NAMES)
			{
				selectionNames = GetCurrentSelectionNames();
				var result = await (model as SceneBuilder.ISceneProps).PrepareForSaveAsync(selectionNames, cancelToken);
				return (selectionNames, result);
			}
			else
			{
				return (selectionNames, TreeModelResult.OK);
			}
		}
		else
		{
			// Without a tree model there is nothing to name: null names with OK.
			return (null, TreeModelResult.OK);
		}
	}

	public static async Task<(vim.Marker.SelectionNames selectionNames, TreeModelResult error)> GetCurrentSelectionNamesForIssueSave(
		TreeModelCancelToken cancelToken, bool isOverrideSelection, EntityID selectionOverrideId)
	{
		var model = SceneBuilder.Instance?.TreeModel;
		if (model != null)
		{
			SelectionNames selectionNames;
			TreeModelResult result;
			// An override names just that one entity and prepares it. Otherwise the current
			// selection goes through the overload above, with its size cap.
			if (isOverrideSelection)
			{
				selectionNames = GetSelectionNames(selectionOverrideId);
				result = await (model as SceneBuilder.ISceneProps).PrepareForSaveAsync(selectionNames, cancelToken);
			}
			else
			{
				(selectionNames, result) = await GetCurrentSelectionNamesForIssueSave(cancelToken);
			}
			// Failures are logged here but still returned, and the caller decides what to do with
			// them.
			if (result != TreeModelResult.OK)
			{
				Debug.LogError($"PrepareForSaveAsync selected names: {result}");
			}
			return (selectionNames, result);
		}
		return (null, TreeModelResult.OK);
	}

	/// <summary>
	/// Shared buffer reused by every GetSelectionNames call and cleared at the start of each call.
	/// The returned names are built into a new list, so the buffer itself is not handed out.
	/// </summary>
	private static List<EntityID> idsForSelectionNameConversion = new List<EntityID>(MAX_SELECTED_NAMES);
	private static SelectionNames GetCurrentSelectionNames()
    {
		// Fills the buffer with every selected entity id, from index 0 up to the current selection
		// count.
		return GetSelectionNames(list => SceneBuilder.Instance?.TreeModel?.GetSelected(list, 0, SceneBuilder.Instance.TreeModel.CountSelected));
	}
	private static SelectionNames GetSelectionNames(EntityID selectionOverride)
    {
		return GetSelectionNames(list => list.Add(selectionOverride));
	}

	private static SelectionNames GetSelectionNames(Action<List<EntityID>> FillEntityIds)
    {
		// With no tree model the fill delegate is never called, and null is returned.
		if (SceneBuilder.Instance?.TreeModel is var model && model != null)
		{
			idsForSelectionNameConversion.Clear();
			FillEntityIds(idsForSelectionNameConversion);

			var selections = new List<SelectionName>(idsForSelectionNameConversion.Count);
			var atidCounter = 0;
			foreach (var id in idsForSelectionNameConversion)
			{
				// Each id gets a display name, falling back to "Unknown".
				var name = (model as SceneBuilder.ISceneProps).GetEvvirelName(id, "Unknown");
				var atid = string.Empty;
                // ATIDs are looked up only until 32 non-empty ones are found; empty results do not
                // count toward the cap. With 40 selected ids that all have ATIDs, the last 8 are
                // saved with empty ATIDs.
                if (atidCounter < MAX_SELECTED_ATIDS)
                {
					atid = model.GetATID(id);
					if (!string.IsNullOrEmpty(atid))
					{
						atidCounter++;
                    }
				}
				selections.Add(new SelectionName(name, atid, id));
			}

			return new SelectionNames(selections);
		}
		return null;
	}

	private static SmartSelection CreateSmartSelectionFromRestoredSelectionNames(List<EntityID> selection)
	{
		// The restored entities become one Add condition in Selected mode.
		var selectionCondition = new Search.SelectionCondition(Search.SelectionCondition.OperationEnum.Add, selection);
		return new SmartSelection(Search.SmartSelectionCondition.ModeEnum.Selected, new List<Search.Condition>() { selectionCondition });
	}

	//Call this anywhere we need to resture camera
	private static void RepositionCameraOnIssue(bool immediately, MarkerComponent component, Marker data)
	{
		// Recorded before any camera work, so IsRepositionedOnThisIssue reports this issue even
		// when no camera position is found.
		lastRepositionedOnIssue = component;
		PositionOrbitPointOnIssue(data);

		var camTransform = GetCameraPositionForIssue(component, data);
		if (camTransform != null)
		{
			// The up vector is derived from the forward direction, not from any stored camera up.
			var up = Scene3DHelperShared.CalculateUp(camTransform.Value.Item2);
			LSingleton<FlyCameraShared>.Instance.FlyCamera(camTransform.Value.Item1, camTransform.Value.Item2, up, immediately);
		}
	}

	/// <summary>
	/// Best sheet look transforms, keyed by marker GUID. GetCameraPositionForIssue fills this cache
	/// and reads it back before doing any sheet lookup.
	/// </summary>
	public static Dictionary<Guid, BestLookAt2DIssue.LookTransform> marker2bestPosCache = new Dictionary<Guid, BestLookAt2DIssue.LookTransform>();

	public static (Vector3, Vector3)? GetCameraPositionForIssue(MarkerComponent component, Marker data)
	{
		//make sure sheetPortId is not empty this is a valid id
		var camSheetPortId = data.sheet?.PortId;
		// The sheet path needs a marker placed on a 2D sheet, a non-empty viewport id and a known
		// issue position. If any of these is missing, the stored 3D camera is used instead.
		if (IsMarkerCreatedOnSheet(data) && !string.IsNullOrEmpty(camSheetPortId))
		{
			if (component != null && component.issuePos != null)
			{
				var issuePos = component.issuePos.Value;

				// A cache hit returns the cached position and forward; the cached up is not part
				// of the result.
				if (marker2bestPosCache.TryGetValue(data.GUID, out var t))
				{
					// cache hit - we don't need to do any costly calculations here
					return (t.bestPos, t.forward);
				}

				// The pooled sheet list goes back to its pool when the method exits.
				using var pooledSheets = SheetsHelper.GetSheetsPooled(out var sheets);
				var sheet = sheets.FirstOrDefault(sh => sh.UUID == data.sheet.UUID);
                if (sheet != null)
                {
					var port = sheet.GetOverlayViewports().FirstOrDefault(p => p.Id == camSheetPortId);
					if (port != null)
					{
						// Looks against the viewport's view direction, using the viewport's up, to
						// find a position facing the issue. Forward is then recomputed from that
						// position to the issue, so the camera points straight at it.
						var bestDir = -SheetsHelper.GetPortViewDir(sheet, port);
						var up = SheetsHelper.GetPortUp(sheet, port);

						var bestLook = new BestLookAt2DIssue(issuePos, bestDir, up);
						var bestPos = bestLook.pos;
						var forward = (issuePos - bestPos).normalized;
						Vector3 up3D = Scene3DHelperShared.CalculateUp(forward);
						// Only a successful sheet path writes the cache. A missing sheet or
						// viewport writes nothing and falls through to the 3D camera.
						marker2bestPosCache[data.GUID] = new BestLookAt2DIssue.LookTransform
						{
							bestPos = bestPos,
							forward = forward,
							up = up3D
						};


						return (bestPos, forward);
					}

				}
			}
		}

		//3d position is used if we open 3d issue at legacy 2d sheet where issuePos or port is missing
		if (data.Camera != null)
		{
			var cam = data.Camera;
			var camPos = TypeHelperShared.ToV3(cam.Position);
			var camForward = TypeHelperShared.ToV3(cam.Forward);
			var camUp = TypeHelperShared.ToV3(cam.Up);
			// Forward and up are adjusted in place for the viewer before forward is returned; the
			// adjusted up is not returned.
			UnityHelpersShared.PrepareCameraForViewer(ref camForward, ref camUp);

			return (camPos, camForward);
		}

		// Null when the marker has neither a usable sheet view nor a stored camera.
		return null;
	}

	private static void PositionOrbitPointOnIssue(Marker data)
	{
		// The orbit point is set only when some 3D position is known; TryGetIssue3dPos decides
		// which source gives it.
		var issue3dPos = TryGetIssue3dPos(data);
		if (issue3dPos != null)
		{
			Scene3DHelperShared.SetOrbitPoint(issue3dPos, false);
		}
	}

	/// <summary>
	/// async void, so the caller cannot await it. The callback runs once the queued operation
	/// completes, and the Result of SetViewFromMarkerAsync is not passed on.
	/// </summary>
	public static async void RequestSetViewFromMarker_WithBlockerUI(issue.SetViewFromMarkerData viewParams, MarkerComponent issue, ClashPair? clashId, Action callback)
	{
		await SceneOperationsQueue.Instance.EnqueueThreadingOperation("RequestSetViewFromMarker",
				cancelToken => SetViewFromMarkerAsync(cancelToken, viewParams, issue, clashId));
		callback?.Invoke();
	}

    public static async Task<amazon.lib.Result> SetViewFromMarkerAsync(CancellationToken cancelTokenParam, issue.SetViewFromMarkerData viewParams, MarkerComponent component, ClashPair? clashId = null, Action onSuccessCallback = null, bool clearTestFit = true)
	{
		var undoRedo = V50.UndoRedo3D.Instance;
		// The camera change is announced before the accumulator opens. Every return inside the
		// using block still disposes the accumulator.
		undoRedo.NotifyCameraChanged(true);
		using (var undoPartAccumulator = V50.UndoRedo3D.AccumulateChangesS())
		{
			if (SceneBuilder.Instance == null)
			{
				return amazon.lib.Result.Ok;//Can't operate on 3d. not even showing warning. Just treat this as OK, there was no errors
			}
			var model = SceneBuilder.Instance?.TreeModel;
			if (model == null)
			{
				return amazon.lib.Result.Ok;//Can't operate on 3d. not even showing warning. Just treat this as OK, there was no errors
			}

			// A missing component is an error, unlike a missing scene or tree model.
			if (component == null)
			{
				return amazon.lib.Result.ErrorInternal;
			}

			if (clearTestFit)
			{
				SceneBuilder.Instance.TestFitClear();
			}

			// When overrideWithThis is set, it is applied instead of the component's selected data
			// in every step below.
			var data = viewParams.overrideWithThis ?? component.selectedData;

			var setup_plane_data = data.sheet;
			if (viewParams.viewOptions.ApplySectionBox)
			{
				ApplySection(data);
			}
			// This test uses the unresolved option, so USE_CURRENT_LOCK_VARIABLE applies the sheet
			// too.
			if (viewParams.viewOptions.refresh_view != issue.IssueViewOptions.DONT_APPLY)
			{
				ApplySheet(setup_plane_data);
			}

			var viewOption = viewParams.viewOptions.refresh_view;
			// The lock setting turns this option into a concrete one. Locked applies the last used
			// appearance plus the issue's selection; unlocked applies everything stored in the
			// issue.
			if (viewOption == issue.IssueViewOptions.USE_CURRENT_LOCK_VARIABLE)
			{
				var isLocked =  aux.SingletonShared<IPlatformSpecific>.Instance.IsIssuesAppearanceLocked();
				if (isLocked)
				{
					viewOption = issue.IssueViewOptions.APPLY_LAST_APPEARANCE_AND_SELECTION;
				}
				else
				{
					viewOption = issue.IssueViewOptions.APPLY_ALL;
				}
			}

			switch (viewOption)
			{
				default:
				case issue.IssueViewOptions.DONT_APPLY:
					//Do nothing
					break;

				case issue.IssueViewOptions.APPLY_ONLY_SELECTION:

					// Only the selection changes here; clash colors and camera are still decided
					// by the flags further down.
					var res = await ApplySelectionFromIssue(model, data, cancelTokenParam);
					if (res != amazon.lib.Result.Ok)
					{
						return res;
					}
					break;
				case issue.IssueViewOptions.APPLY_LAST_APPEARANCE_AND_SELECTION:
					lastIssueViewApplied = component;

					// Clash issues take the last used AT operations merged with the clash
					// selection (useLockedAT true). Other issues restore the last used appearance.
					// Either way, the issue's selection is applied afterwards.
					if (data.rclash != null)
					{
						(var resApp, var ops) = await GetClashVisualOperationsFromMarker(cancelTokenParam, data, true, ClashSettings.Isolation);
						if (resApp != amazon.lib.Result.Ok)
						{
							return resApp;
						}
						var setResult2 = await HelperV5.SetVisualOperationsAsync(true, cancelTokenParam, ops, false);

						if (setResult2 != TreeModelResult.OK)
						{
							return HelperV5.TreeModelResult2amazonLibResult(setResult2);
						}
					}
					else
					{
						var result = await HelperV5.ApplyLastUsedAppearanceAsync(cancelTokenParam, false);
						if (result != TreeModelResult.OK)
						{
							return HelperV5.TreeModelResult2amazonLibResult(result);
						}
					}

					var res2 = await ApplySelectionFromIssue(model, data, cancelTokenParam);
					if (res2 != amazon.lib.Result.Ok)
					{
						return res2;
					}
					break;
				case issue.IssueViewOptions.APPLY_ALL:

					// Records this issue, then takes the marker's own operations, merged with the
					// clash selection when the isolation setting asks for it.
					lastIssueViewApplied = component;

					(var resApp2, var ops2) = await GetClashVisualOperationsFromMarker(cancelTokenParam, data, false, ClashSettings.Isolation);

					if (resApp2 != amazon.lib.Result.Ok)
					{
						return resApp2;
					}

					// Saved selection names, when they restore, replace the stored selection
					// operation.
					var tryReplace = await TryReplaceSelectionOperationWithOperationFromSelectionNames(data.selectionNames, ops2, cancelTokenParam);
                    if (tryReplace != TreeModelResult.OK)
                    {
						return HelperV5.TreeModelResult2amazonLibResult(tryReplace);
                    }

                    // With no selection operation left in the list, the current selection is
                    // cleared explicitly before the operations are set.
                    var hasSelectionOP = ops2.Exists(vop => vop.Op == VisualOperationEnum.None);
                    if (!hasSelectionOP)
                    {
						model.UnSelectedAll();
					}
					
					var setResult = await HelperV5.SetVisualOperationsAsync(true, cancelTokenParam, ops2, false);
					if (setResult != TreeModelResult.OK)
					{
						return HelperV5.TreeModelResult2amazonLibResult(setResult);
					}
					break;
			}

			if (viewParams.viewOptions.applyClashColors)
			{
				await ClashHelperShared.ApplyClashes(cancelTokenParam, data, clashId);
			}


			var cameraChange = viewParams.viewOptions.moveCamera;
			if (cameraChange != issue.IssueCameraOptions.DONT_MOVE)
			{
				var immediate = cameraChange == issue.IssueCameraOptions.IMMEDIATELY;
				RepositionCameraOnIssue(immediate, component, data);
			}
		}

		// Any early return above skips onSuccessCallback; it runs only after every step succeeded.
		onSuccessCallback?.Invoke();
		return amazon.lib.Result.Ok;
	}

	private static async Task<(amazon.lib.Result, List<VisualOperation>)> GetClashVisualOperationsFromMarker(
		CancellationToken cancelToken, Marker marker, bool useLockedAT, ClashSettings.Visual visual)
	{
		List<VisualOperation> res;
		// The base operations come from the last used AT when locked, otherwise from the marker
		// itself. A failure from either source is returned with null operations.
		if (useLockedAT)
		{
			var (visualOpsResult, visual_operations) = await HelperV5.GetLastUsedATVisualOperations(cancelToken);
			if (!visualOpsResult.IsOk)
			{
				return (visualOpsResult.res, null);
			}
			res = visual_operations;
		}
		else
		{
			var getVisualOperationsResult = await SceneBuilder.Instance.GetVisualOpsFromMarker(marker, cancelToken);
			if (getVisualOperationsResult.resInfo.res != amazon.lib.Result.Ok)
			{
				return (getVisualOperationsResult.resInfo.res, null);
			}
			res = getVisualOperationsResult.visual_operations;
		}

		// The clash selection is merged whenever isolation is requested or the last used AT is the
		// base. AS_IS with the marker's own operations returns them unchanged.
		if (visual != ClashSettings.Visual.AS_IS || useLockedAT)
        {
			(var clashSelectionResult, var selection) = await ClashHelperShared.GetMarkerClashSelectionButChangeSelection(marker);
			if (clashSelectionResult != amazon.lib.Result.Ok)
			{
				return (clashSelectionResult, null);
			}

			// ISOLATE and ISOLATE_IN_TRASPARENCY choose AddOrCreate over the last used AT and
			// OverrideOrCreate over the marker's operations; any other setting uses Add. Example:
			// ISOLATE with useLockedAT false gives OverrideOrCreate and Isolate. AS_IS with
			// useLockedAT true gives Add and no isolation operation.
			HelperV5.VisualOperationMergeStrategy strategy =
				visual == ClashSettings.Visual.ISOLATE ? (useLockedAT ? HelperV5.VisualOperationMergeStrategy.AddOrCreate : HelperV5.VisualOperationMergeStrategy.OverrideOrCreate) :
				visual == ClashSettings.Visual.ISOLATE_IN_TRASPARENCY ? (useLockedAT ? HelperV5.VisualOperationMergeStrategy.AddOrCreate : HelperV5.VisualOperationMergeStrategy.OverrideOrCreate) :
				 HelperV5.VisualOperationMergeStrategy.Add;

			VisualOperationEnum? isolationOp = visual == ClashSettings.Visual.ISOLATE ? VisualOperationEnum.Isolate :
				visual == ClashSettings.Visual.ISOLATE_IN_TRASPARENCY ? VisualOperationEnum.IsolateInTransparency :
				null;

			await HelperV5.MergeSelectionWithIsolateOperation(res, selection, strategy, cancelToken, isolationOp);
		}

		return (amazon.lib.Result.Ok, res);
	}

	public static bool IsRepositionedOnThisIssue(MarkerComponent component)
	{
		return component == lastRepositionedOnIssue;
	}

	public static bool IsLastIssueViewApplied(MarkerComponent component)
	{
		return component == lastIssueViewApplied;
	}

    public static void ApplySection(Marker data)
    {
        // One plane sets a section plane. Six planes set a box, or the clash section settings for
        // clash issues. A null or empty list turns clipping off, and other counts change nothing.
        var sectioncut = data.Sectioncuts;
        if (sectioncut != null && sectioncut.Count > 0)
        {
            if (sectioncut.Count == 1)
            {
                // Stored planes are negated (see GetCurrentCut_VimPlanes), so toMinusUnityPlane
                // turns them back into the scene's sign.
                Singleton<SectionPlaneModel>.Instance.SetSectionPlane(sectioncut[0].toMinusUnityPlane(), Vector3.zero);
            }
            else if (sectioncut.Count == 6)
            {
                if (IsClash(data))
                {
                    ClashHelperShared.ApplyClashSectionSettings(data);
                }
                else
                {
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(data);
                }
            }
        }
        else
        {
            SceneBuilder.Instance.DisableClipping(false);
        }
    }

    public static void ApplySheet(Marker.Sheet sheetData)
    {
        // The scene sheet is set only for sheet data flagged Is3d whose viewport is found. Every
        // other case, including null sheet data, clears the sheet.
        bool is2dPlane = false;
        if (sheetData != null)
        {
            if (sheetData.Is3d)
            {
                var sheet = SheetsHelper.GetSheetDoc(sheetData);
                var viewport = sheet?.GetOverlayViewports().FirstOrDefault(p => p.Id == sheetData.PortId);
                if (viewport != null)
                {
                    is2dPlane = true;
                    Singleton<SceneSheet>.Instance.SetSheet(sheet, viewport, TypeHelperShared.ToV3(sheetData.Position3d), false);
                }
            }
        }
        if (!is2dPlane)
        {
			Singleton<SectionPlaneModel>.Instance.ClearSheet();
        }
    }

	public static string BuildGridString(vim.SGridPair gridPair)
    {
		return BuildGridString(gridPair.ItemA, gridPair.ItemB);
    }

	public static string BuildGridString((string, string) grid)
    {
		return BuildGridString(grid.Item1, grid.Item2);
    }

	public static string BuildGridString(string gridX, string gridY)
    {
		// ("A", "3") gives "A-3"; a null half becomes empty text.
		return gridX + '-'.ToString() + gridY;
	}

	public static Vector3? GetCubeCenter(List<Marker.Plane> sectioncut)
    {
		// Planes 0/1, 2/3 and 4/5 are read as opposite faces, and only the normals of planes 0, 2
		// and 4 are used. After negation, each axis r meets its mid-plane where r·x = -z, with z
		// half the difference of the two distances. The three mid-planes are then intersected with
		// the triple-product formula. Example on x: normals (1,0,0) and (-1,0,0) with distances 0
		// and 4 give z0 = 2 and a center x of 2. Any count other than six gives null.
		if (sectioncut != null && sectioncut.Count == 6)
		{
			var r0 = -TypeHelperShared.ToV3(sectioncut[0].normal);
			var d0 = -sectioncut[0].dist;
			var d1 = -sectioncut[1].dist;

			var r1 = -TypeHelperShared.ToV3(sectioncut[2].normal);
			var d2 = -sectioncut[2].dist;
			var d3 = -sectioncut[3].dist;

			var r2 = -TypeHelperShared.ToV3(sectioncut[4].normal);
			var d4 = -sectioncut[4].dist;
			var d5 = -sectioncut[5].dist;

			var z0 = (d0 - d1) / 2;
			var z1 = (d2 - d3) / 2;
			var z2 = (d4 - d5) / 2;

			return -(z0 * Vector3.Cross(r1, r2) + z1 * Vector3.Cross(r2, r0) + z2 * Vector3.Cross(r0, r1)) / Vector3.Dot(r0, Vector3.Cross(r1, r2));
		}
		return null;
	}

	public static bool CanChangeLocationTagOnIssue(Marker data)
    {
		return !IsClash(data);
	}

	public static Vector3? TryGetIssue3dPos(Marker data)
	{
		// Sources are tried in this order: the camera target when present, the center of new-style
		// clash items, the center of old clash items, then the camera position. Null when there is
		// no camera and no clash item.
		Vector3? result = null;
		var cam = data?.Camera;
		if (cam != null && cam.IsExistTarget)
		{
			result = TypeHelperShared.ToV3(cam.Target);
		}
		else if (data?.rclash?.Items?.Count > 0)
		{
			result = data.rclash.GetCenter(LoadedProject.Instance).toUnity2();
		}
		else if (data?.clash?.Items?.Count > 0)
		{
			result = TypeHelperShared.ToV3(data.clash.GetCenter(LoadedProject.Instance));
		}
		else if (cam != null)
		{
			result = TypeHelperShared.ToV3(cam.Position);
		}
		return result;
	}

	public static void RequestSnapshot(MarkerComponent issue, Marker.Comment comment, bool small, Action<ResultInfo, string, string, int> callback)
	{
		if (comment == null)
		{
			api.RequestSnapshot(issue.data, false, callback);
		}
		else
		{
			api.RequestSnapshot(issue.data, comment, false, callback);
		}
	}

	public static void SetPinData(this Marker data, bool visibility, float scale, int index)
    {
		data.pin = new Marker.Pin(visibility, scale, index);
		// The scale is written both to the pin and to StampScale.
		data.StampScale = scale;
    }

	public static bool GetSheetPinVisibility(this Marker data)
    {
		if (data.pin != null)
        {
			return data.pin.Visibility;
        }
		// Without pin data, a marker shows a pin on the sheet only when it is a 2D stamp.
		return StampsHelperShared.IsStamp2D(data);
    }

	public static float GetSheetPinScale(this Marker data)
	{
		// Order of sources: the pin's scale, then the stamp's own scale for 2D stamps, then the
		// regular pin size from settings.
		if (data.pin != null)
		{
			return data.pin.Scale;
		}
		else if (StampsHelperShared.IsStamp2D(data))
        {
			return data.StampScale;
        }
		return SettingsServiceBase.Instance.CurrentSettings.RegularIssuePinSize;
	}

	public static int GetSheetPinIndex(this Marker data)
	{
		if (data.pin != null)
		{
			return data.pin.Index;
		}
		return 0;
	}

	public static IssueMarkupPacks GetMarkupsPack(this Marker marker)
    {
		IMarkupsPack landingImageMarkupsPack = null; // over texture (same for all platform)
		IMarkupsPack sheetPinMarkupsPack = null; // over 2d plane (platform specific)

		// Markups that CreateRaw turns into null are dropped; a marker without markups gets an
		// empty list.
		var rawData = marker.Markups == null
			? new List<IRawData>()
			: ListUtil.Convert<RawVimMarkupData, IRawData>(marker.Markups.Select(mrk => MarkupHelper.CreateRaw(mrk)).Where(r => r != null).ToList());
		// Sheet issues get a pin pack. When they also have a snapshot, the markups go on the
		// snapshot image and the pin pack gets none; otherwise the markups are drawn with the pin.
		// Issues off the sheet get only the image pack, and the pin pack stays null.
		if (IsMarkerCreatedOnSheet(marker))
        {
			if (IsOverTexture(marker))
            {
				landingImageMarkupsPack = new RegularMarkupsPack(rawData); // regular over texture (same for all platform)
				if (StampsHelperShared.IsStamp(marker))
                {
					sheetPinMarkupsPack = new Stamp2DMarkupsPack(GetStampPinData(marker), GetSheetPinIndex(marker), null);
				}
				else
                {
					sheetPinMarkupsPack = new Regular2DMarkupsPack(GetRegularPinData(marker), GetSheetPinIndex(marker), null);
				}
			}
			else
			{
				if (StampsHelperShared.IsStamp(marker))
                {
					sheetPinMarkupsPack = new Stamp2DMarkupsPack(GetStampPinData(marker), GetSheetPinIndex(marker), rawData);
				}
				else
				{
					sheetPinMarkupsPack = new Regular2DMarkupsPack(GetRegularPinData(marker), GetSheetPinIndex(marker), rawData);
				}
			}
		}
		else
		{
			landingImageMarkupsPack = new RegularMarkupsPack(rawData);
		}
		return new IssueMarkupPacks(sheetPinMarkupsPack, landingImageMarkupsPack);
	}

	public static MarkupHelper.StampPinData GetStampPinData(this Marker data)
	{
		return new MarkupHelper.StampPinData(TypeHelperShared.ToV2(data.sheet.ViewMarker), data.GetSheetPinScale(),
			StampsHelperShared.GetStampEnumColor(data), StampsHelperShared.GetABR(data),
			data.GetSheetPinVisibility());
	}

	public static MarkupHelper.RegularIssuePinData GetRegularPinData(this Marker data)
    {
		return new MarkupHelper.RegularIssuePinData(TypeHelperShared.ToV2(data.sheet.ViewMarker), data.GetSheetPinScale(), data.GetSheetPinVisibility());
    }

	public static void GetIssueIdAndNumber(Marker data, out string idText, out string idNumText)
    {
        // Unsaved markers (Id 0) show the local caption with no number.
        if (data.Id == 0)
        {
			idText = UserText.Local;
			idNumText = string.Empty;
			return;
        }
		var abbr = LoadedProject.Instance?.GetAbbreviate() ?? string.Empty;
		// With abbreviation "PRJ" and Id 42 the parts are "PRJ-" and "42". Without an abbreviation
		// they are "ID" followed by two spaces, and "42".
		idText = string.IsNullOrEmpty(abbr) ? "ID" + "  " : abbr + "-";
		idNumText = data.Id.ToString();
	}

	/// <summary>
	/// Pairs a legacy status with its text key and color. customStatusName is looked up from the
	/// legacy value and is null when no custom status matches.
	/// </summary>
	public class Status
	{
		public string customStatusName;
		public vim.Marker.StatusEnum status;
		public string text;
		public Color color;

		public Status(vim.Marker.StatusEnum status, string text, Color color)
		{
			this.status = status;
			customStatusName = CustomStatusHelper.LegacyToCustomStatus(status)?.Name;
			this.text = text;
			this.color = color;
		}
	}

	private static Dictionary<vim.Marker.StatusEnum, Status> _statuses = null;

	public static Dictionary<vim.Marker.StatusEnum, Status> statuses
	{
		get
		{
			if (_statuses == null)
			{
				InitStatuses();
			}
			return _statuses;
		}
	}

	public static string GetLocalizedStatusName(this vim.Marker.StatusEnum status)
	{
		if (statuses.TryGetValue(status, out var statusData))
		{
			// The text is a localization key. A status without an entry falls back to its enum
			// name and is logged.
			return UserText.GetLocalizedString(statusData.text);
		}

		aux.TypeHelperShared.LogTask("REV-21195");
		var statusString = status.ToString();
		Debug.LogError("There's no data for " + statusString);
		return statusString;
	}

	private static void InitStatuses()
	{
		aux.TypeHelperShared.LogTask("REV-21195");
		// The dictionary holds the four statuses added below; any other enum value takes the
		// fallback path in GetLocalizedStatusName.
		_statuses = new Dictionary<vim.Marker.StatusEnum, Status>(4); //these colors will be used in all parts - issue, issue in list, filters and status buttons.
		var open = new Status(vim.Marker.StatusEnum.Open, "StatusOpen", ColorsDef.statusColorOpen);
		var inprogress = new Status(vim.Marker.StatusEnum.InProgress, "In Progress", ColorsDef.statusColorInProgress);
		var closed = new Status(vim.Marker.StatusEnum.Closed, "Closed", ColorsDef.statusColorClosed);
		var solved = new Status(vim.Marker.StatusEnum.Solved, "Solved", ColorsDef.statusColorSolved);

		AddStatus(open);
		AddStatus(inprogress);

		AddStatus(closed);
		AddStatus(solved);
	}

	private static void AddStatus(Status s)
	{
		// Writes through the statuses property. This does not re-enter InitStatuses, because
		// _statuses is assigned before the first AddStatus call.
		statuses[s.status] = s;
	}

	private static Dictionary<vim.Marker.PriorityEnum, IssuePriorityData> _priorities = null;

	public static Dictionary<vim.Marker.PriorityEnum, IssuePriorityData> priorities
	{
		get
		{
			if (_priorities == null)
			{
				// Built once from serialized data. Missing enum values are only logged, and their
				// names later fall back to the enum text.
				_priorities = SerializedDataHolder.priorities.ConvertToDict(it => it.priority, it => it);
				foreach (vim.Marker.PriorityEnum priorityEnum in Enum.GetValues(typeof(vim.Marker.PriorityEnum)))
				{
					if (!_priorities.ContainsKey(priorityEnum))
					{
						Debug.LogError($"Priority data not defined: {priorityEnum}");
					}
				}
			}
			return _priorities;
		}
	}

	public static string GetLocalizedPriorityName(this vim.Marker.PriorityEnum priority)
	{
		if (priorities.TryGetValue(priority, out var priorityData))
		{
			return UserText.GetLocalizedString(priorityData.localizationKey);
		}

		var priorityString = priority.ToString();
		Debug.LogError($"There's no data for {priorityString}");
		return priorityString;
	}

	private static Dictionary<ColorTypeEnum, string> cachedColorToLocalizationMap = null;

	public static Dictionary<ColorTypeEnum, string> colorToLocalizationMap
	{
		get
		{
			if (cachedColorToLocalizationMap == null)
			{
				// Same lazy build as priorities: missing colors are logged, and
				// GetLocalizedColorName falls back to the enum text for them.
				cachedColorToLocalizationMap =
					SerializedDataHolder.MarkupColorLocalization.ConvertToDict(it => it.color, it => it.localizationKey);
				foreach (ColorTypeEnum colorType in Enum.GetValues(typeof(ColorTypeEnum)))
				{
					if (!cachedColorToLocalizationMap.ContainsKey(colorType))
					{
						Debug.LogError($"Color localization not defined: {colorType}!");
					}
				}
			}
			return cachedColorToLocalizationMap;
		}
	}

	public static string GetLocalizedColorName(this ColorTypeEnum colorType)
	{
		if (colorToLocalizationMap.TryGetValue(colorType, out var localizationKey))
		{
			return UserText.GetLocalizedString(localizationKey);
		}

		var colorTypeString = colorType.ToString();
		Debug.LogError("There's no data for " + colorTypeString);
		return colorTypeString;
	}

	public static List<vim.Marker.Comment> GetComments(issue.ChatData data, out int images, out int documents, out int photos, bool textFirst = false)
    {
		return GetComments(data, null, out images, out documents, out photos, textFirst);
	}
	/// <summary>
	/// CDE attachments are not comments. They go only to cdeLinks (dropped when it is null) and are
	/// not counted. Example: text plus IMG, CDE and PDF attachments with textFirst false gives
	/// [img, pdf, text], images 1, documents 1, photos 0 and one link.
	/// </summary>
	public static List<vim.Marker.Comment> GetComments(issue.ChatData data, List<issue.VimCdeLinkData> cdeLinks, out int images, out int documents, out int photos, bool textFirst = false)
	{
		var count = data.attaches?.Count ?? 0;
		// Cleared even when there are no attachments, so cdeLinks reflects only this call.
		cdeLinks?.Clear();

		var comments = new List<vim.Marker.Comment>(count);
		var imgCount = 0;
		var docCount = 0;
		var photoCount = 0;

		void addText()
		{
			// Empty or null text adds no comment.
			if (!string.IsNullOrEmpty(data.text))
			{
				var comment = new vim.Marker.TextComment(services.AccountController.UserEmail, data.text);
				comments.Add(comment);
			}
		}
		void addAttaches()
		{
			if (data.attaches != null)
			{
				foreach (var attach in data.attaches)
				{
					if (attach.type == issue.eAttachType.CDE)
					{
						cdeLinks?.Add(attach.CdeData);
						continue;
					}

					comments.Add(attach.attach);

					switch (attach.type)
					{
						case issue.eAttachType.IMG:
							imgCount++;
							break;
						case issue.eAttachType.PDF:
							docCount++;
							break;
						case issue.eAttachType.PHOTO:
							photoCount++;
							break;
					}
				}
			}
		}

		if (textFirst)
        {
			addText();
			addAttaches();
		}
		else
		{
			addAttaches();
			addText();
		}

		images = imgCount;
		documents = docCount;
		photos = photoCount;
		return comments;
	}

    public static issue.BackgroundType ConvertToSnapshotBackgroundType(this int type)
    {
        // Integers outside the enum map to UNKNOWN, never to an undefined enum value.
        if (Enum.IsDefined(typeof(issue.BackgroundType), type))
        {
            return (issue.BackgroundType)type;
        }
        return issue.BackgroundType.UNKNOWN;
    }

    public static bool IsMarkerCreatedOn3d(this Marker data)
    {
		// Counts as 3D when the marker is not on a 2D sheet and has a stored camera; this includes
		// a marker on a sheet flagged Is3d.
		return !IsMarkerCreatedOnSheet(data) && data.Camera != null;
	}

	public static IssueTypeIdentification GetIdentificationType(Marker data)
	{
		// The first match wins: clash, then BCF, then 2D sheet, then 3D camera. A marker matching
		// none of these is NONE.
		var identificationType = IssueTypeIdentification.NONE;
		if (IsClash(data))
		{
			identificationType = IssueTypeIdentification.CLASH;
		}
		else if (data.IsBCF)
		{
			identificationType = IssueTypeIdentification.BCF;
		}
		else if (IsMarkerCreatedOnSheet(data))
		{
			identificationType = IssueTypeIdentification.TWO_D;
		}
		else if (data.Camera != null)
		{
			identificationType = IssueTypeIdentification.THREE_D;
		}
		return identificationType;
	}

	public static bool IsMarkerCreatedOnSheet(this Marker data)
    {
		// Sheet data flagged Is3d does not count as a 2D sheet.
		return data.sheet != null && !data.sheet.Is3d;
	}

	public static bool IsMarkerCreatedOnSheet(this Marker data, string sheetUUID)
	{
		return IsMarkerCreatedOnSheet(data) && data.sheet.UUID == sheetUUID;
	}

	public static bool IsOverTexture(this MarkerComponent issue)
	{
		return IsOverTexture(issue.data);
	}

	public static bool IsOverTexture(this Marker mrk)
    {
		return mrk.GetSnapshot() != null;
	}

	public static Marker.Snapshot GetSnapshot(this Marker mrk)
    {
		// A snapshot whose filename is null or empty counts as no snapshot.
		return string.IsNullOrEmpty(mrk?.snapshot?.Filename) ? null : mrk.snapshot;
	}

	public static bool IsDeadline(Marker data)
	{
		// With no custom status service, or no matching status, there is no deadline warning.
		var status = CustomStatusHelper.api == null ? null : CustomStatusHelper.GetStatusByName(CustomStatusHelper.GetCustomStatusName(data));
        if (status != null)
        {
			return IsDeadline(status.Value.Category, data.Deadline);
		}
		return false;
	}

	public static bool IsDeadline(Marker.CustomStatus.CategoryEnum category, DateTime Deadline)
	{
		// An issue is overdue when its category is not Completed, a deadline is set, and today's
		// local date has reached the deadline's local date. The deadline day itself counts as
		// overdue.
		return category != Marker.CustomStatus.CategoryEnum.Completed
			   && !Deadline.IsDeadlineNone()
			   && DateTime.Today >= Deadline.ToLocalTime().Date;
	}

	public static string GetDeadlineString(DateTime deadline)
	{
		if (deadline.IsDeadlineNone())
			return UserText.None;

		var currentCulture = Localization.LocalizationImpl.Instance.CurrentCulture;
		return deadline.ToLocalTime().ToString("dd/MMM/yyyy", currentCulture);
	}

	/// <summary>
	/// MinValue marks "no deadline"; IsDeadlineNone also accepts a value whose UTC conversion
	/// equals it.
	/// </summary>
	public static readonly DateTime NONE_DEADLINE = DateTime.MinValue;

	public static void GetSets(
		List<string> mainItems, List<string> inheritedItems,
		out HashSet<string> mainSet, out HashSet<string> inheritedSet)
	{
		// Main items are removed from the inherited set, so an item in both lists appears only in
		// mainSet. Main [a] with inherited [a, b] gives {a} and {b}; null lists give empty sets.
		inheritedSet = new HashSet<string>();
		if (inheritedItems != null)
		{
			inheritedSet.EnsureCapacity(inheritedItems.Count);
			inheritedSet.UnionWith(inheritedItems);
		}

		mainSet = new HashSet<string>();
		if (mainItems != null)
		{
			mainSet.EnsureCapacity(mainItems.Count);
			mainSet.UnionWith(mainItems);

			inheritedSet.ExceptWith(mainSet);
		}
	}

	public static List<string> GetWatchersNamesOrEmails(List<string> emails)
	{
		if (emails == null)
		{
			return new List<string>();
		}

		var namesOrEmails = new List<string>(emails.Count);
		foreach (var email in emails)
		{
			// One entry per email, in the same order as the input.
			var userName = Singleton<services.AccountController>.Instance.GetUserName(email);
			namesOrEmails.Add(userName);
		}
		return namesOrEmails;
	}

	public static bool UserIsAssignee(Marker marker)
	{
		return services.AccountController.IsUserEmail(marker.Assigned);
	}

	public static bool UserIsWatcher(Marker marker)
	{
		return UserIsWatcher(marker.Watchers);
	}

	public static bool UserIsWatcher(List<string> watchersList)
	{
		// A null list means the user is not a watcher.
		return watchersList?.Exists(w => services.AccountController.IsUserEmail(w)) ?? false;
	}

	public static void AddUserToTheWatchers(Marker marker, bool applyImmediately = true)
	{
		SetIAmWatcher(marker, true, applyImmediately);
	}

	public static void ToggleIAmWatcher(Marker marker, bool applyImmediately = true)
    {
		var wasWatcher = UserIsWatcher(marker);
		SetIAmWatcher(marker, !wasWatcher, applyImmediately);
	}

	public static void SetIAmWatcher(Marker marker, bool shouldBeWatcher, bool applyImmediately = true)
    {
		var wasWatcher = UserIsWatcher(marker);
        // When nothing needs to change, the method returns before any list is built or sent.
        if (shouldBeWatcher == wasWatcher)
        {
			return;
        }

		var watchers = new List<string>(marker.notNullWatchers());

		var userEmail = services.AccountController.UserEmail;
        if (shouldBeWatcher)
        {
			watchers.Add(userEmail);
		}
        else
        {
            // Walks backwards so RemoveAt does not skip the next entry, which removes every copy
            // of the user's email.
            for (int i = watchers.Count - 1; i >= 0; i--)
            {
				if (services.AccountController.EmailsAreEqual(watchers[i], userEmail))
                {
					watchers.RemoveAt(i);
                }
            }
		}
		// ChangeWatchers compares the new list with the current one again before storing it.
		ChangeWatchers(marker, watchers, applyImmediately);
	}

	public static string UserEmail
	{
		get
		{
            return services.AccountController.UserEmail;
		}
	}

	public static TeamUser FindUser(string email)
	{
		return aux.Singleton<services.AccountController>.Instance.FindUser(email);
	}

	public static string GetUserName(string email)
	{
		return aux.Singleton<services.AccountController>.Instance.GetUserName(email);
	}

	public static bool IsEnabled(Marker.OP op, Marker marker = null)
	{
		return api.IsEnable(marker, op);
	}

	public static bool CanChangeSomePriority(Marker marker)
	{
		return api.IsEnable(marker, Marker.OP.EditPriority);
	}

	public static bool CanChangeStatus(Marker marker)
	{
		// Status may change when the current type is valid, or when it is invalid but can be
		// changed together with the status. In both cases the permission checks must also pass.
		return
			(!CustomStatusHelper.CurrentTypeIsInvalid(marker)
			|| ShouldChangeTypeWithStatus(marker))
			&& HasPermissionToChangeStatus(marker);
	}

	public static bool HasPermissionToChangeStatus(Marker marker)
	{
		return ChangeStatusIsAllowedByApi(marker) && ChangingStatusIsAllowedByProcore(marker);
	}

	public static bool ChangeStatusIsAllowedByApi(Marker marker)
    {
		return api.IsEnable(marker, Marker.OP.EditStatus);
	}

	public static bool ShouldChangeTypeWithStatus(Marker marker)
    {
		// With issue types enabled, the type is never changed together with the status.
		if (CustomStatusHelper.IssueTypeEnabled.Value)
		{
			return false;
		}
		return
			CustomStatusHelper.CurrentTypeIsInvalid(marker)
			&& CanChangeIssueType(marker);
	}

	public static bool ChangingStatusIsAllowedByProcore(Marker marker)
	{
		// Status changes are blocked only when the integration flag is on, the marker belongs to
		// that integration, and the separated-statuses feature is absent.
		return !ProcoreHelper.IsRFIIntegrationActive ||
			   !ProcoreHelper.IsProcore(marker) ||
			   HelperV5.HasEvvirelPlusSeparatedProcoreStatuses();
	}

	public static bool CanChangeIssueType(Marker marker)
	{
		return api.IsEnable(marker, Marker.OP.EditCustomType)
			   && CustomStatusHelper.TypeIsNotNullOrNavisworks(marker);
	}

	public static void CountStatusWarningsForTypeAndStatusChange
	(IEnumerable<MarkerComponent> filteredIssues, string newCustomTypeName, string newCustomStatusName,
		out int statusNoRightsCounter, out int statusWrongTypeCounter)
	{
		ProcessIssuesWithTypeAndStatusChange(
			filteredIssues, newCustomTypeName, newCustomStatusName,
			out _, out statusNoRightsCounter, out statusWrongTypeCounter,
			out _, out _);
	}

	public static WarningButtonClickDelegate TryCreateWarningClickDelegate(
		List<MarkerComponent> totalIssues,
		IIssueWarningsExporter exporter,
		Func<MarkerComponent, bool> canApplyChangesTo,
		Func<List<MarkerComponent>, List<MarkerComponent>, string> formWarningMessageForNonEditableIssues)
	{
		// Returns null when every issue can be edited, so callers can skip the warning.
		var nonEditableIssues = totalIssues.Where(i => !canApplyChangesTo(i)).ToList();
		if (!nonEditableIssues.Any())
		{
			return null;
		}

		var warningMessage = formWarningMessageForNonEditableIssues(nonEditableIssues, totalIssues);
		var exportNonEditableIssuesToExcelText = string.Format(
			"IssueTracker.MultiEditIssueStatus.NotEnoughRightsWarning.SelectButton".LocalizeString(),
			nonEditableIssues.Count);

		// The lists and the message are captured now, and the delegate shows them later.
		// Standalone builds offer an export of the non-editable issues; other platforms show only
		// an OK button.
		return () =>
		{
			if (RuntimePropertiesShared.IsStandalone.Value)
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(
					"IssueTracker.MultiEditIssueStatus.NotEnoughRightsWarning.Title".LocalizeString(),
					warningMessage,
					exportNonEditableIssuesToExcelText,
					() =>
					{
						var issues = nonEditableIssues.ConvertAll(i => i.data);
						exporter.Export(issues);
					},
					"Cancel".LocalizeString(),
					() => { });
			}
			else
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(
					warningMessage,
					UserText.OK,
					() => { });
			}
		};
	}

	public static string FormWarningMessageForNonEditableIssues(int nonEditableIssuesCount, int totalIssuesCount)
	{
		return string.Format(
			UserText.GetLocalizedStringByPlatform(
				"IssueTracker.MultiEdit.NotEnoughRightsWarningFormat",
				"IssueTracker.MultiEdit.NotEnoughRightsWarningFormat.NoExport"),
			nonEditableIssuesCount,
			totalIssuesCount);
	}

	public static void CountTypeWarningsForTypeAndStatusChange
	(IEnumerable<MarkerComponent> filteredIssues, string newCustomTypeName, string newCustomStatusName,
		out int typeNoRightsCounter)
	{
		ProcessIssuesWithTypeAndStatusChange(
			filteredIssues, newCustomTypeName, newCustomStatusName,
			out typeNoRightsCounter, out _, out _,
			out _, out _);
	}

	/// <summary>
	/// Must be called for situation when issues will possibly lost rights to change their types and statuses.
	/// </summary>
	/// <param name="issuesThatWillKeepOldType">Issues that cannot change type but stets can edit their status. Dialogue shows that the type couldn't be changed but their statuses would be.</param>
	public static void GetIssuesMappingForTypeAndStatusChange(
		IEnumerable<MarkerComponent> filteredIssues, string newCustomTypeName, string newCustomStatusName,
		out HashSet<MarkerComponent> issuesThatWillKeepOldType, out Dictionary<MarkerComponent, string> newStatusPerIssue)
	{
		ProcessIssuesWithTypeAndStatusChange(
			filteredIssues, newCustomTypeName, newCustomStatusName,
			out _, out _, out _,
			out issuesThatWillKeepOldType, out newStatusPerIssue);
	}

	private static void ProcessIssuesWithTypeAndStatusChange
	(IEnumerable<MarkerComponent> filteredIssues, string newCustomTypeName, string newCustomStatusName,
		out int typeNoRightsCounter,
		out int statusNoRightsCounter, out int statusWrongTypeCounter,
		out HashSet<MarkerComponent> issuesThatWillKeepOldType, out Dictionary<MarkerComponent, string> newStatusPerIssue)
	{
		typeNoRightsCounter = 0;
		statusNoRightsCounter = 0;
		statusWrongTypeCounter = 0;
		issuesThatWillKeepOldType = new HashSet<MarkerComponent>();
		newStatusPerIssue = new Dictionary<MarkerComponent, string>();

		bool CanChangeType(MarkerComponent issue)
		{
			return ((IAccessChecker)new IssueTypeAccessChecker(issue.data)).HasAccess();
		}

		// Issues that pass both the type and status checks are added to neither collection. An
		// issue whose type cannot change counts once toward typeNoRightsCounter and always keeps
		// its type. It takes the new status only when that status is permitted and its current
		// type allows it; otherwise it keeps its old status and counts as a status case.
		foreach (var issue in filteredIssues)
		{
			var oldStatus = CustomStatusHelper.GetCustomStatus(issue.data);
			var canChangeToNewStatus = HasPermissionToChangeToThisStatus(issue.data, newCustomStatusName);
			if (!CanChangeType(issue))
			{
				typeNoRightsCounter++;
				var meetsRequirement = canChangeToNewStatus && CustomStatusHelper.TypeAllowsThisStatus(
					newCustomStatusName, CustomStatusHelper.GetCustomType(issue.data));
				if (meetsRequirement)
				{
					issuesThatWillKeepOldType.Add(issue);
					newStatusPerIssue.Add(issue, newCustomStatusName);
				}
				else
				{
					issuesThatWillKeepOldType.Add(issue);
					if (oldStatus != null)
					{
						newStatusPerIssue.Add(issue, oldStatus.Value.Name);
					}

					if (!canChangeToNewStatus)
					{
						statusNoRightsCounter++;
					}
					else
					{
						statusWrongTypeCounter++;
					}
				}
				continue;
			}

			var newCustomType = CustomStatusHelper.GetCustomTypeByName(newCustomTypeName);
			var meetsRequirementsAfterTypeChange = CustomStatusHelper.TypeAllowsThisStatus(
					newCustomStatusName, newCustomType);

			// When the type can change, the new status must be permitted and allowed by the new
			// type. If not, the old status is kept when the new type allows it, and the type still
			// changes. Otherwise the issue keeps its old type and status and also counts toward
			// typeNoRightsCounter.
			if (!canChangeToNewStatus || !meetsRequirementsAfterTypeChange)
			{
				// Missing rights is checked first, so an issue failing both checks counts once, as
				// no rights.
				if (!canChangeToNewStatus)
				{
					statusNoRightsCounter++;
				}
				else
				{
					statusWrongTypeCounter++;
				}

				if (oldStatus != null
				&& CustomStatusHelper.TypeAllowsThisStatus(oldStatus.Value.Name, newCustomType))
				{
					newStatusPerIssue.Add(issue, oldStatus.Value.Name);
					continue;
				}

				issuesThatWillKeepOldType.Add(issue);

				if (oldStatus != null)
				{
					newStatusPerIssue.Add(issue, oldStatus.Value.Name);
				}
				typeNoRightsCounter++;
			}
		}
	}

	/// <summary>
	/// Applies the same rules as ProcessIssuesWithTypeAndStatusChange to one issue. True when the
	/// new status can be set, or, when the type can change, when the old status still fits the new
	/// type.
	/// </summary>
	public static bool StatusCanBeChangedWithType(MarkerComponent issue, string newCustomTypeName, string newStatusName)
	{
		var canChangeStatus = HasPermissionToChangeToThisStatus(issue.data, newStatusName);
		if (CanChangeIssueType(issue.data))
		{
			var newCustomType = CustomStatusHelper.GetCustomTypeByName(newCustomTypeName);

			var meetsRequirementAfterChange = CustomStatusHelper.TypeAllowsThisStatus(newStatusName, newCustomType);
			var meetsRequirement = canChangeStatus && meetsRequirementAfterChange;
			if (!meetsRequirement)
			{
				var oldStatus = CustomStatusHelper.GetCustomStatus(issue.data);
				if (oldStatus != null)
				{
					return CustomStatusHelper.TypeAllowsThisStatus(oldStatus.Value.Name, newCustomType);
				}
				else
				{
					return false;
				}
			}
		}
		else
		{
			var currentType = CustomStatusHelper.GetCustomType(issue.data);

			var meetsRequirement = canChangeStatus &&
				CustomStatusHelper.TypeAllowsThisStatus(newStatusName, currentType);
			if (!meetsRequirement)
			{
				return false;
			}
		}
		return true;
	}

	public static bool CanCloseIssue(Marker marker)
	{
		return api.IsEnable(marker, Marker.OP.CloseIssue);
	}

	public static bool CanCloseAnyIssue(IEnumerable<MarkerComponent> markers)
	{
		// True if at least one issue may be closed; empty input gives false.
		return markers.Any(m => CanCloseIssue(m.data));
	}

	public static void ChangeType(Marker marker, string customTypeName, bool applyImmediately = true)
	{
		var type = CustomStatusHelper.GetCustomType(marker);
		if ((type?.Name) == customTypeName)
		{
			//Change is not actually requested
			return;
		}

		// The statistic is sent before the type is written, and only for a real change.
		SendTypeStatistic();

		CustomStatusHelper.SetCustomTypeName(marker, customTypeName);

		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}

		DisableScreenshot.Call();
	}

	public static void ChangeTypeAndStatus(Marker marker, string customTypeName, string customStatusName, bool applyImmediately = true)
	{
		var type = CustomStatusHelper.GetCustomType(marker);
		// Type and status are compared and written separately, so a call that changes only one of
		// them records only that statistic.
		if ((type?.Name) != customTypeName)
		{
			CustomStatusHelper.SetCustomTypeName(marker, customTypeName);
			SendTypeStatistic();
		}

		var status = CustomStatusHelper.GetCustomStatus(marker);
		if ((status?.Name) != customStatusName)
		{
			CustomStatusHelper.SetCustomStatusName(marker, customStatusName);
			SendStatusStatistic();
		}

		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}

		DisableScreenshot.Call();
	}

	public static void ChangeStatus(Marker marker, string customStatusName, bool applyImmediately = true)
	{
		var oldCustomStatus = CustomStatusHelper.GetCustomStatus(marker);

		var allTypes = CustomStatusHelper.GetAllVisibleTypes().ToArray();
		// With issue types switched off and exactly one visible type, a status that type allows is
		// set together with that type, so the marker ends up with a type that matches its status.
		if (!CustomStatusHelper.IssueTypeEnabled.Value
		&& allTypes.Length == 1)
		{
			var singleType = allTypes.First();
			if (CustomStatusHelper.TypeAllowsThisStatus(customStatusName, singleType))
			{
				ChangeTypeAndStatus(marker, singleType.Name, customStatusName, applyImmediately);
				return;
			}
		}

		// Checked only after the single-type case above.
		if ((oldCustomStatus?.Name) == customStatusName)
		{
			//Change is not actually requested
			return;
		}

		SendStatusStatistic();

		CustomStatusHelper.SetCustomStatusName(marker, customStatusName);
		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}

		DisableScreenshot.Call();
	}

	private static void SendStatusStatistic()
	{
		Statistics.AddStat(StatActionType.ChangeStatus);
	}

	private static void SendTypeStatistic()
	{
		Statistics.AddStat(StatActionType.Rfichangetype);
	}


	public static void ChangePriority(Marker marker, Marker.PriorityEnum priority, bool applyImmediately = true)
	{
		if (marker.Priority == priority)
		{
			return;
		}

		SendPriorityStatistic();

		marker.Priority = priority;
		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}
	}

	private static void SendPriorityStatistic()
	{
		Statistics.AddStat(StatActionType.ChangePriority);
	}
	
	public static bool IssueHasChange(MarkerComponent issue, Marker.Field fieldToCheck, List<IssueChange> changes)
	{
		foreach (var change in changes)
		{
			// fields is a flag set: a change with Status | Tags matches a check for Tags because
			// the AND is non-zero. Issues are matched by GUID string, not by reference.
			if ((change.fields & fieldToCheck) != 0 && change.issue.GuidString == issue.GuidString)
			{
				return true;
			}
		}
		return false;
	}

	public static bool IssuesHaveChange(List<MarkerComponent> issues, Marker.Field fieldToCheck, List<IssueChange> changes)
	{
		foreach (var issue in issues)
		{
			if (IssueHasChange(issue, fieldToCheck, changes))
			{
				return true;
			}
		}
		return false;
	}

	public static bool HasMarkupChange(List<IssueChange> changes, MarkerComponent issue)
    {
		foreach (var c in changes)
        {
			// Matches by reference, unlike IssueHasChange, which compares GUID strings.
			if (c.issue == issue)
            {
				if (IssueChange.IsMarkupsChanged(c))
                {
					return true;
                }
            }
        }
		return false;
    }

	/// <summary>
	/// Change default sheet
	/// </summary>
	/// <param name="marker"></param>
	/// <param name="sheet"></param>
	/// <param name="applyImmediately"></param>
	public static void ChangeDefaultSheet(Marker marker, ralveto.Project.Sheet sheet, bool applyImmediately = true)
	{
		Marker.DefaultSheet ds = null;
		// A null sheet clears the default sheet.
		if (sheet != null)
		{
			ds = new Marker.DefaultSheet(sheet.UUID);
		}

		marker.default_sheet = ds;
		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}
	}

	public static void ChangeTitle(Marker marker, string title, bool applyImmediately = true)
	{
		// Null is stored as empty. With no equality check, each call writes the title, sends it
		// when asked, and records a statistic.
		if (title == null)
		{
			title = string.Empty;
		}

		marker.Title = title;
		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}
		Statistics.AddStat(StatActionType.ChangeTitle);
	}

	public static void ChangeAssignee(Marker marker, string email, bool applyImmediately = true)
	{
		// Uses EmailsAreEqual, so an address equal to the current one under that rule changes
		// nothing.
		if (!services.AccountController.EmailsAreEqual(marker.Assigned, email))
		{
			marker.Assigned = email;
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}

			Statistics.AddStat(StatActionType.ChangeAssignee);
		}
	}

	public static void ChangeReporter(Marker marker, string email, bool applyImmediately = true)
	{
		if (!services.AccountController.EmailsAreEqual(marker.Reporter, email))
		{
			marker.Reporter = email;
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}

			Statistics.AddStat(StatActionType.ChangeReporter);
		}
	}


	public static void ChangeStampColor(Marker marker, ColorTypeEnum ecolor, bool applyImmediately = true)
	{
		int color = (int)ecolor;
		if (marker.StampColor != color)
		{
			marker.StampColor = color;
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}

			Statistics.AddStat(StatActionType.STAMP_COLOR);
		}
	}

	public static void ChangeStampABR(Marker marker, string abr, bool applyImmediately = true)
	{
		// A null or empty abbreviation is ignored, as is the same value again.
		if (marker.StampAbbr != abr && !string.IsNullOrEmpty(abr))
		{
			marker.StampAbbr = abr;
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}

			Statistics.AddStat(StatActionType.STAMP_ABBR);
		}
	}

	public static void ChangeDeadline(Marker marker, DateTime date, bool applyImmediately = true)
	{
		// A Local date is converted to UTC before it is compared and stored; other kinds are used
		// as given.
		var old_deadline = date;
		if (date.Kind == DateTimeKind.Local)
		{
			old_deadline = date.ToUniversalTime();
		}

        // The hour difference is truncated. Dates 30 minutes apart give 0 and no change; 90
        // minutes apart give 1, and the deadline is written.
        if (Mathf.Abs((int)(old_deadline - marker.Deadline).TotalHours) > 0) //to ignore hours+ seconds, but allow to set on the same day
        {
            marker.Deadline = old_deadline;
            if (applyImmediately)
            {
                api.Change(marker, src: SMarkerOperation.Src.Regular);
            }

            Statistics.AddStat(StatActionType.ChangeDeadline);
        }
    }

    public static void ChangeWatchers(Marker marker, List<string> addList, List<string> removeList, bool applyImmediately = true)
	{
		if (DiffWithList(marker.notNullWatchers(), services.AccountController.EmailEqualityComparer,
			out var changed, addList, removeList))
		{
			marker.Watchers = changed;
			Statistics.AddStat(StatActionType.ChangeWatchers);
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}
		}
	}

	public static void ChangeWatchers(Marker marker, List<string> emails, bool applyImmediately = true)
	{
		var watchersCurrent = new List<string>(marker.notNullWatchers());
		// A copy of emails is stored, so later edits to the caller's list do not reach the marker.
		var watchersNew = new List<string>(emails);
		if (IsSameList(watchersCurrent, watchersNew, services.AccountController.EmailEqualityComparer))
		{
			return;
		}

		marker.Watchers = watchersNew;

		Statistics.AddStat(StatActionType.ChangeWatchers);
		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}
	}

	public static void AddWatchers(Marker marker, List<string> emails, bool applyImmediately = true)
	{
		if (DiffWithList(marker.notNullWatchers(), services.AccountController.EmailEqualityComparer, out var changed, emails, null))
		{
			marker.Watchers = changed;
			Statistics.AddStat(StatActionType.ChangeWatchers);
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}
		}
	}

	public static void ChangeTags(Marker marker, List<string> list, bool applyImmediately = true)
	{
		var oldTags = new List<string>(marker.notNullTags());
		var newTags = new List<string>(list);

		if (IsSameList(oldTags, newTags, EqualityComparer<string>.Default))
		{
			return;
		}

		// A fresh copy is stored here as well, separate from the one used for the comparison.
		marker.Tags = new List<string>(list);
		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}
		Statistics.AddStat(StatActionType.ChangeTags);
	}

	public static void AddTags(Marker marker, List<string> list, bool applyImmediately = true)
	{
		if (DiffWithList(marker.notNullTags(), EqualityComparer<string>.Default, out var changed, list, null))
		{
			marker.Tags = changed;
			Statistics.AddStat(StatActionType.ChangeTags);
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}
		}
	}

	public static void ChangeTags(Marker marker, List<string> addList, List<string> removeList, bool applyImmediately = true)
	{
		if (DiffWithList(marker.notNullTags(), EqualityComparer<string>.Default, out var changed, addList, removeList))
		{
			marker.Tags = changed;
			Statistics.AddStat(StatActionType.ChangeTags);
			if (applyImmediately)
			{
				api.Change(marker, src: SMarkerOperation.Src.Regular);
			}
		}
	}

	public static bool IsSameList(List<string> listA, List<string> listB, IEqualityComparer<string> equalityComparer)
	{
		// Order is ignored: the counts must match, and each element of listA must be found in
		// listB under the comparer.
		return listA.Count == listB.Count && listA.TrueForAll(w => listB.Exists( w2 => equalityComparer.Equals(w2, w)));
	}

	public static bool DiffWithList(List<string> current, 
		IEqualityComparer<string> equalityComparer,
		out List<string> result, List<string> toAdd = null, List<string> toRemove = null)
	{
		// Adds first, then removes from the combined list, so an item in both toAdd and toRemove
		// ends up absent. Only items not already in current are added. Example: current [a, b],
		// add [b, c], remove [a] gives [b, c] and returns true.
		result = new List<string>(current);
		var numAdded = 0;
		if (toAdd != null)
		{
			var added = toAdd.FindAll(w => !current.Contains(w, equalityComparer));
			result.AddRange(added);
			numAdded = added.Count;
		}

		var numRemoved = 0;
		if (toRemove != null)
		{
			numRemoved = result.RemoveAll(t => toRemove.Contains(t, equalityComparer));
		}
		return numAdded != 0 || numRemoved != 0;
	}

	public static void SetAccess(Marker marker, bool isPublic, bool applyImmediately = true)
	{
		// Making the issue private first adds the current user as a watcher. That step may itself
		// send a change before the visibility is sent.
		if (!isPublic)
		{
			AddUserToTheWatchers(marker, applyImmediately);
		}
		marker.Visibility = isPublic ? Marker.VisibilityEnum.All : Marker.VisibilityEnum.Watchers;
		if (applyImmediately)
		{
			api.Change(marker, src: SMarkerOperation.Src.Regular);
		}
		Statistics.AddStat(StatActionType.ChangeAccess);
	}

	public static List<Marker.Plane> GetCurrentCut_VimPlanes()
	{
		var list = new List<Marker.Plane>();
		if (SceneBuilder.IsBoxCutPresentProp.Value)//Is this check could be dropped, as we create planes from obtained data
		{
			// Box planes take precedence over a single plane, and both are stored negated. A plane
			// (n, d) is saved as (-n, -d); toMinusUnityPlane in ApplySection turns it back into
			// (n, d).
			list.AddRange(SceneBuilder.Instance.clippingBoxPlanes.ConvertAll(p => toMinusMarkerPlane(p)));
		}
		else if (SceneBuilder.IsPlaneCutPresentProp.Value)
		{
			list.Add(toMinusMarkerPlane(SceneBuilder.Instance.ClippingPlane));
		}
		return list;
	}
	public static Marker.Plane toMarkerPlane(this UnityEngine.Plane plane)
	{
		return new Marker.Plane(TypeHelperShared.ToMrkrV3(plane.normal), plane.distance);
	}

	public static Marker.Plane toMinusMarkerPlane(this UnityEngine.Plane plane)
	{
		return new Marker.Plane(TypeHelperShared.ToMrkrV3(-plane.normal), -plane.distance);
	}

	public static UnityEngine.Plane toUnityPlane(this Marker.Plane plane)
	{
		return new UnityEngine.Plane() { normal = TypeHelperShared.ToV3(plane.normal), distance = plane.dist };
	}

	public static UnityEngine.Plane toUnityPlane(this vim.SPlane5 plane)
	{
		// The double distance is narrowed to float.
		return new UnityEngine.Plane() { normal = TypeHelperShared.ToV3(plane.normal), distance = (float)plane.dist };
	}

	public static UnityEngine.Plane toMinusUnityPlane(this Marker.Plane plane)
	{
		return new UnityEngine.Plane() { normal = -TypeHelperShared.ToV3(plane.normal), distance = -plane.dist };
	}

	public static bool IsLastMarkupBackground(this Marker marker, string backgroundName)
	{
		var snapshot = marker.GetSnapshot();
		return snapshot != null && backgroundName == snapshot.Filename;
	}

	public static bool IsPublic(this Marker m)
	{
		return m.Visibility == Marker.VisibilityEnum.All;
	}

	public static string notNullTitle(this Marker m)
	{
		return m.Title ?? string.Empty;
	}

	public static List<string> notNullTags(this Marker m)
	{
		return m.Tags ?? new List<string>();
	}

	public static List<string> notNullWatchers(this Marker m)
	{
		return m.Watchers ?? new List<string>();
	}

	public static List<Comment> notNullComments(this Marker m)
	{
		return m.Comments ?? new List<Comment>();
	}


	public static List<Marker.Selection> notNullSelections(this Marker m)
	{
		return m.Selections ?? new List<Marker.Selection>();
	}

	public static List<AttachmentComment> GetAttachments(List<Comment> comments)
	{
		return comments.FindAll(cmt => cmt is AttachmentComment).ConvertAll(cmt2 => cmt2 as AttachmentComment);
	}

	private static bool logging = false;
	private static void DebugLog(string str)
	{
		if (logging)
		{
			Debug.LogWarning(str);
		}
	}

	public static bool ShouldShowNotification(this Marker m)
	{
		var cs = CustomStatusHelper.GetStatus(m);
		var done = cs.HasValue && cs.Value.Category == Marker.CustomStatus.CategoryEnum.Completed;
		// Completed-category issues never notify; other issues notify only their watchers and
		// assignee.
		return !done && (UserIsWatcher(m) || UserIsAssignee(m));
	}

	public static bool HasAnyNotification(this Marker m)
	{
		return (m.Unread || m.UnreadComments > 0) && m.ShouldShowNotification();
	}

	public static bool HasCommentNotifications(this Marker m)
    {
		return m.UnreadComments > 0 && m.ShouldShowNotification();
	}

	public static bool IsNew(this Marker m)
	{
		return m.Unread && m.ShouldShowNotification();
	}

	public static bool IsDelivering(this Comment m)
	{
		if (IsOpenedLocalProject())
		{
			return false;
		}
		// Local projects never show delivering or offline states. An unposted comment counts as
		// delivering while the last connection check succeeded, and as offline otherwise.
		return amazon.lib.Web.LastConnected && !m.isPosted;
	}

	public static bool IsOffline(this Comment m)
	{
		if (IsOpenedLocalProject())
		{
			return false;
		}
		return !amazon.lib.Web.LastConnected && !m.isPosted;
	}

	public static bool IsOffline(this Marker m)
	{
		if (IsOpenedLocalProject())
		{
			return false;
		}
		return !amazon.lib.Web.LastConnected && !m.isPosted;
	}

	private static bool IsOpenedLocalProject()
    {
		var proj = LoadedProject.Instance;
		// No loaded project counts as not local.
		return proj != null && !proj.GetProjectReference().IsCloudProject();
	}

	public static bool IsNullOrWhiteSpace(this string value)
	{
		// Trims, then checks for empty, so " " and "\t" both count as blank.
		return string.IsNullOrEmpty(value) || string.IsNullOrEmpty(value.Trim());
	}

	public static int Compare(Type type1, Type type2)
	{
		// Orders by short type name, ignoring namespaces, with String.Compare's culture-sensitive
		// rules.
		return String.Compare(type1.Name, type2.Name);
	}

	public static bool IsTypeOf(this AttachmentComment attach, Marker.BaseAttachmentComment.MimeEnum type)
	{
		if (attach.MimeType == null)
		{
			return false;
		}
		// Compares case-insensitively with the Mime table entry at the enum's integer value. No
		// MIME type means false.
		return attach.MimeType.Equals(Marker.BaseAttachmentComment.Mime[(int)type], StringComparison.InvariantCultureIgnoreCase);
	}

	public static ClashPair CreateClashIDs(this Marker data, int indx)
    {
		return new ClashPair(indx, new ClashId5(data, indx, true), new ClashId5(data, indx, false));
	}

	public static ClashPair? CreateClashIDsWithCheck(this Marker data, int indx)
	{
		// The index must be below the clash count; otherwise the result is null.
		if (indx < data.GetClashesCount())
        {
			return data.CreateClashIDs(indx);
        }
		return null;
	}

	public static string GetClashCaption(vim.Marker.ClashItem item, ClashPair id)
	{
		if (string.IsNullOrEmpty(item.Name))
		{
			// Unnamed items get a one-based caption: index 2 gives "clash 3".
			return "clash " + (id.index + 1);
		}

		return item.Name;
	}

	public static string GetClashCaption(vim.Marker.RClashItem item, ClashPair id)
	{
		if (string.IsNullOrEmpty(item.Name))
		{
			return "clash " + (id.index + 1);
		}

		return item.Name;
	}

	public static bool IsClashGroup(this Marker marker)
	{
		return marker.GetClashesCount() > 1;
	}

	public static bool HasClashesList(this Marker marker)
	{
		// True only when a clash object exists and has at least one item; IsClash below needs only
		// the object.
		return marker.clash != null && marker.clash.Items != null && marker.clash.Items.Count > 0
			|| marker.rclash != null && marker.rclash.Items != null && marker.rclash.Items.Count > 0;
	}

	public static bool IsClash(this Marker marker)
	{
		return marker.clash != null
			|| marker.rclash != null;
	}

	public static int GetActiveClashesCount(this Marker marker)
    {
		// New-style clashes count only items that are not approved and still clashing; old clashes
		// count every item.
		if (HasClashesList(marker))
		{
			if (marker.rclash != null)
			{
				return marker.rclash.Items.Count(clash => !clash.IsApproved && clash.IsClashing);
			}
			else
			{
				return marker.clash.Items.Count;
			}
		}
		return 0;
    }

	public static int GetClashesCount(this Marker marker)
    {
		if (HasClashesList(marker))
		{
			if (marker.rclash != null)
			{
				return marker.rclash.Items.Count;
			}
			else
			{
				return marker.clash.Items.Count;
			}
		}
		return 0;
    }

	public static int GetSelectionsCount(this Marker data)
    {
		var clashesCount = data.GetClashesCount();
		// Clash markers report no selections, whatever Selections holds.
		if (clashesCount != 0) return 0;

		return data.Selections?.Count ?? 0;
    }

	public static Vector3? GetClashItemCenter(this Marker marker, ClashPair clashId)
    {
		// New-style clash items are tried first, then old ones. If neither is found, the miss is
		// logged and null is returned.
		var newClashItem = marker.GetNewClashItem(clashId);
		if (newClashItem != null)
		{
			return newClashItem.GetCenter(LoadedProject.Instance).toUnity2();
		}
		var oldClashItem = marker.GetOldClashItem(clashId);
		if (oldClashItem != null)
		{
			return TypeHelperShared.ToV3(oldClashItem.GetCenter(LoadedProject.Instance));
		}
		Debug.LogError("unexpected error x66u745689");
		return null;
	}


	[CanBeNull]
	public static vim.Marker.ClashItem GetOldClashItem(this Marker marker, ClashPair clashId)
    {
		// An index past the end gives null.
		if (marker.clash?.Items != null
			&& marker.clash.Items.Count > 0
			&& clashId.index < marker.clash.Items.Count)
		{
			return marker.clash.Items[clashId.index];
		}
		return null;
	}


	[CanBeNull]
	public static vim.Marker.RClashItem GetNewClashItem(this Marker marker, ClashPair clashId)
    {
		if (marker.rclash?.Items != null
			&& marker.rclash.Items.Count > 0
			&& clashId.index < marker.rclash.Items.Count)
        {
			return marker.rclash.Items[clashId.index];
		}
		return null;
	}
	
	[CanBeNull]
	public static List<Vector3> GetClashContacts(this Marker marker, ClashPair clashId)
    {
		var newClashItem = marker.GetNewClashItem(clashId);
		if (newClashItem == null)
        {
			return null;
        }

		var contacts = newClashItem.GetContacts(LoadedProject.Instance);
		if (contacts == null)
		{
			return null;
		}

		// The contacts are converted into a new list, which FocusOnClash then extends with the
		// center.
		return contacts.Select(x => x.toUnity2()).ToList();
	}

	public static Vector3? RayCastColliders(vim.Marker.CameraTransform camera, List<SceneBuilder.Obj> colliders)
    {
		if (camera == null || colliders == null)
        {
			return null;
        }

		if (SceneLoader.IsLoaded)
		{
			// Casts along the camera's forward against each collider, up to 100000 units, and
			// keeps the nearest hit. Nothing is cast while the scene is not loaded.
			var camPos = new Ray(camera.Position.toUnity2(), camera.Forward.toUnity2());
			var smallestDist = float.MaxValue;
			Vector3? point = null;
			foreach (var collider in colliders)
			{
				if (SceneBuilder.Instance.RaycastClash(camPos, collider, out var hit, 100000f) && hit.distance < smallestDist)
				{
					point = hit.point;
					smallestDist = hit.distance;
				}
			}

			if (point != null)
			{
				return point.Value;
			}
		}

		return null;
	}

	public static Vector3 GetIssuePositionByRay(Ray ray, float distIfNoCollision, float maxCastDist = -1)
    {
		Vector3 issuePosition;
		if (Clicks3DHelperShared.GetHitForIssuePosition(ray, out var hit))
		{
			var hitNormal = hit.normal;
			var hitPos = ray.origin + hit.distance * ray.direction;

			// A hit farther than maxCastDist is treated as no hit; the default of -1 turns the
			// limit off.
			if (maxCastDist > 0 && hit.distance > maxCastDist)
            {
				issuePosition = ray.origin + distIfNoCollision * ray.direction;
            }
			else
			{
				var rayHitDir = (hitPos - ray.origin).normalized;
				var dot = Vector3.Dot(rayHitDir, hitNormal);
				// A normal facing away from the ray (dot above 0.1) is flipped. Example: a ray
				// along +z hitting a face with normal +z gives dot 1, the normal becomes -z, and
				// the point lands 0.7 in front of the surface.
				if (dot > 0.1d)
				{
					hitNormal = -hitNormal;
				}

				//For Picking of issue position use only this hit direction
				issuePosition = hitPos + hitNormal * IssuePositionByRayOffset;
			}
		}
		else
		{
			// With no hit, the point lies distIfNoCollision along the ray.
			issuePosition = ray.origin + distIfNoCollision * ray.direction;
		}
		return issuePosition;
	}

	public static DateTime DeadlineLocal(this Marker marker)
    {
		return DeadlineLocal(marker.Deadline);
	}

	public static DateTime DeadlineLocal(DateTime Deadline)
    {
		return Deadline.ToLocalTime();
	}

	public static bool IsDeadlineNone(this DateTime deadline)
	{
		// Accepts MinValue either as stored or after conversion to UTC.
		return deadline == NONE_DEADLINE || deadline.ToUniversalTime() == NONE_DEADLINE;
	}

	public static DateTime AdjustHoursToSetDeadline(DateTime deadlineDay)
    {
		return new DateTime(deadlineDay.Year, deadlineDay.Month, deadlineDay.Day, 12, 0, 0, DateTimeKind.Local);
    }

	/// <summary>
	/// A field's name in a failed-change message, as the issue info panel captions it; a field the
	/// panel shows no caption for has none (null).
	/// </summary>
	public static string change2string(this Marker.Field field) => field switch
	{
		Marker.Field.Reporter => UserText.Reporter,
		Marker.Field.Status or Marker.Field.CustomStatus => UserText.Status,
		Marker.Field.Assigned => UserText.Assignee,
		Marker.Field.Watchers => UserText.Watchers,
		Marker.Field.Visibility => UserText.Visibility,
		Marker.Field.Tags => UserText.Tags,
		Marker.Field.Deadline => UserText.Deadline,
		Marker.Field.Snapshot => UserText.Snapshot,
		Marker.Field.Sheet => UserText.Sheet,
		Marker.Field.Priority => UserText.Priority,
		Marker.Field.StampColor => UserText.Color,
		Marker.Field.StampAbbr => UserText.Abbreviation,
		_ => null,
	};

	public static string GetIdString(this Marker marker)
	{
		// Unsaved markers (Id 0) have no id string.
		if (marker.Id == 0) return null;

		return marker.Id.ToString();
	}

	public static void ConvertCompareDataViewerToVim(SheetCompare.ModeSettings setting, out int mode, out int modeParam1)
    {
        // colors wins over single. Mode 0 carries the color enum; mode 1 carries 1 for the second
        // sheet and 0 otherwise. The reverse conversion reads the mode through SetCompareMode, so
        // these literals must stay in step with it.
        if (setting.colors != null)
        {
            mode = 0;
            modeParam1 = (int)setting.colors;
            return;
        }
        if (setting.single != null)
        {
            mode = 1;
            modeParam1 = setting.single == SheetCompare.MODE_SINGLE.SECOND_SHEET ? 1 : 0;
            return;
        }
        mode = 0;
        modeParam1 = (int)SheetCompare.Colors.A_100_100_B;
        Debug.LogError("Exception: ConvertCompareDataViewerToVim unexpected compare Data");
    }

    public static SheetCompare.ModeSettings ConvertCompareDataVimToViewer(int mode, int modeParam1)
    {
        if (mode == (int)SheetCompare.SetCompareMode.COLORS)
        {
            // An unknown color value falls back to A_100_100_B. Any mode other than these two also
            // gives that default and is logged.
            SheetCompare.Colors parsedColors = modeParam1.FromInt<SheetCompare.Colors>(SheetCompare.Colors.A_100_100_B);
            return new SheetCompare.ModeSettings(parsedColors);
        }

        if (mode == (int)SheetCompare.SetCompareMode.SINGLE)
        {
            // Only 0 means the first sheet; any other value selects the second.
            SheetCompare.MODE_SINGLE single = modeParam1 == 0 ? SheetCompare.MODE_SINGLE.FIRST_SHEET : SheetCompare.MODE_SINGLE.SECOND_SHEET;
            return new SheetCompare.ModeSettings(single);
        }

        Debug.LogError("Exception: ConvertCompareDataVimToViewer unexpected compare Data");
        return new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B);
    }

	public static void CallActionOrShowUnavaliableMessage(Action onCreateMarker)
	{
		if (Singleton<Markers2>.Instance.IsMarkersEnabled())
		{
			onCreateMarker?.Invoke();
		}
		else
		{
			Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
		}
	}

	public static string GetTimeString(this DateTime date)
    {
		return GetTimeStringNoLocalConvert(date.ToLocalTime());
    }

	public static string GetTimeStringNoLocalConvert(DateTime date)
	{
		return date.ToShortTimeString();
	}

	// removeUnixTimeZone: the date is a unix time (UTC) whatever kind it carries (LastSyncDateConnection's sync date);
	// withSeconds: the time with seconds follows the date, as the sheet info panel shows a CDE modification time (SheetsState).
	public static string GetDateString_ToLocal(this DateTime date, bool shorterMonth = false, bool showTodayOrYesterday = true, bool removeUnixTimeZone = false, bool withDate = true, bool withSeconds = false)
    {
		// Relabels the kind as UTC without changing the clock value, so ToLocalTime then shifts it
		// by the local offset. withDate matters only together with withSeconds.
		if (removeUnixTimeZone)
			date = DateTime.SpecifyKind(date, DateTimeKind.Utc);
		date = date.ToLocalTime();
		if (withSeconds)
			return withDate ? $"{GetDateStringNoLocalConvert(date, shorterMonth, showTodayOrYesterday)} {date.ToLongTimeString()}" : date.ToLongTimeString();
		return GetDateStringNoLocalConvert(date, shorterMonth, showTodayOrYesterday);
	}

	// The date as written (no conversion to local time) with the short month name: "Jun 5, 2024".
	public static string FormatShortDate(this DateTime date, bool showTodayOrYesterday) => GetDateStringNoLocalConvert(date, true, showTodayOrYesterday);

	public static string GetDateStringNoLocalConvert(DateTime date, bool shorterMonth = false, bool showTodayOrYesterday = true)
    {
        var loc = Localization.LocalizationImpl.Instance;
        if (showTodayOrYesterday)
        {
			var dayOnly = date.Date;
			// The day difference uses calendar dates: 0 is today and 1 is yesterday. Future dates
			// give negative values and fall through to the dated text.
			var differenceDay = (DateTime.Now.Date - dayOnly).Days;

            if (differenceDay == 0)
            {
                return loc.Localize("Today");
            }
            else if (differenceDay == 1)
            {
                return loc.Localize("Yesterday");
            }
        }

        // MMM gives the abbreviated month name in the current culture and MMMM the full one; the
        // day and year follow as plain numbers.
        string format = shorterMonth ? "MMM" : "MMMM";
        var currentCulture = loc.CurrentCulture;
        var month = date.ToString(format, currentCulture);
        return $"{month} {date.Day}, {date.Year}";
    }

    public static string GetDateTimeStringNoLocalConvert(DateTime date, bool shorterMonth, bool showTodayOrYesterday, string delimeter = " ")
    {
		return $"{GetDateStringNoLocalConvert(date, shorterMonth, showTodayOrYesterday)}{delimeter}{GetTimeStringNoLocalConvert(date)}";
    }

    public static vim.Marker.CameraTransform RaycastAndGetVimCameraTransform()
	{
		var cam = UnityHelpersShared.Camera3d;
		if (cam != null)
		{
			var t = cam.transform;
			// Needs a 3D camera; the field of view comes from the current settings.
			return RaycastAndGetVimCameraTransform(t.position, t.forward, t.up, SettingsServiceBase.Instance.CurrentSettings.FOV);
		}
		return null;
	}

	public static vim.Marker.CameraTransform RaycastAndGetVimCameraTransform(Vector3 camPosition, Vector3 camForward, Vector3 up, float fov)
	{
		if (SceneBuilder.Instance != null)
		{
			var distance = GetViewDistance(camPosition, camForward);
			return new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective,
				TypeHelperShared.ToMrkrV3(camPosition), TypeHelperShared.ToMrkrV3(camForward), TypeHelperShared.ToMrkrV3(up), fov, distance);
		}
		return null;
	}

	public static float GetViewDistance(Vector3 camPosition, Vector3 camForward)
    {
		if (GetViewDistance(camPosition, camForward, out var dist))
		{
			// The hit distance is divided by three, so a hit at 12 units stores 4. No hit stores
			// 0.
			dist /= 3.0f;
		}
		else
		{
			dist = 0;
		}
		return dist;
	}

	public static bool GetViewDistance(Vector3 camPosition, Vector3 camForward, out float distance)
	{
		// Tries the straight ray first, then 8 rays on a 20 degree cone, then 16 rays on a 45
		// degree cone, and returns the first success.
		if (UnityHelpersShared.Raycast(new Ray(camPosition, camForward), out var hit, true))
		{
			DebugLog($"hit forward: {hit.distance}");
			distance = hit.distance;
			return true;
		}

		if (RaysInCone(camPosition, camForward, 8, 20, out distance))
		{
			return true;
		}

		if (RaysInCone(camPosition, camForward, 16, 45, out distance))
		{
			return true;
		}

		return false;
	}

	public static async Task<(ResultInfo, Marker.Prop)> GetIssueLocationIfEnabled(CancellationToken cancellationToken, Vector3 pos)
	{
		// With the feature off, Ok is returned with no location prop.
		if (HelperV5.HasEvvirelPlusClashAutomation())
		{
			return await SceneBuilder.Instance.GetLocationPropAsync(cancellationToken, pos);
		}
		return (new ResultInfo(amazon.lib.Result.Ok), null);
	}

	public static void ApplyTemplateDataToVimMarker(IssueTemplateData templateData, bool createdOnTheSheet, string userEmail, Marker markerData)
	{
		// Only template fields that are set overwrite the marker. Pin data is applied when
		// present; its absence is logged for markers created on the sheet.
		if (templateData.pinData != null)
		{
			templateData.pinData.ApplyTo(markerData, createdOnTheSheet);
		}
		else if (createdOnTheSheet)
        {
			Debug.LogError("not supported");
        }

		if (templateData.Assignee != null)
		{
			markerData.Assigned = templateData.Assignee;
		}
		if (templateData.Reporter != null)
		{
			markerData.Reporter = templateData.Reporter;
		}
		if (templateData.Priority != null)
		{
			markerData.Priority = templateData.Priority.Value;
		}
		if (templateData.Deadline != null)
		{
			var date = templateData.Deadline.Value;

			//12:00 pm to avoid date switching in different time zones
			markerData.Deadline = AdjustHoursToSetDeadline(date);
		}
		if (templateData.IsPublic != null)
		{
			markerData.Visibility = templateData.IsPublic.Value ? Marker.VisibilityEnum.All : Marker.VisibilityEnum.Watchers;
		}
		if (templateData.Tags != null)
		{
			markerData.Tags = new List<string>(templateData.Tags);
		}

		// Watchers are replaced, not merged: the new list holds the given user, the template
		// assignee and the template watchers, with duplicate emails removed by the email comparer.
		HashSet<string> watchers = new HashSet<string>(services.AccountController.EmailEqualityComparer)
		{
			userEmail
		};
		if (templateData.Assignee != null)
		{
			watchers.Add(templateData.Assignee);
		}
		templateData.Watchers?.ForEach(w => watchers.Add(w));

		markerData.Watchers = watchers.ToList();
	}

	public enum SetCustomStatusStrategy
    {
		FirstFromWorkflow,//for templates
		FirstTodoOrTrackingFromWorkflow, //for copy fields 
	}

	public static void SetMarkerCustomTypeAndCustomStatus(Marker marker,
		string typeName, SetCustomStatusStrategy customStatusStrategy)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            Debug.LogError($"Type name is empty");
			return;
		}
        
		var customType = CustomStatusHelper.GetCustomTypeByName(typeName);
				
        // Called only after the HasValue check below, so customType.Value is read only when a type
        // was found.
        string getCustomStatusName()
        {
			switch (customStatusStrategy)
			{
				case SetCustomStatusStrategy.FirstFromWorkflow:
					return Marker.api.Custom.GetWorkflowFirstCustomStatusName(customType.Value.WorkflowGUID);
				case SetCustomStatusStrategy.FirstTodoOrTrackingFromWorkflow:
					return CustomStatusHelper.GetWorkflowFirstTodoOrTrackingStatusName(customType.Value.WorkflowGUID);
				default:
					Debug.LogError($"Unhandled strategy : {customStatusStrategy}");
					return Marker.api.Custom.GetWorkflowFirstCustomStatusName(customType.Value.WorkflowGUID);
			}
		}

		if (!customType.HasValue)
        {
            Debug.LogError("Can't get custom type by name: " + typeName);
			return;
		}

		var firstStatus = getCustomStatusName();

		// Type and status are written together, and only when a first status name is found.
		if (!string.IsNullOrEmpty(firstStatus))
        {
			CustomStatusHelper.SetCustomTypeName(marker, typeName);
			CustomStatusHelper.SetCustomStatusName(marker, firstStatus);
		}
		else
        {
			Debug.LogError($"Can't get custom status name for custom type {customType.Value.Name} with strategy {customStatusStrategy}");
        }
    }

	public static AttachmentComment CreateAttach(issue.PasteFinishTextureData data, string fileName, bool is360 = false)
	{
		return CreateAttach(data.editedPastedTexture.texture, fileName, is360, false);
	}

	public static AttachmentComment CreateAttach(Texture2D texture, string fileName, bool is360 = false, bool disposeScaledTextureOnEnd = false)
	{
		// Scales the texture down to fit 4096 by 4096 when larger; a zero-sized result gives null.
		var scaledTexture = new LocalTexture(TextureOperations.FitTextureIfLarger(texture, 4096, 4096));
		if (scaledTexture.texture.height == 0 || scaledTexture.texture.width == 0)
		{
			if (disposeScaledTextureOnEnd)
			{
				scaledTexture.Dispose();
			}
			return null;
		}

		var snapshot = new SnapshotAndPreview(scaledTexture, true);
		// A result too large after encoding shows a message and returns null. The scaled texture
		// is disposed here only when the flag asks for it.
		if (snapshot.Snapshot.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
		{
			TextureOperations.ShowAttachmentTooLargeMsg();
			if (disposeScaledTextureOnEnd)
			{
				scaledTexture.Dispose();
			}
			return null;
		}

		var mainStream = new System.IO.MemoryStream(snapshot.Snapshot);
		var previewStream = new System.IO.MemoryStream(snapshot.Preview);
		var mime = Marker.BaseAttachmentComment.Mime[1];
		// The stream length becomes the stated size, and ".jpg" is appended to the given name.
		var attach = new AttachmentComment(services.AccountController.UserEmail, mime, mainStream.Length, fileName + ".jpg", mainStream, previewStream, is360);
		if (disposeScaledTextureOnEnd)
		{
			scaledTexture.Dispose();
		}
		return attach;
	}

	public static string GetNotNullExtension(string name)
	{
		return System.IO.Path.GetExtension(name ?? "") ?? "none";
	}

	public static void GetProviderAndFileId(issue.VimCdeLinkData newCdeLink, out string provider, out string fileId)
	{
		provider = newCdeLink.linkData.cdeObj.nn.Provider();
		fileId = newCdeLink.linkData.fileId;
	}

	public static string CloudIssueIDCaption(int id, bool addIdPrefix = false)
	{
		// With abbreviation "PRJ" and id 42 the caption is "PRJ-42". Without one it is "42", or
		// "ID 42" when addIdPrefix is set.
		var abbr = LoadedProject.Instance != null ? LoadedProject.Instance.GetAbbreviate() : string.Empty;
		if (!string.IsNullOrEmpty(abbr))
		{
			return abbr + "-" + id;
		}
		if (!addIdPrefix)
		{
			return id.ToString();
		}
		return "ID " + id;
	}

	public static ralveto.Project.Sheet GetDefaultSheet(Marker marker)
	{
		// A null or empty guid gives null without a lookup.
		var sheetGuid = marker.default_sheet?.Guid;
		if (!string.IsNullOrEmpty(sheetGuid))
		{
			return SheetsHelper.GetSheetDocByUUID(sheetGuid);
		}
		return null;
	}

	public static bool GetIs2DInteractableForIssue(MarkerComponent issue, ClashPair? clashId = null)
	{
		return GetSheetsCountForIssue(issue, clashId) > 0;
	}

	public static int GetSheetsCountForIssue(MarkerComponent issue, ClashPair? clashId = null)
	{
		if (issue != null)
		{
			return Singleton<Markers2>.Instance.GetPossibleIssueSheetsWithDefault(issue, clashId, out _).Item1.Count;
		}
		return 0;
	}

	public static Vector2? GetMarkerPosForDefaultSheet(MarkerComponent issue, ralveto.Project.Sheet defaultSheet)
	{
		// Uses the marker's cached sheet position when the sheet is among its sheets. Otherwise it
		// projects the 3D issue position onto the default sheet, and returns null when that fails
		// or no position is known.
		var sheetCache = Singleton<Markers2>.Instance.GetMarkerSheets(issue, null).FirstOrDefault(s => s.UUID == defaultSheet.UUID);
		if (sheetCache != null)
		{
			return sheetCache.pos;
		}

		if (issue.issuePos.HasValue)
		{
			var issuePos = issue.issuePos.Value;
			if (SheetsHelper.TransformScenePosition2Sheet(defaultSheet, in issuePos, out var sheetPos, out _, true, false))
			{
				return sheetPos;
			}
		}
		return null;
	}

	public static bool HasIssueThatIsVisbileOnSheet(ralveto.Project.Sheet sheet, IEnumerable<MarkerComponent> issues)
	{
		if (issues == null || sheet == null)
		{
			return false;
		}

		var sheetMarkers = Singleton<Markers2>.Instance.GetSheetMarkers(sheet);
		foreach (var issue in issues)
		{
			// Only issues that pass the current filter count.
			if (issue.IsPassedFilter.Value && sheetMarkers.Exists(markerData => markerData.marker == issue))
			{
				return true;
			}
		}
		return false;
	}

	public static void ShowIssueSnapshotStrategy(MarkerComponent issue, ISnapshotViewer view, bool allowSyncComments)
	{
		var data = issue.data;
		var isShown = false;
		// Off-sheet issues with a snapshot show their markups on it. Sheet issues show the latest
		// markups comment at or before the selected comment, or at or before the last comment when
		// none is selected or the selected one is missing. Example: with comments [text, markups,
		// text, text] and the third selected, the second is shown.
		if (!IsMarkerCreatedOnSheet(data) && issue.IsOverTexture())
		{
			view.ShowMarkupOnSnapshot();
			isShown = true;
		}
		else if (IsMarkerCreatedOnSheet(data))
		{
			var comments = data.notNullComments();
			var lastIndex = comments.Count - 1;
			if (issue.selectedComment != null)
			{
				lastIndex = comments.FindLastIndex(c => c == issue.selectedComment);
				if (lastIndex < 0)
				{
					lastIndex = comments.Count - 1;
				}
			}

			if (lastIndex >= 0)
			{
				// FindLastIndex with a start index searches backwards from it, so later markups
				// are ignored.
				var markupIndex = comments.FindLastIndex(lastIndex, c => c is MarkupsComment);
				if (markupIndex >= 0)
				{
					view.ShowOnlySnapshot(issue, comments[markupIndex] as MarkupsComment);
					isShown = true;
				}
			}

			if (!isShown && allowSyncComments)
			{
				// When nothing can be shown yet, comments are synced, and the callback passes
				// false for allowSyncCommentsRequest. The no-snapshot view is shown in the
				// meantime, below.
				Singleton<Markers2>.Instance.SyncComments(data, () => view.HandleCommentsLoadedForSheetIssue(issue, false));
			}
		}

		if (!isShown)
		{
			view.ShowNoIssueSnapshot();
		}
	}

	public static void FocusOnClash(MarkerComponent marker, ClashPair clashId, bool immediately, Action callback = null)
	{
		if (!SceneLoader.IsLoaded)
		{
			// The callback runs on every path: at each early exit and, in the last case, after the
			// camera flight.
			callback?.Invoke();
			return;
		}

		var center = marker.data.GetClashItemCenter(clashId);
		if (!center.HasValue)
		{
			callback?.Invoke();
			return;
		}

		var contacts = marker.data.GetClashContacts(clashId);
		// The center is added to the contacts, so the fitted box always covers it. Without
		// contacts the camera flies toward the center instead.
		contacts?.Add(center.Value);
		if (contacts?.Count > 0 && CameraHelper.CalculateAabb(contacts, out var min, out var max))
		{
			AdvancedCameraHelper.FitCameraByAABB(min, max, immediately, 0.5f);
			callback?.Invoke();
			return;
		}

		var target = center.Value;
		var camPos = UnityHelpersShared.Camera3d.transform.position;
		if (target == camPos)
		{
			callback?.Invoke();
			return;
		}

		var forward = (target - camPos).normalized;
		var up = Scene3DHelperShared.CalculateUp(forward);
		// Flies to 9 units short of the target, along the line from the current camera position. A
		// camera already at the target stays where it is.
		var flyPos = target - forward * 9f;
		LSingleton<FlyCameraShared>.Instance.FlyCamera(flyPos, forward, up, immediately, callback);
	}

	public static (bool isVisible, bool isInteractable) CanEditDefaultSheet(Marker marker)
	{
		bool isVisible()
		{
			return !IsMarkerCreatedOnSheet(marker);
		}
		bool isInteractable()
		{
			return RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value && IsEnabled(Marker.OP.ChangeDefaultSheet, marker);
		}

		var visible = isVisible();
		// Sheet issues hide the control, and the control is never interactable while hidden.
		var interactable = visible && isInteractable();
		return (visible, interactable);
	}

	public static void ChangeMarkerMarkupByMarkupEditor(issue.TextureInfo prevTexture, MarkerComponent issue, Marker marker, string backgroundName, markup.create.ReturnData editorData)
	{
		LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);

		var issuePosition3D = editorData.issuePosition3D;
		Vector3? newIssuePos = null;
		// A position change reported by the editor wins. In history mode the current issue
		// position is passed to UserChangedIssuePosition even when unchanged.
		if (issuePosition3D.HasValue && issuePosition3D.Value.changed)
		{
			newIssuePos = issuePosition3D.Value.data;
		}
		if (!newIssuePos.HasValue && issue.IsInHistoryMode())
		{
			newIssuePos = issue.issuePos;
		}
		if (newIssuePos.HasValue)
		{
			Singleton<Markers2>.Instance.UserChangedIssuePosition(issue, newIssuePos.Value);
		}

		global::issue.TextureInfo? newBackground = null;
		// A new texture from the editor becomes the new background. With the same texture, if the
		// background name is empty or is not the marker's latest snapshot, the marker is switched
		// back to that earlier snapshot. If the switch fails, the previous texture is sent again
		// as a new background.
		if (!global::issue.TextureInfo.IsTexturesEqual(prevTexture, editorData.texture))
		{
			newBackground = editorData.texture;
		}
		else if (string.IsNullOrEmpty(backgroundName) || !marker.IsLastMarkupBackground(backgroundName))
		{
			if (!api.ChangeToPrevSnapshot(marker, backgroundName, SMarkerOperation.Src.Regular))
			{
				newBackground = prevTexture;
			}
		}

		var snapshot = new SnapshotAndPreview(editorData.screenShotTexture, true);
		var markups = MarkupHelper.ConvertMarkupsForIssueSave(editorData.markupsOverImage);
		SendMarkup(marker, markups, newBackground, snapshot);
	}

	public static bool IsCommentPinned(MarkerComponent marker, Marker.Comment comment)
	{
		return DEVPinnedMessageHelper.Instance.IsPinned(marker, comment);
	}

	public static void SetIsCommentPinned(MarkerComponent marker, Marker.Comment comment, bool value)
	{
		DEVPinnedMessageHelper.Instance.SetIsPinned(marker, comment, value);
	}

	public static bool CanMergeComments(Marker.Comment a, Marker.Comment b)
	{
		if (a.Reporter == b.Reporter)
		{
			// Within 30 seconds either way: comments 20 seconds apart merge, 31 seconds apart do
			// not.
			return Mathf.Abs((float)(a.Created - b.Created).TotalSeconds) <= GroupMessagesSecondsInterval;
		}
		return false;
	}

	public static float GetMarkerCaptionHeight(Marker marker, UnityEngine.UI.Text textComp, float width)
	{
		var lineHeight = UIHelperShared.CalculateLineHeight(textComp);
		var captionHeight = HelperV5.CalculateCaptionHeight(textComp, marker.notNullTitle(), new Vector2(width, 0f));
		int maxLines;
		if (StampsHelperShared.IsStamp(marker))
		{
			maxLines = IsClash(marker) ? 2 : 1;
		}
		else
		{
			maxLines = 3;
		}
		// Lines are rounded and clamped. A 50-unit caption with 16-unit lines rounds to 3, capped
		// at 3 for regular issues, 2 for clash stamps and 1 for other stamps; at least one line is
		// always reserved.
		return Mathf.Clamp(Mathf.RoundToInt(captionHeight / lineHeight), 1, maxLines) * lineHeight;
	}

	public static void ReadMarkerIfNotRead(MarkerComponent issue)
	{
		if (issue.data.Unread)
		{
			Singleton<Markers2>.Instance.ReadMarker(issue);
		}
	}

	public static Texture2D GetTextureFromAttach(AttachmentComment attach)
	{
		if (attach == null)
		{
			return null;
		}

		var stream = attach.Data_original;
		if (stream == null || !stream.CanRead)
		{
			Debug.LogError("Can't read stream");
			return null;
		}

		var bytes = new byte[stream.Length];
		// Reads from the start of the stream into a buffer of the stream's length, in a single
		// Read call.
		stream.Position = 0;
		stream.Read(bytes, 0, bytes.Length);
		if (bytes.Length == 0)
		{
			Debug.LogError("bytes null or empty");
			return null;
		}

		var texture = TextureHelper.CreateFromBytes(bytes, "EditImage", false, false, false, FilterMode.Bilinear, TextureWrapMode.Repeat);
		// A zero-sized texture is destroyed before null is returned.
		if (texture.height == 0 || texture.width == 0)
		{
			TextureHelper.DestroyTexture(texture);
			return null;
		}
		return texture;
	}

	public static async Task TryChangeTypeWithReplacementPopup(Marker issue, string newCustomType, bool applyImmediately = true)
	{
		var customType = CustomStatusHelper.GetCustomTypeByName(newCustomType);
		if (!customType.HasValue)
		{
			return;
		}

		// Allowed statuses come from the new type's workflow. A user who cannot close issues loses
		// the done-category ones.
		IEnumerable<Marker.CustomStatus> availableStatuses = CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(customType.Value)).Select(s => s);
		if (!CanCloseIssue(issue))
		{
			availableStatuses = availableStatuses.Where(s => !CustomStatusHelper.IsDoneCategory(s));
		}
		var availableNames = availableStatuses.Select(s => s.Name).ToArray();

		var currentStatus = CustomStatusHelper.GetCustomStatus(issue);
		// If the current status is still allowed, only the type changes. Otherwise the user picks
		// a replacement, starting from the current status or the standard open one; an empty
		// answer cancels.
		if (availableNames.Any(availableName => availableName == currentStatus?.Name))
		{
			ChangeType(issue, newCustomType, applyImmediately);
		}
		else
		{
			var statusToReplace = currentStatus ?? CustomStatusHelper.api.StatusStandardOpen;
			var newStatusName = await SingletonShared<IPlatformSpecific>.Instance.ShowReplacementCustomStatusPopupAsync(customType.Value, statusToReplace, availableNames);
			if (!string.IsNullOrEmpty(newStatusName))
			{
				ChangeTypeAndStatus(issue, newCustomType, newStatusName, applyImmediately);
			}
		}
	}

	public static bool HasPermissionToChangeToThisStatus(Marker marker, string newCustomStatusName)
	{
		if (!HasPermissionToChangeStatus(marker))
		{
			return false;
		}
		// Done-category statuses also need close rights.
		return !CustomStatusHelper.IsDoneCategory(CustomStatusHelper.GetStatusByName(newCustomStatusName)) || CanCloseIssue(marker);
	}

	public static HashSet<string> ExtractLocationTagsSet(Marker marker, IssueLocationPropType tagType, ClashPair? clashId = null)
	{
		var extractor = GetLocationTagExtractor(tagType);
		// An unknown tag type gives null, unlike a known type with no tags, which gives an empty
		// set.
		if (extractor == null)
		{
			return null;
		}

		var result = new HashSet<string>();
		ExtractMetaNonAlloc<string>(marker, result, extractor, clashId);
		return result;
	}

	public static bool HasLocationTags(Marker marker, IssueLocationPropType tagType, ClashPair? clashId = null)
	{
		var extractor = GetLocationTagExtractor(tagType);
		return extractor != null && HasMeta<string>(marker, extractor, clashId);
	}

	public static MetaExtractors.IExtractor<string> GetLocationTagExtractor(IssueLocationPropType tagType)
	{
		switch (tagType)
		{
			case IssueLocationPropType.Level:
				return MetaExtractors.Level;
			case IssueLocationPropType.Room:
				return MetaExtractors.Room;
			case IssueLocationPropType.Space:
				return MetaExtractors.Space;
			case IssueLocationPropType.Area:
				return MetaExtractors.Area;
			case IssueLocationPropType.Zone:
				return MetaExtractors.Zone;
			default:
				Debug.LogError($"Can't find extractor for {tagType}");
				return null;
		}
	}

	public static HashSet<(string, string)> ExtractGridsSet(Marker marker, ClashPair? clashId = null)
	{
		var result = new HashSet<(string, string)>();
		// Closest pairs and proximity pairs merge into one set, so a pair found both ways appears
		// once. The lazy proximity sequences are enumerated here, while the pooled list is still
		// alive.
		ExtractMetaNonAlloc<(string, string)>(marker, result, MetaExtractors.ClosestGrid, clashId);

		using var pooledGrids = ListPool<IEnumerable<(string, string)>>.Get(out var proximityGrids);
		ExtractMetaNonAlloc<IEnumerable<(string, string)>>(marker, proximityGrids, MetaExtractors.ProximityGrids, clashId);
		foreach (var grids in proximityGrids)
		{
			ListUtil.AddRange(result, grids);
		}
		return result;
	}

	public static bool HasGrids(Marker marker, ClashPair? clashId = null)
	{
		// Proximity grids are read only when no closest grid is found; any non-empty sequence
		// counts.
		if (HasMeta<(string, string)>(marker, MetaExtractors.ClosestGrid, clashId))
		{
			return true;
		}

		using var pooledGrids = ListPool<IEnumerable<(string, string)>>.Get(out var proximityGrids);
		ExtractMetaNonAlloc<IEnumerable<(string, string)>>(marker, proximityGrids, MetaExtractors.ProximityGrids, clashId);
		foreach (var grids in proximityGrids)
		{
			if (grids.Any())
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Implemented by the views that ShowIssueSnapshotStrategy drives;
	/// HandleCommentsLoadedForSheetIssue is called back after a comment sync.
	/// </summary>
	public interface ISnapshotViewer
	{
		void ShowMarkupOnSnapshot();
		void ShowOnlySnapshot(MarkerComponent issue, vim.Marker.MarkupsComment comment);
		void ShowNoIssueSnapshot();
		void HandleCommentsLoadedForSheetIssue(MarkerComponent wasIssue, bool allowSyncCommentsRequest);
	}
}
