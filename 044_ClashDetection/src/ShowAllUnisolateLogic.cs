/*
 * Drives a multistate toolbar button. It acts as Unisolate while the scene has an Isolate or
 * Transparent visual operation, and as Show all otherwise. RefreshState recomputes the button's
 * state, interactivity, tooltip, click action and statistics tag whenever toolbar visibility
 * changes, hidden or transparency state changes, or a scene loads or closes. A click records the
 * stored statistic and runs the stored action.
 */
using aux;
using AppProfiler;
using System;
using System.Collections.Generic;
using ui6;
using ui.common;
using UnityEngine;
using vim;
#nullable enable
public class ShowAllUnisolateLogic
{
	private MultistateButton toggleBtn;
	private AllTrueProps visibleRegularToolbar;
	private StaticTooltipIGUI tooltipElement;
	private StatActionType statistics;
	private Action? clickAction;
	public ShowAllUnisolateLogic(AllTrueProps visibleRegularToolbar, MultistateButton toggleBtn, StaticTooltipIGUI tooltipElement)
	{
		this.visibleRegularToolbar = visibleRegularToolbar;
		this.toggleBtn = toggleBtn;
		this.tooltipElement = tooltipElement;
		// A missing tooltip element is only logged. RefreshState skips tooltip updates when it is
		// null.
		if (tooltipElement==null) 
			Debug.LogError("tooltipElement is null");
		toggleBtn.clickCallback += ToggleBtn_clickCallback;
	}
	public void Init()
	{
		((FlagProps)visibleRegularToolbar).OnChanged += VisibleRegularToolbar_OnChanged;
		SceneBuilder.OnChangedVisualState += SceneBuilder_OnChangedVisualState;
		SceneLoader.Instance.SceneLoaded += RefreshState;
		SceneLoader.Instance.SceneClosed += RefreshState;
		RefreshState();
	}
	private void ToggleBtn_clickCallback()
	{
		Statistics.AddStat(statistics);
		clickAction?.Invoke();
	}
	private void SceneBuilder_OnChangedVisualState(SceneBuilder.ChangedVisualState states)
	{
		// Only transparency and hidden changes can change the button, so other visual state
		// changes are ignored.
		if (states.Transparency || states.Hidden)
		{
			RefreshState();
		}
	}
	private void VisibleRegularToolbar_OnChanged(bool obj)
	{
		RefreshState();
	}
	private void RefreshState()
	{
		((iGUI.iGUIElement)toggleBtn).setEnabled(visibleRegularToolbar.Value);
		// The Unisolate state wins when available. Otherwise the state is 0, Show all,
		// interactable only if an Isolate, Unhide, Transparent or Opacity operation exists, and
		// false when the scene or tree model is missing.
		var state = TryGetUnisolateState() ?? new BtnState(0, SceneBuilder.Instance?.TreeModel?.GetVisualOperations()?.Exists((SceneBuilder.VisualOperation vop) => vop.Op == SceneBuilder.VisualOperationEnum.Isolate || vop.Op == SceneBuilder.VisualOperationEnum.Unhide || vop.Op == SceneBuilder.VisualOperationEnum.Transparent || vop.Op == SceneBuilder.VisualOperationEnum.Opacity) ?? false, ShowAll, "Show all", StatActionType.ShowAllAction);
		var tooltipKey = state.tooltipKey;
		if (tooltipElement != null)
		{
			// An empty key gives an empty tooltip without a localization lookup.
			var tooltipText = !string.IsNullOrEmpty(tooltipKey) ? UserText.GetLocalizedString(tooltipKey) : "";
			tooltipElement.SetText(tooltipText);
		}
		toggleBtn.CurrentState = state.toggleState;
		toggleBtn.Interactable = state.interactable;
		// The action and statistic are stored, so the next click uses whatever this refresh chose.
		this.clickAction = state.pClickAction;
		this.statistics = state.statistics;
	}
	private BtnState? TryGetUnisolateState()
	{
		List<SceneBuilder.VisualOperation>? visualOperations = SceneBuilder.Instance?.TreeModel?.GetVisualOperations();
		if (visualOperations != null)
		{
			// The first Isolate or Transparent operation decides the state: 1 for Isolate, 2 for
			// Transparent. For example, [Unhide, Transparent, Isolate] finds index 1 and gives
			// state 2.
			var unisolateIndex = visualOperations.FindIndex((op) => op.Op == SceneBuilder.VisualOperationEnum.Isolate || op.Op == SceneBuilder.VisualOperationEnum.Transparent);
			if (unisolateIndex >= 0)
			{
				var tooltipkey = "Unisolate";
				if (visualOperations[unisolateIndex].Op == SceneBuilder.VisualOperationEnum.Isolate)
				{
					return new BtnState(1, true, Unisolate, tooltipkey, StatActionType.UnisolateByShowAllUnisolateButton);
				}
				else
				{
					return new BtnState(2, true, Unisolate, tooltipkey, StatActionType.UnisolateByShowAllUnisolateButton);
				}
			}
		}
		return null;
	}
	/// <summary>
	/// async void, so the click handler does not wait for it. Only the first Isolate or Transparent
	/// operation is removed, and the remaining list is reapplied.
	/// </summary>
	private async void Unisolate()
	{
		var visualOperations = SceneBuilder.Instance?.TreeModel.GetVisualOperations();
		if (visualOperations != null)
		{
			var unisolateIndex = visualOperations.FindIndex((op) => op.Op == SceneBuilder.VisualOperationEnum.Isolate || op.Op == SceneBuilder.VisualOperationEnum.Transparent);
			if (unisolateIndex >= 0)
			{
				// The list without that single entry becomes the new operation set that is passed
				// to the helper.
				visualOperations.RemoveAt(unisolateIndex);
				await HelperV5.SetVisualOperationsAsync_WithBlockerUI(HelperV5.IsCurrentVisualsAreIssueVisuals, visualOperations);
			}
		}
		else
		{
			Debug.LogError("unexpected operation");
		}
	}
	private void ShowAll()
	{
		this.DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ShowAll));
	}
	private void DoVisualOP(SceneBuilder.VisualOpData op)
	{
		AppearanceProfilerController.DoVisualOperationS(op);
	}
	/// <summary>
	/// Snapshot of everything RefreshState applies to the button for one state.
	/// </summary>
	private struct BtnState
	{
		public int toggleState;
		public bool interactable;
		public Action? pClickAction;
		public string tooltipKey;
		public StatActionType statistics;
		public BtnState(int toggleState, bool interactable, Action? pClickAction, string tooltipKey, StatActionType statistics)
		{
			this.toggleState = toggleState;
			this.interactable = interactable;
			this.pClickAction = pClickAction;
			this.tooltipKey = tooltipKey;
			this.statistics = statistics;
		}
	}
}
