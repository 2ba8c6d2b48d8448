/*
 * Adds an expand/collapse control to the common text field. When the value text would not fit its
 * free space, a toggle appears and switches between a collapsed label and a separate expanded
 * label. A three-value state decides which holder is active through a change handler registered in
 * Awake. The toggle's visibility is recomputed after each refresh, click or width change.
 * SetTotalAvailableWidth supplies the width that the fit check measures against.
 */
using System;
using Localization;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using UnityEngine.Pool;
using aux;
using ui6;
using info.components;
using Object = UnityEngine.Object;

namespace info {
	public class CommonExpandableEditableInfoView : CommonEditableInfoView {

		[Header("Expandable")]
		[SerializeField] ZText expandedValueLabel;
		[SerializeField] RectTransform expandedToggleHolder;
		[SerializeField] ToggleButton6 expandedToggle;
		[SerializeField] LayoutFreeSpaceEstimator valueLabelFreeSpaceEstimator;
		[SerializeField] GameObject collapsedViewHolder;
		[SerializeField] GameObject expandedViewHolder;

		private float totalAvailableWidth;

		EventedProperty<ExpandState> expandStateProp
			= new EventedProperty<ExpandState>();

		/// <summary>
		/// EmptyOrMultiple hides both holders and the toggle. Refresh sets it whenever the mode is
		/// not NORMAL.
		/// </summary>
		private enum ExpandState
		{
			EmptyOrMultiple, Collapsed, Expanded
		}

		protected override void Awake() {
			base.Awake();
			expandedToggle.OnClick.AddListener(ExpandedToggle_OnClick);
			// Registered here so that every later state change swaps the collapsed and expanded
			// holders.
			expandStateProp.SetHandlerAndCall(StateProp_OnChanged);
		}

		public void SetTotalAvailableWidth(float totalAvailableWidth) {
			this.totalAvailableWidth = totalAvailableWidth;
			// Only a collapsed, non-empty label can change whether it fits when the width changes.
			if (expandStateProp.Value == ExpandState.Collapsed && !string.IsNullOrEmpty(valueLabel.text) ) {
				RefreshExpandedToggleState();
			}
		}

		public override void Refresh(IssueInfoData.CommonInfo refreshData) {
			base.Refresh(refreshData);
			expandedValueLabel.text = refreshData.text;
			// Mirrors the colour rule the base applies to the collapsed label, so both labels look
			// alike.
			expandedValueLabel.color = refreshData.style == IssueInfoData.CommonInfo.Style.Red
				? ColorsDef.redDeadlineText
				: baseValueColor;
			if (refreshData.mode != IssueInfoData.ViewMode.NORMAL) {
				expandStateProp.Value = ExpandState.EmptyOrMultiple;
			} else if (expandStateProp.Value == ExpandState.EmptyOrMultiple) {
				expandStateProp.Value = ExpandState.Collapsed;
			} 
			RefreshExpandedToggleState();
		}

		void RefreshExpandedToggleState()
		{
			var state = expandStateProp.Value;
			var isExpandStateControllShow = state != ExpandState.EmptyOrMultiple
				&& CheckValueLabelWillShorten();
			expandedToggleHolder.gameObject.SetActive(isExpandStateControllShow);
			expandedToggle.SetState(state == ExpandState.Expanded);
		}

		void StateProp_OnChanged(ExpandState state) {
			collapsedViewHolder.SetActive(state == ExpandState.Collapsed);
			expandedViewHolder.SetActive(state == ExpandState.Expanded);
		}

		void ExpandedToggle_OnClick() {
			// Clicks in EmptyOrMultiple change nothing, since the toggle is hidden in that state.
			if (expandStateProp.Value == ExpandState.Expanded) {
				expandStateProp.Value = ExpandState.Collapsed;
			} else if (expandStateProp.Value == ExpandState.Collapsed) {
				expandStateProp.Value = ExpandState.Expanded;
			}

			RefreshExpandedToggleState();
		}

		bool CheckValueLabelWillShorten() {

			var size = valueLabelFreeSpaceEstimator.GetEstimateFreeSpace(totalAvailableWidth);
			// Measures the full text height at the estimated free width. A result taller than the
			// free height means the collapsed label cuts the text.
			var fullHeight = UIHelperShared.GetPreferredHeight(valueLabel, ref size, null);
			return fullHeight > size.y;
		}
	}
}
