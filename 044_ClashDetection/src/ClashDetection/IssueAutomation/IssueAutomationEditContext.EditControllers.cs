/*
 * Wraps each picker view in an edit controller with a shared lifecycle. OpenEdit stores a one-shot
 * callback, resets the pending result and expands the view beside the button that opened it. A
 * user choice records a result and an apply flag, then collapses the view. The collapse
 * notification passes that flag and result to the callback once and clears it. CollapseDropdown
 * clears the apply flag before closing, and IsActive, Consume and Fill are forwarded to the
 * wrapped view or presenter. The tags controller is the exception: its view reports back through
 * OnReturn and OnCancel, not through a collapse event.
 */
using Date;
using info;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using static vim.Marker;
using Evvirel.Clashes;
using UnityEngine;
using input2;

namespace ClashDetection.IssueAutomation
{
	public class PriorityEditController : IEditController
	{
		private PriorityPickerDropdown editView;
		/// <summary>
		/// One-shot: it is nulled after the first invocation, so any later collapse notification
		/// reports nothing.
		/// </summary>
		private Action<bool, RefNullable<PriorityEnum>> callback;
		private bool isApplyCurrentResult;
		/// <summary>
		/// A null value here together with an applied result means the priority is cleared, not
		/// that nothing was chosen.
		/// </summary>
		private RefNullable<PriorityEnum> currentResult;

		public PriorityEditController(PriorityPickerDropdown editView)
		{
			this.editView = editView;
			editView.OnExpandedChanged += EditView_OnExpandedChanged;
			editView.OnUserSelectedPriority += EditView_OnUserSelectedPriority;
			editView.OnUserSelectedReset += EditView_OnUserSelectedReset;
		}

		public void OpenEdit(RefNullable<PriorityEnum> currentPriority, RectTransform openBtnTransform, Action<bool, RefNullable<PriorityEnum>> callback, bool canSelectNone)
		{
			this.callback = callback;
			// Clears what the previous session left, so a close without a choice reports (false,
			// null) and not an old value.
			isApplyCurrentResult = false;
			currentResult = null;
			editView.RefreshSelection(currentPriority);
			editView.Expanded = true;
			editView.RefreshResetAvailable(canSelectNone);
			// Positions the dropdown against the button that opened it.
			DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
		}

		public void CollapseDropdown()
		{
			// Clearing the apply flag before collapsing turns a close from outside into a cancel
			// when the collapse notification reaches the callback.
			isApplyCurrentResult = false;
			currentResult = null;
			editView.Expanded = false;
		}

		private void EditView_OnUserSelectedPriority(PriorityEnum priority)
		{
			// Picking High, for example, reports (true, High), while the reset handler below
			// reports (true, null) to remove the priority.
			currentResult = new RefNullable<PriorityEnum>(priority);
			isApplyCurrentResult = true;
			editView.Expanded = false;
		}

		private void EditView_OnUserSelectedReset()
		{
			currentResult = null;
			isApplyCurrentResult = true;
			editView.Expanded = false;
		}

		private void EditView_OnExpandedChanged()
		{
			// The view raises the same event when it expands, so only the closing transition
			// reports to the callback.
			if (!editView.Expanded)
			{
				callback?.Invoke(isApplyCurrentResult, currentResult);
				callback = null;
			}
		}

		/// <summary>
		/// Checks for a null view before reading IsActive.
		/// </summary>
		public bool IsActive { get => editView != null && editView.IsActive; }
		public void Consume(IReusableData inputData)
		{
			editView.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Priority Edit Controller");
			editView.Fill(log);
		}
	}

	public class SearchSetsEditController : IEditController
	{
		private SimpleSearchSetPickerDropdown editView;
		private Action<bool, List<MarkerSearchSet>> callback;
		private List<MarkerSearchSet> selectedSets;
		/// <summary>
		/// Becomes true only after the view reports a completed selection; otherwise the callback
		/// gets false.
		/// </summary>
		private bool anyChanges;

		public SearchSetsEditController(SimpleSearchSetPickerDropdown editView)
		{
			this.editView = editView;
			editView.OnSelectionCompleted += EditView_OnSelectionChanged;
			editView.OnExpandedChanged += EditView_OnExpandedChanged;
		}

		public bool OpenEdit(List<MarkerSearchSet> allSets, List<SSearchSetRef> selectedSets, RectTransform openBtnTransform, Action<bool, List<MarkerSearchSet>> callback)
		{
			this.callback = callback;
			anyChanges = false;
			editView.Refresh(allSets, selectedSets, true);
			editView.Expanded = true;
			// Reads the selection back from the view after Refresh, so a session with no change
			// still hands the callback the initial sets, flagged false.
			this.selectedSets = editView.GetSelectedSets();
			DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
			// Always returns true; no path here reports failure.
			return true;
		}

		public void CollapseDropdown()
		{
			anyChanges = false;
			editView.Expanded = false;
		}

		private void EditView_OnSelectionChanged(List<MarkerSearchSet> selectedSets)
		{
			// Replaces the reference with the list the view supplied instead of copying it.
			this.selectedSets = selectedSets;
			anyChanges = true;
		}

		private void EditView_OnExpandedChanged()
		{
			if (!editView.Expanded)
			{
				callback?.Invoke(anyChanges, selectedSets);
				callback = null;
			}
		}

		public bool IsActive { get => editView.IsActive; }
		public void Consume(IReusableData inputData)
		{
			editView.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			editView.Fill(log);
		}
	}

	public class StampEditController : IEditController
	{
		private ListInfoPickerDropdown editView;
		private Action<bool, StampSelectableData> callback;
		private bool isApplyCurrentResult;
		private StampSelectableData currentResult;
		/// <summary>
		/// Owns its presenter, which is bound to the shared list view and an item template in the
		/// constructor.
		/// </summary>
		private StampInfoPickerPresenter editPresenter = new();

		public StampEditController(ListInfoPickerDropdown editView, StampDropdownItem editItemView)
		{
			this.editView = editView;
			editPresenter.SetView(editView, editItemView);
			editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
			editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
			editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
		}

		public void OpenEdit(List<StampSelectableData> selectableStamps, StampSelectableData currentStamp, RectTransform openBtnTransform, Action<bool, StampSelectableData> callback, bool canSelectNone)
		{
			this.callback = callback;
			isApplyCurrentResult = false;
			currentResult = null;
			editPresenter.RefreshItems(selectableStamps, true);
			editPresenter.RefreshSelection(currentStamp);
			// The first bottom-bar flag follows canSelectNone and the other two are off; the
			// watchers controller turns both on and handles apply and cancel.
			editView.SetBottomBarButtonsActive(canSelectNone, false, false);
			editView.Expanded = true;
			DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
		}

		public void CollapseDropdown()
		{
			isApplyCurrentResult = false;
			currentResult = null;
			editView.Expanded = false;
		}

		private void EditPresenter_OnItemClicked(StampSelectableData stampSelectable)
		{
			isApplyCurrentResult = true;
			currentResult = stampSelectable;
			editView.Expanded = false;
		}

		private void EditPresenter_OnRestoreClicked()
		{
			isApplyCurrentResult = true;
			currentResult = null;
			editView.Expanded = false;
		}

		/// <summary>
		/// Runs on every collapse, whatever caused it, so the flags set by the click handlers
		/// decide what is reported.
		/// </summary>
		private void EditPresenter_OnDropdownCollapsed()
		{
			callback?.Invoke(isApplyCurrentResult, currentResult);
			callback = null;
		}

		public bool IsActive { get => editPresenter.IsActive; }
		public void Consume(IReusableData inputData)
		{
			editPresenter.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Stamp Edit Controller");
			editPresenter.Fill(log);
		}
	}

	public class TagsEditController : IEditController
	{
		private GUIMarkerEditTags6 editView;
		private Action<bool, List<string>> callback;

		public TagsEditController(GUIMarkerEditTags6 editView)
		{
			this.editView = editView;
		}

		public void OpenEdit(List<string> allTags, List<string> selectedTags, RectTransform openBtnTransform, Action<bool, List<string>> callback, bool canSelectNone)
		{
			this.callback = callback;
			// Adding new tags is offered only if change operations are enabled at runtime and the
			// edit operation is permitted; the view's return and cancel hooks point back to this
			// controller.
			var editData = new IssueInfoData.TagsEdit
			{
				allTags = allTags,
				selected = selectedTags,
				addAccessGranted = RuntimeProperties.Instance.IsChangeOperationsEnabled.Value && MarkersHelperShared.IsEnabled(OP.Edit, null),
				OnReturn = ApplyEditResult,
				OnCancel = CancelEdit,
				contentType = IssueInfoData.TagsEdit.ContentType.Tags,
				canSelectNone = canSelectNone
			};
			editView.ToggleVisible(true);
			editView.Refresh(editData);
			var positioning = DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
			// When the dropdown opens below the button, its height follows the free space under
			// the button; otherwise automatic height is turned off with -1.
			if (DropdownHelper.IsBottom(positioning))
			{
				DropdownOpener.EvalFreeVerticalSpaceAtButton(openBtnTransform, null, out _, out var bottom);
				editView.ToggleAutoUpdateHeight(true, bottom);
			}
			else
			{
				editView.ToggleAutoUpdateHeight(false, -1);
			}
		}

		public void CollapseDropdown()
		{
			// Cancels first, which clears the view and calls back with (false, null), then hides
			// the view.
			CancelEdit();
			editView.ToggleVisible(false);
		}

		private void ApplyEditResult(List<string> tagsToSelect)
		{
			// The view is cleared before the callback runs, and the callback is dropped so it
			// fires once.
			editView.Clear();
			callback?.Invoke(true, tagsToSelect);
			callback = null;
		}

		private void CancelEdit()
		{
			editView.Clear();
			callback?.Invoke(false, null);
			callback = null;
		}

		/// <summary>
		/// Reaches the view's input and logging members through an IToggleConsumer-typed property.
		/// </summary>
		private IToggleConsumer editViewConsumer => editView;
		public bool IsActive { get => editViewConsumer != null && editViewConsumer.IsActive; }
		public void Consume(IReusableData inputData)
		{
			editViewConsumer.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Tags Edit Controller");
			editViewConsumer.Fill(log);
		}
	}

	public class WatchersEditController : IEditController
	{
		private ListInfoPickerDropdown editView;
		private Action<bool, HashSet<UserSelectableData>> callback;
		private RectTransform openBtnTransform;
		private DropdownHelper.PositioningSide lastPositioning;
		private bool isApplyCurrentResult;
		private UserInfoMultiPickerPresenter editPresenter = new();
		/// <summary>
		/// One set reused by every session: the callback receives this same instance, and the next
		/// OpenEdit clears it, so a caller that keeps it must copy it.
		/// </summary>
		private readonly HashSet<UserSelectableData> selectedUserDatas = new();

		public WatchersEditController(ListInfoPickerDropdown editView, UserInfoWithDetailDropdownItem editItemView)
		{
			this.editView = editView;
			editPresenter.SetView(editView, editItemView);
			editPresenter.OnChangeSelectItemsRequested += EditPresenter_OnChangeSelectItemsRequested;
			editPresenter.OnClearSelectionClicked += EditPresenter_OnClearSelectionClicked;
			editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
			editPresenter.OnApplyClicked += EditPresenter_OnApplyClicked;
			editPresenter.OnCancelClicked += EditPresenter_OnCancelClicked;
			editPresenter.OnCancelByEscape += EditPresenter_OnCancelClicked;
			editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
		}

		public void OpenEdit(List<UserSelectableData> selectableUsers, List<UserSelectableData> selectedUsers, RectTransform openBtnTransform,
			Action<bool, HashSet<UserSelectableData>> callback, bool canSelectNone)
		{
			this.callback = callback;
			this.openBtnTransform = openBtnTransform;
			// Starts as apply, unlike the other controllers, so a collapse not caused by cancel or
			// CollapseDropdown commits the current selection.
			isApplyCurrentResult = true;

			selectedUserDatas.Clear();
			// A null selectedUsers list starts the session with an empty set.
			if (selectedUsers != null)
			{
				foreach (var userData in selectedUsers)
				{
					selectedUserDatas.Add(userData);
				}
			}

			editPresenter.RefreshItems(selectableUsers, true);
			editPresenter.RefreshSelection(selectedUsers);
			editPresenter.RegroupBySelection();
			editView.SetBottomBarButtonsActive(canSelectNone, true, true);

			editView.Expanded = true;
			DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
		}

		public void CollapseDropdown()
		{
			isApplyCurrentResult = false;
			editView.Expanded = false;
		}

		private void EditPresenter_OnChangeSelectItemsRequested(IEnumerable<UserSelectableData> changedUsers, bool changedValue)
		{
			foreach (var changedItemData in changedUsers)
			{
				if (changedValue)
				{
					selectedUserDatas.Add(changedItemData);
				}
				else
				{
					selectedUserDatas.Remove(changedItemData);
				}
			}

			// For example, deselecting the only watcher leaves the set empty, so the presenter is
			// refreshed with canSelectNone true and the dropdown is positioned again.
			var canSelectNone = selectedUserDatas.Any() == false;
			editPresenter.RefreshSelection(selectedUserDatas, canSelectNone);
			
			if (canSelectNone)
			{
				UpdateDropdownPosition();
			}
		}

		private void EditPresenter_OnClearSelectionClicked()
		{
			selectedUserDatas.Clear();
			editPresenter.RefreshSelection(selectedUserDatas, true);
			UpdateDropdownPosition();
		}

		/// <summary>
		/// Restore empties the set and applies it, so the callback gets (true, empty set).
		/// </summary>
		private void EditPresenter_OnRestoreClicked()
		{
			isApplyCurrentResult = true;
			selectedUserDatas.Clear();
			editView.Expanded = false;
		}

		private void EditPresenter_OnCancelClicked()
		{
			isApplyCurrentResult = false;
			editView.Expanded = false;
		}

		private void EditPresenter_OnApplyClicked()
		{
			isApplyCurrentResult = true;
			editView.Expanded = false;
		}

		private void UpdateDropdownPosition()
		{
			// keep dropdown on the same side unless it is required to move the dropdown to other side
			if (DropdownHelper.IsBottom(lastPositioning))
			{
				lastPositioning = DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform);
			}
			else
			{
				lastPositioning = DropdownOpener.UpdatePositionBySquareButtonPreferTop(editView.RectTransform, openBtnTransform);
			}
		}

		private void EditPresenter_OnDropdownCollapsed()
		{
			callback?.Invoke(isApplyCurrentResult, selectedUserDatas);
			callback = null;
			// Resets the remembered side, so each session starts its positioning history anew.
			lastPositioning = DropdownHelper.PositioningSide.None;
		}

		public bool IsActive { get => editPresenter.IsActive; }
		public void Consume(IReusableData inputData)
		{
			editPresenter.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Watchers Edit Controller");
			editPresenter.Fill(log);
		}
	}
}
