/*
 * Tracks which clash marker, and optionally which clash index, was last applied to the scene tree.
 * It replays that choice for isolation, opacity, section and selection actions. An Apply method
 * must record a marker first; until then, and after Clear, the other actions return OK or do
 * nothing. Isolation and opacity changes go through SceneOperationsQueue, and some of them then
 * pass the marker and pair to the platform's SwitchbackIssue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using static SceneBuilder;
using aux;
using JetBrains.Annotations;
using Evvirel.Clashes;
using vim;

public class IssueTrackerClashOperation
{
	public ITreeModel? model => SceneBuilder.Instance?.TreeModel;
	public Marker? currentClash { get; private set; }
	public int? clashIndex { get; private set; }
	public bool Exists => currentClash != null;

	public async Task<TreeModelResult> ApplyClashAllAsync(Marker marker, List<ClashV50> clashes, bool redClashOpaque, TreeModelCancelToken cancelToken)
	{
		// With no tree model there is nothing to apply, so OK is returned once the current marker is
		// recorded.
		var res = model is { } treeModel ? await treeModel.ApplyClashAllAsync(marker, clashes, redClashOpaque, cancelToken) : TreeModelResult.OK;
		// The index is reset to null here, so later GetClashID calls give no pair until a single
		// clash is applied.
		SetCurrentData(marker);
		return res;
	}

	public async Task<TreeModelResult> ApplyClashOneAsync(Marker marker, ClashSingleV50 clashData, bool redClashOpaque, TreeModelCancelToken cancelToken)
	{
		var res = model is { } treeModel ? await treeModel.ApplyClashOneAsync(marker, clashData, redClashOpaque, cancelToken) : TreeModelResult.OK;
		SetCurrentData(marker, clashData.index);
		return res;
	}

	public async Task<TreeModelResult> ApplyClashesNew(Marker marker, int? clashIndex, List<ClashV70> clashColors, TreeModelCancelToken cancelToken)
	{
		// Unlike the other Apply methods, this records the marker and index before awaiting, so
		// state is updated even if the tree call fails or is cancelled.
		SetCurrentData(marker, clashIndex);
		var treeModel = SceneBuilder.Instance?.TreeModel;
		if (treeModel != null)
			return await treeModel.AddClashesAsync(clashColors, cancelToken, 0);

		return TreeModelResult.OK;
	}

	private void SetCurrentData(Marker marker, int? index = null)
	{
		currentClash = marker;
		clashIndex = index;
	}

	public void Clear()
	{
		// The tree's clash display is reset before the stored marker and index are dropped.
		model?.ResetClashes();
		SetCurrentData(null);
	}

	/// <summary>
	/// rclash items are counted when present, otherwise clash items. The result is null when there
	/// is no marker or no list.
	/// </summary>
	public int? ClashCount()
	{
		if (currentClash?.rclash != null)
			return currentClash?.rclash?.Items?.Count;

		return currentClash?.clash?.Items?.Count;
	}

	public async Task<TreeModelResult> SelectClashesAndExpandToSelectionAsync()
	{
		if (currentClash != null)
			return await HelperV5.SelectClashesAndExpandToSelectionAsync(currentClash, clashIndex);

		return TreeModelResult.OK;
	}

	public async Task<Result> HandleClashIsolationClick()
	{
		if (currentClash != null)
		{
			var clashId = GetClashID();
			// The queued isolation change is awaited before SwitchbackIssue runs, so the platform
			// is notified after the scene has changed.
			var res = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("HandleClashVisualClick: ChangeClashIsolation",
				cancelToken => ClashHelperShared.ChangeClashIsolation(cancelToken, currentClash, clashId, true));

			SingletonShared<IPlatformSpecific>.Instance.SwitchbackIssue(currentClash, clashId);
			return res;
		}
		return Result.OK;
	}

	private ClashPair? GetClashID()
	{
		// A pair exists only when both a marker and an index are stored; otherwise null is passed
		// on.
		ClashPair? clashId = null;
		if (currentClash != null)
		{
			if (clashIndex != null)
				clashId = MarkersHelperShared.CreateClashIDs(currentClash, clashIndex.Value);
		}
		return clashId;
	}

	public async Task<Result> ApplyClashOpacity()
	{
		if (currentClash != null)
		{
			var clashId = GetClashID();
			return await SceneOperationsQueue.Instance.EnqueueThreadingOperation("HandleClashOpaqueToggleClick",
				cancelToken => ClashHelperShared.ApplyClashes(cancelToken, currentClash, clashId));
		}
		return Result.OK;
	}

	public List<Marker.Plane>? GetSectionBox()
	{
		// The section cuts are returned only when there are exactly six planes; any other count
		// gives null.
		if (Exists && currentClash?.Sectioncuts?.Count == 6)
			return currentClash.Sectioncuts;

		return null;
	}

	public void HandleClashSectionBoxClick()
	{
		if (currentClash != null)
		{
			var clashId = GetClashID();
			ClashHelperShared.ApplyClashSectionSettings(currentClash);
			SingletonShared<IPlatformSpecific>.Instance.SwitchbackIssue(currentClash, clashId);
		}
	}

	public (Marker?, ClashPair?) GetParams()
	{
		return (currentClash, GetClashID());
	}

	public async Task ApplyCurrentIssueClash()
	{
		// This uses the platform's currently selected issue and its selected clash id, not the
		// stored marker, and does nothing if the issue is not a clash.
		var issue = SingletonShared<IPlatformSpecific>.Instance.MarkersList_GetSelectedIssue();
		if (issue != null && MarkersHelperShared.IsClash(issue.selectedData))
		{
			Statistics.AddStat(vim.StatActionType.ClashApplySceneTransition);
			await SceneOperationsQueue.Instance.EnqueueThreadingOperation("HandleClashesOperationToggleClick",
				cancelToken => ClashHelperShared.ApplyClashes(cancelToken, issue.selectedData, SingletonShared<IPlatformSpecific>.Instance.MarkersList_GetSelectedClashID()));
		}
	}
}
