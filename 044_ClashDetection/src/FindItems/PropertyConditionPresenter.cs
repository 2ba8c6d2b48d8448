/*
 * Presents a property condition made of a selected PropertyConditionData and a set of FlagsEnum
 * flags. Height is measured from the view when one exists, or estimated from the prefab using a
 * cached values caption, and OnHeightChanged fires when it changes. User edits in the view update
 * the state directly: a flag toggle flips one bit, and a selection change re-reads the selection
 * and re-measures the layout. GetCondition turns the current selection and flags into a Condition
 * through HelperV5.
 */
using System;
using UnityEngine;
using static ralveto.Project.Props5.Search;
using FlagsEnum = ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum;

namespace FindItems {

	public class PropertyConditionPresenter :
		BaseSingleConditionPresenter<PropertyConditionView, PropertyConditionSettingsDropdown> {

		/// <summary>
		/// Kept so the prefab can estimate height without a view; it is null when the selection has
		/// no Values.
		/// </summary>
		private string valuesCaptionCache;
		/// <summary>
		/// Defaults to -1 when no width is given, and that value is passed unchanged to layout and
		/// estimation.
		/// </summary>
		private float availableWidth;

		public event Action OnHeightChanged;
		public event Action OnUserFlagsChanged;
		public event Action OnUserResetRequested;
		public event Action OnUserBatchSearchSetsRequested;

		public PropertyConditionData SelectedCondition { get; private set; }
		public FlagsEnum SelectedFlags { get; private set; }

		public PropertyConditionPresenter(
			PropertyConditionView prefab, bool isInGroup, float availableWidth = -1) : base(prefab, isInGroup) {

			this.availableWidth = availableWidth;
			// Sets the initial height; without a view this is the prefab estimate.
			RefreshView();
		}

		/// <summary>
		/// With silent set, find availability is still updated, but height and view are not
		/// recomputed until the next RefreshView.
		/// </summary>
		public void Refresh(PropertyConditionData selection, FlagsEnum flags, bool silent = false) {
			SelectedCondition = selection;
			SelectedFlags = flags;
			valuesCaptionCache = selection.Values?.FormString();
			SetIsFindAvailable(SelectedCondition.IsAllRequiredFieldsFilled);

			if (!silent) {
				RefreshView();
			}
		}

		public void RefreshFlags(FlagsEnum flags) {
			SelectedFlags = flags;
			if (IsViewExist) {
				View.RefreshFlags(SelectedFlags);
			}
		}

		public override void SetAvailableWidth(float width) {
			availableWidth = width;
			RefreshView();
		}

		protected override void RefreshView() {
			base.RefreshView();
			float prevHeight = height;
			if (IsViewExist) {
				View.RefreshSelection(SelectedCondition);
				View.RefreshFlags(SelectedFlags);
				// A live view gives a measured height; otherwise the prefab estimates it from
				// width and caption.
				height = View.RefreshLayout(availableWidth);
			} else {
				height = prefab.GetEstimateHeight(availableWidth, valuesCaptionCache);
			}

			if (!Mathf.Approximately(height, prevHeight)) {
				OnHeightChanged?.Invoke();
			}
		}

		protected override void SubscribeForView() {
			base.SubscribeForView();
			View.OnUserSelectionChanged += View_OnSelectionChanged;
			View.OnUserFlagToggled += View_OnUserFlagToggled;
			View.OnUserResetRequested += View_OnUserResetRequested;
			View.OnUserBatchSearchSetsRequested += View_OnUserBatchSearchSetsRequested;
		}

		protected override void UnsubscribeFromView() {
			base.UnsubscribeFromView();
			View.OnUserSelectionChanged -= View_OnSelectionChanged;
			View.OnUserFlagToggled -= View_OnUserFlagToggled;
			View.OnUserResetRequested -= View_OnUserResetRequested;
			View.OnUserBatchSearchSetsRequested -= View_OnUserBatchSearchSetsRequested;
		}
		private void View_OnUserResetRequested() {
			OnUserResetRequested?.Invoke();
		}
		private void View_OnUserBatchSearchSetsRequested() {
			OnUserBatchSearchSetsRequested?.Invoke();
		}

		private void View_OnUserFlagToggled(FlagsEnum flag) {
			// XOR flips only the toggled bit: A|B toggled with B gives A. Only the flags are
			// redrawn, and height is not recomputed here.
			SelectedFlags ^= flag;
			View.RefreshFlags(SelectedFlags);
			OnUserFlagsChanged?.Invoke();
		}

		/// <summary>
		/// Unlike RefreshView, only the layout is re-measured; SelectedFlags and the base refresh
		/// are not touched.
		/// </summary>
		private void View_OnSelectionChanged() {
			SelectedCondition = View.GetSelection();
			SetIsFindAvailable(SelectedCondition.IsAllRequiredFieldsFilled);

			float prevHeight = height;
			height = View.RefreshLayout(availableWidth);
			if (!Mathf.Approximately(height, prevHeight)) {
				OnHeightChanged?.Invoke();
			}
		}

		protected override Condition GetCondition() {
			return HelperV5.CreatePropertyCondition(SelectedCondition, SelectedFlags);
		}

		public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner) {
			return cloner.Clone(this);
		}
	}
}
