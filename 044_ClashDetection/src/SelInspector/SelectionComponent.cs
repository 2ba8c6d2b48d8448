/*
 * Drives row selection in the inspector list on top of the scene's tree model, working on its
 * selected entities and a post-selected state among them. Clicks, ctrl-clicks, shift-clicks and
 * arrow keys change the post-selection by entity or by index range. pivot holds the anchor index
 * for ranges and arrow steps. Bulk changes are wrapped in CollectChangedVisualState scopes. Every
 * tree model call is skipped when no scene builder or model exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;

namespace SelInspector
{
    public class SelectionComponent
	{
		public event Action<int> OnScrollToElementRequested;

		public int Count => treeModel?.CountPostSelected ?? 0;
		private int selectedCount => treeModel?.CountSelected ?? 0;

		public int Pivot => pivot;
		private static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

		private EUnselectAllState unselectAllState;
		private int pivot;

		public SelectionComponent(ui6.MultiStateButton6 uncheckBtn) {
			uncheckBtn.OnClick.AddListener(UnselectAll_ClickHandler);
		}

		public void RefreshPivot()
		{
			// -1 means no anchor: the next down arrow lands on index 0, and an up arrow is clamped
			// to 0 as well.
			pivot = -1;
		}
		public void VerticalArrowsHandler(bool isDown) {
			// Example: with 5 selected and pivot 4, a down arrow clamps to 4. The post-selection
			// is cleared, only the entity at the new index is post-selected, and a scroll to that
			// index is requested.
			if (selectedCount > 0) {
				int direction = isDown ? 1 : -1;
				int newPivot = Mathf.Clamp(pivot + direction, 0, selectedCount - 1);
				SetIsPostSelectedToAll(false);
				pivot = newPivot;
				List<EntityID> res = new List<EntityID>();
				treeModel?.GetSelected(res, newPivot, 1);
				if (res.Count > 0)
				{
					var targetEntity = res[0];
					treeModel?.SetIsPostSelected(targetEntity, true);
					OnScrollToElementRequested?.Invoke(newPivot);
				}
			}
		}
		public void SetLastInteracted(EntityID? entity)
		{
			treeModel?.SetLastInteracted(entity);
		}
		
		public void ClearSelection()
		{
			treeModel?.UnPostSelectedAll();
			RefreshPivot();
		}
		public void SetUnselectAllState(EUnselectAllState state) {
			unselectAllState = state;
		}
		public bool IsSelected(EntityID entity)
		{
			return treeModel?.GetIsPostSelected(entity) ?? false;
		}
		public void SetIsPostSelectedToAll(bool select) {
			if (select) {
				// Disposing at the end of each branch closes the visual-change scope after the
				// bulk update.
				using var coll = new SceneBuilder.CollectChangedVisualState();
				// Post-selects the whole selected range, starting at index 0 and covering
				// CountSelected entries.
				treeModel?.SetPostSelectedFromSelected(0, treeModel.CountSelected);
				SetLastInteracted(null);
			}
			else {
				using var coll = new SceneBuilder.CollectChangedVisualState();
				ClearSelection();
				SetLastInteracted(null);
			}
		}

		/// <summary>
		/// Modifier keys from input are OR-ed into the ctrl argument, so a caller can force toggle
		/// behaviour. A plain click clears the post-selection, marks the row as last interacted and
		/// post-selects it.
		/// </summary>
		public void Select(SelectionInspectorRowPresenter row, bool ctrl = false) {
			bool shift = InputHelper.IsAnyShiftPressed;
			ctrl |= InputHelper.IsAnyControlPressed;

			if (shift) {
				ShiftSelection(row, ctrl);
			} else if (ctrl) {
				using var coll = new SceneBuilder.CollectChangedVisualState();
				ToggleIsSelected(row);
				treeModel?.SetLastInteracted(row.GetEntity());
			} else {
				using var coll = new SceneBuilder.CollectChangedVisualState();
				ClearSelection();
				treeModel?.SetLastInteracted(row.GetEntity());
				ToggleIsSelected(row, true);
			}
			// A click without shift makes the clicked row the anchor for later shift selection.
			if (!shift) pivot = row.ID;
		}
		
		private void UnselectAll_ClickHandler()
		{
			// The one button either selects all rows or clears them, depending on the state last
			// set through SetUnselectAllState.
			if (unselectAllState == EUnselectAllState.SelectAllRows)
			{
				SetIsPostSelectedToAll(true);
			}
			else
			{
				SetIsPostSelectedToAll(false);
			}
		}

		/// <summary>
		/// Example: pivot 2 and a shift-click on row 6 select indices 2 to 6, a count of 5. Without
		/// ctrl the earlier post-selection is cleared first. ClearSelection resets pivot to -1, so
		/// the old anchor is restored afterwards and repeated shift-clicks keep extending from it.
		/// </summary>
		private void ShiftSelection(SelectionInspectorRowPresenter row, bool isCtrl)
		{
			var oldPivot = pivot;
			var newPivot = row.ID;
			var min = Mathf.Min(oldPivot, newPivot);
			var max = Mathf.Max(oldPivot, newPivot);
			var count = 1 + max - min;
			using (var coll = new SceneBuilder.CollectChangedVisualState()) {
				SetLastInteracted(null);
				if (!isCtrl)
				{
					ClearSelection();
				}
				treeModel?.SetPostSelectedFromSelected(min, count);
			}
			pivot = oldPivot;
		}

		/// <summary>
		/// Flips the row's own IsSelected flag rather than reading the model's state.
		/// </summary>
		private void ToggleIsSelected(SelectionInspectorRowPresenter row) {
			treeModel?.SetIsPostSelected(row.GetEntity(), !row.IsSelected);
		}
		private void ToggleIsSelected(SelectionInspectorRowPresenter row, bool value) {
			treeModel?.SetIsPostSelected(row.GetEntity(), value);
		}
	}
}
