/*
 * Shows a read-only list of grid references as clickable hypertext separated by commas. It falls
 * back to an empty placeholder when there are no grids, and shows an expand toggle when the text
 * is taller than its collapsed space. Refresh rebuilds the items, picks the Empty, Collapsed or
 * Expanded state and updates the toggle. The state handler swaps the empty and normal holders and
 * sets the layout's preferred height. Text height is measured with a TextGenerator created on
 * first use and scaled by the UI DPI factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using UnityEngine;
using UnityEngine.Pool;
using aux;
using ui6;
using UnityEngine.UI;

namespace info {

	public sealed class GridsListReadonlyInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.ReadonlyList<IssueInfoData.GridData>> {

		[SerializeField] RectTransform container;
		[SerializeField] GameObject emptyViewHolder;
		[SerializeField] GameObject normalViewHolder;
		[SerializeField] RectTransform expandedToggleHolder;
		[SerializeField] ToggleButton6 expandedToggle;
		[SerializeField] ListHypertextComponent textComponent;
		[SerializeField] LayoutElement layout;
		[SerializeField] info.components.LayoutFreeSpaceEstimator freeSpaceEstimator;

		enum State {Empty, Collapsed, Expanded};
		readonly EventedProperty<State> stateProp = new EventedProperty<State>();

		private float totalAvailableWidth;
		TextGenerator labelSizeCheckerTextGen;

		/// <summary>
		/// The setter is empty, so this view ignores any field name it is given.
		/// </summary>
		string IInfoFieldView.FieldName {
			set { }
		}

		void IInfoFieldView.SetVisible(bool visible) {
			container.gameObject.SetActive(visible);
		}

		private void Awake() {
			expandedToggle.OnClick.AddListener(ExpandedToggle_OnClick);
			stateProp.SetHandlerAndCall(StateProp_OnChanged);
		}

		public void SetTotalAvailableWidth(float totalAvailableWidth) {
			this.totalAvailableWidth = totalAvailableWidth;
			// Only a collapsed, non-empty list can change whether it fits when the width changes.
			if (stateProp.Value == State.Collapsed && !textComponent.IsEmpty ) {
				RefreshExpandedToggleState();
			}
		}

		public void Refresh(IssueInfoData.ReadonlyList<IssueInfoData.GridData> data) {
			RefreshTextComponent(data.Elements, data.OnClick);
			if (textComponent.IsEmpty) {
				stateProp.Value = State.Empty;
			} else if (stateProp.Value == State.Empty) {
				stateProp.Value = State.Collapsed;
			}

			RefreshExpandedToggleState();
		}

		public void Clear()
		{
			textComponent.Clear();
		}

		void RefreshTextComponent(ICollection<IssueInfoData.GridData> grids, Action<IssueInfoData.GridData> onClick) {
			var itemsForHypertextComponent = new List<ListHypertextComponent.Item>();
			// A null collection yields an empty item list, which leaves the component empty and
			// the state Empty.
			if (grids != null) {
				itemsForHypertextComponent.Capacity = grids.Count;
				// One separator item is shared by every gap. Grids A, B and C become A, separator,
				// B, separator, C.
				var separator = new ListHypertextComponent.Item {caption = ", "};
				foreach (var grid in grids) {
					if (itemsForHypertextComponent.Any()) {
						itemsForHypertextComponent.Add(separator);
					}

					Action clickHandler = null;
					if (onClick != null) {
						// The foreach variable is fresh in each iteration, so each closure reports
						// its own grid.
						clickHandler = () => onClick(grid);
					}
					itemsForHypertextComponent.Add(new ListHypertextComponent.Item {
						caption = MarkersHelperShared.BuildGridString(grid.GridX, grid.GridY),
						clickCallback = clickHandler
					});
				}
			}
			textComponent.Refresh(itemsForHypertextComponent);
		}

		void ExpandedToggle_OnClick() {
			if (stateProp.Value == State.Expanded) {
				stateProp.Value = State.Collapsed;
			} else if (stateProp.Value == State.Collapsed) {
				stateProp.Value = State.Expanded;
			}

			RefreshExpandedToggleState();
		}

		void StateProp_OnChanged(State state) {
			emptyViewHolder.SetActive(state == State.Empty);
			normalViewHolder.SetActive(state != State.Empty);
			// Expanded sets -1, so the layout element no longer fixes a preferred height. Other
			// states pin the height to minHeight, which limits the visible text.
			layout.preferredHeight = state == State.Expanded ? -1f : layout.minHeight;
		}

		void RefreshExpandedToggleState() {
			var state = stateProp.Value;
			bool isTotalValueLabelMultiline;
			switch (state) {
				case State.Expanded:
					// The toggle stays visible while expanded so the list can be collapsed again.
					isTotalValueLabelMultiline = true;
					break;
				case State.Collapsed:
					// Only the collapsed state needs a measurement; Empty always hides the toggle.
					isTotalValueLabelMultiline = CheckTotalValueLabelWillShorten();
					break;
				default:
					isTotalValueLabelMultiline = false;
					break;
			}
			expandedToggleHolder.gameObject.SetActive(isTotalValueLabelMultiline);
			expandedToggle.SetState(state == State.Expanded);
		}

		bool CheckTotalValueLabelWillShorten() {

			var size = freeSpaceEstimator.GetEstimateFreeSpace(totalAvailableWidth);
			var fullHeight = GetEstimateHeight(size);
			return fullHeight > size.y;
		}

		float GetEstimateHeight(Vector2 size){
			string str = textComponent.Text;
			TextGenerationSettings settings = textComponent.GetGenerationSettings(size);
			// Text is generated at the DPI scale, and the height is divided back by it before
			// rounding. For example, a scale of 2 and a generated height of 62 gives 31.
			settings.scaleFactor = RetinaSupport.uiDPIScale;
			if (labelSizeCheckerTextGen == null) {
				// Created once, using the first text's length as its initial capacity, and reused
				// for every later measurement.
				labelSizeCheckerTextGen = new TextGenerator(str.Length);
			}

			return Mathf.Round(labelSizeCheckerTextGen.GetPreferredHeight(str, settings) / RetinaSupport.uiDPIScale);
		}
	}
}
