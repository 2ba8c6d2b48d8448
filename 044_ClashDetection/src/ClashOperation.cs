/*
 * Presents two clash views, one fed from the issue tracker and one from clash detection
 * automation, behind a single interface. Each apply method first clears the other view, records
 * which kind ran last, awaits the matching delegate and then raises OnChanged. Queries and click
 * handlers try the issue view first and the automation view second. When neither exists, they fall
 * back to null, default or an Ok result. Click handlers write the shared ClashSettings singleton
 * before delegating, so the delegate acts on the new setting.
 */
#nullable enable

using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using static ralveto.Project.Props5;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json.Linq;
using Event = UnityEngine.Event;
using Box = Evvirel.Clashes.ClashesAPI.Box;
using ClashHandlerResult = amazon.lib.Result;
using Evvirel.Clashes;

public class ClashOperation : IClashOperation
{
	IssueTrackerClashOperation issueClashOperation;
	ClashDetectionClashOperation clashAutomationOperation;

	/// <summary>
	/// Set true by the three issue apply methods and false by ApplyClashesAndSaveBox. Clear leaves
	/// it as is. Only ApplyLastClashes reads it.
	/// </summary>
	bool lastOperationWasIssue = false;

	public event Action? OnChanged;

	/// <summary>
	/// Tell if any clash operation exists
	/// </summary>
	public bool Exists => issueClashOperation.Exists || clashAutomationOperation.Exists;

	/// <summary>
	/// Tell if the clash operation is from the clash detection automation pane 
	/// </summary>
	public bool ExistsClashAutomationOperation => clashAutomationOperation.Exists;

	/// <summary>
	/// Get the issue operation if it exists and not have clash from Clash Automation. If no operation returns nulls  
	/// </summary>
	public (Marker? marker, ClashPair? clashPair) GetIssueOperation()
	{
		// Yields the pair only while the automation view is absent. If both views exist, both
		// values come back null.
		if (issueClashOperation.Exists && !clashAutomationOperation.Exists)
			return issueClashOperation.GetParams();
		return (null, null);
	}

	/// <summary>
	/// Get the cd automation operation if it exists and not have clash from issue tracker. If no operation returns null   
	/// </summary>
	public List<EntityID> GetCDAutomationOperation()
	{
		// Returns null rather than an empty list when neither view exists or both do.
		if (clashAutomationOperation.Exists && !issueClashOperation.Exists)
			return clashAutomationOperation.GetClashesIDs();
		return null;

	}

	public List<Marker.Plane> GetSectionBox()
	{
		// When both views exist, the issue view's planes win. GetSectionBox, ClashCount and the
		// click handlers below share this order.
		if (issueClashOperation.Exists)
			return issueClashOperation.GetSectionBox();
		if (clashAutomationOperation.Exists)
			return clashAutomationOperation.GetSectionBox();
		return null;
	}

	public ClashOperation()
	{
		issueClashOperation = new();
		clashAutomationOperation = new();
	}


	public async Task<TreeModelResult> ApplyClashAllAsync(Marker marker, List<ClashV50> clashes, bool redClashOpaque, TreeModelCancelToken cancelToken)
	{
		// Clearing the automation view first keeps the issue-first checks in the other methods
		// from mixing in stale automation clashes.
		clashAutomationOperation.Clear();
		lastOperationWasIssue = true;
		var res = await issueClashOperation.ApplyClashAllAsync(marker, clashes, redClashOpaque,cancelToken);
		// Raised only after the await completes, so listeners see the finished result. If the
		// delegate throws, no event fires.
		OnChanged?.Invoke();
		return res;
	}

	public async Task<TreeModelResult> ApplyClashOneAsync(Marker marker, ClashSingleV50 clashData, bool redClashOpaque, TreeModelCancelToken cancelToken)
	{
		clashAutomationOperation.Clear();
		lastOperationWasIssue = true;
		var res = await issueClashOperation.ApplyClashOneAsync(marker, clashData, redClashOpaque, cancelToken);
		OnChanged?.Invoke();
		return res;
	}

	public async Task<TreeModelResult> ApplyNewClashes_IssueTracker(Marker marker, int? clashIndex, List<ClashV70>? clashColors, TreeModelCancelToken cancelToken)
	{
		clashAutomationOperation.Clear();
		lastOperationWasIssue = true;
		var res = await issueClashOperation.ApplyClashesNew(marker, clashIndex, clashColors, cancelToken);
		OnChanged?.Invoke();
		return res;
	}

	public async Task<TreeModelResult> ApplyClashesAndSaveBox(int clashes, List<ClashV70>? clashColors, Box sectionBox, TreeModelCancelToken cancelToken)
	{
		// This mirrors the issue methods: the issue view is cleared so that the issue-first checks
		// elsewhere fall through to the automation view.
		issueClashOperation.Clear();
		lastOperationWasIssue = false;
		var res = await clashAutomationOperation.ApplyClashesAndSaveBox(clashes, clashColors, sectionBox, cancelToken);
		OnChanged?.Invoke();
		return res;
	}
	public int? ClashCount()
	{
		if (issueClashOperation.Exists)
			return issueClashOperation.ClashCount();
		if (clashAutomationOperation.Exists)
			return clashAutomationOperation.ClashCount();
		return null;
	}

	public async Task<TreeModelResult> SelectClashesAndExpandToSelectionAsync()
	{
		// The statistic is recorded even when neither view exists and the call returns default.
		Statistics.AddStat(StatActionType.ClashPanelExpandButtonPressed);
		if (issueClashOperation.Exists)
			return await issueClashOperation.SelectClashesAndExpandToSelectionAsync();
		else if (clashAutomationOperation.Exists)
			return clashAutomationOperation.SelectClashesAndExpandToSelectionAsync();
		return default;
	}

	public void Clear()
	{
		issueClashOperation.Clear();
		clashAutomationOperation.Clear();
		// OnChanged fires unconditionally, even if nothing was there to clear.
		OnChanged?.Invoke();
	}

	public Task<ClashHandlerResult> HandleClashIsolationClick(ClashSettings.Visual visualTarget)
	{
		// The visual setting is stored before delegating, so it persists even when neither view
		// exists.
		aux.LSingleton<ClashSettings>.Instance.visualProp.Value = visualTarget;
		if (issueClashOperation.Exists)
			return issueClashOperation.HandleClashIsolationClick();
		else if (clashAutomationOperation.Exists)
			return clashAutomationOperation.HandleClashIsolationClick();
		return Task.FromResult(ClashHandlerResult.Ok);
	}

	public Task<ClashHandlerResult> HandleClashOpaqueToggleClick()
	{
		var redclashOpaqueProp = aux.LSingleton<ClashSettings>.Instance.redClashOpaqueProp;
		var currentOpactioty = redclashOpaqueProp.Value;
		if (issueClashOperation.Exists)
		{
			// An issue clash that has an rclash cycles through four opacity options. Without one
			// it cycles through two. The automation view always uses four.
			redclashOpaqueProp.Value = issueClashOperation.currentClash.rclash is not null ?
				ClashSettings.GetNextOpacityOptionOutOf4(currentOpactioty) :
				ClashSettings.GetNextOpacityOptionOutOf2(currentOpactioty);
			return issueClashOperation.ApplyClashOpacity();
		}
		else if (clashAutomationOperation.Exists)
		{
			redclashOpaqueProp.Value = ClashSettings.GetNextOpacityOptionOutOf4(currentOpactioty);
			return clashAutomationOperation.ApplyClashOpacity();
		}
		return Task.FromResult(ClashHandlerResult.Ok);
	}

	public Task<ClashHandlerResult> SetClashOpacityForNewClashOnly(ClashSettings.Opacity opacity)
	{
		var redclashOpaqueProp = aux.LSingleton<ClashSettings>.Instance.redClashOpaqueProp;

		// An issue view without an rclash is skipped here. The call then falls through to the
		// automation view, or returns Ok without changing the setting.
		if (issueClashOperation.Exists && issueClashOperation.currentClash.rclash is not null)
		{
			redclashOpaqueProp.Value = opacity;
			return issueClashOperation.ApplyClashOpacity();
		}
		else if (clashAutomationOperation.Exists)
		{
			redclashOpaqueProp.Value = opacity;
			return clashAutomationOperation.ApplyClashOpacity();
		}
		return Task.FromResult(ClashHandlerResult.Ok);
	}

	public void HandleClashSectionBoxClick()
	{
		var useSectionProp = aux.LSingleton<ClashSettings>.Instance.useSectionProp;
		// The flag is flipped before delegating, and it is flipped even when neither view exists.
		useSectionProp.Value = !useSectionProp.Value;

		if (issueClashOperation.Exists)
			issueClashOperation.HandleClashSectionBoxClick();
		else if (clashAutomationOperation.Exists)
			clashAutomationOperation.HandleClashSectionBoxClick();
	}

	public async Task ApplyLastClashes()
	{
		// The priority order is: the issue view if it ran last and an issue is selected; else the
		// automation view if a CD clash is selected; else the issue view if an issue is selected.
		// For example, with lastOperationWasIssue true and only HasSelectedCdClashObserver true,
		// the automation clashes are re-applied. With both flags true and lastOperationWasIssue
		// false, the automation view still wins.
		if (lastOperationWasIssue && RuntimeProperties.Instance.HasSelectedClashIssueObserver.Value)
		{
			await issueClashOperation.ApplyCurrentIssueClash();
			return;
		}
		if (RuntimeProperties.Instance.HasSelectedCdClashObserver.Value)
		{
			await clashAutomationOperation.ApplyCurrentClashes();
			return;
		}
		if (RuntimeProperties.Instance.HasSelectedClashIssueObserver.Value)
		{ 
			await issueClashOperation.ApplyCurrentIssueClash();
			return;
		}
		return;
	}
}
