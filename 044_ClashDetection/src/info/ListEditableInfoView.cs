/*
 * Shows a list field built from main and inherited values. It has a header with the total count,
 * an empty view, a collapsed label of all values, and an expanded view with separate main and
 * inherited sections. Refresh computes the counts and the state. The toggle does not change the
 * state itself; it only calls the callback taken from the data, so the state changes on a later
 * Refresh with a different isExpanded. Expansion is offered when both lists have values or when
 * the combined text does not fit the collapsed space.
 */
using System.Collections.Generic;
using info.components;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Pool;
using UnityEngine.UI;
using aux;
using ui6;

namespace info {

	public class ListEditableInfoView : BaseEditableInfoView, IInfoFieldView<IssueInfoData.ListInfo>
	{

		[Header("ListEditableInfo - Header")]
		[SerializeField] ZText totalCountLabel;
		[SerializeField] bool addColonAfterTotalCount;
		[SerializeField] RectTransform expandedToggleHolder;
		[SerializeField] ToggleButton6 expandedToggle;
		[SerializeField] GameObject isTotallyInheritedIconHolder;

		[Header("ListEditableInfo - Empty view")]
		[SerializeField] GameObject emptyViewHolder;

		[Header("ListEditableInfo - Collapsed view")]
		[SerializeField] GameObject collapsedViewHolder;
		[SerializeField] ZText totalValueLabel;
		[SerializeField] LayoutFreeSpaceEstimator totalValueLabelFreeSpaceEstimator;

		[Header("ListEditableInfo - Expanded views")]
		[SerializeField] GameObject expandedViewHolder;

		[Header("ListEditableInfo - Expanded views - main list")]
		[SerializeField] GameObject mainListLabelsHolder;
		[SerializeField] GameObject mainListIconHolder;
		[SerializeField] ZText mainListCountLabel;
		[SerializeField] ZText mainListValueLabel;

		[Header("ListEditableInfo - Expanded views - inherited list")]
		[SerializeField] GameObject inheritedLabelsHolder;
		[SerializeField] GameObject inheritedIconHolder;
		[SerializeField] ZText inheritedCountLabel;
		[SerializeField] ZText inheritedValueLabel;

		[Header("ListEditableInfo - Other layout")]
		[SerializeField] ListInfoLayoutHeightEstimator heightEstimator;

		//State
		//-----
		public bool IsExpanded => state == State.Expanded;
		enum State {Empty, Collapsed, Expanded};
		/// <summary>
		/// Set only in InnerRefresh. The toggle and holders are updated from it at the end of each
		/// refresh.
		/// </summary>
		State state;
		/// <summary>
		/// True when at most one list has values, so the expanded view would show no split and the
		/// section icons are hidden.
		/// </summary>
		bool isMonoValueType;
		private float totalAvailableWidth;

		System.Action onExpandClick;

		protected override void Awake() {
			base.Awake();
			expandedToggle.OnClick.AddListener(ExpandedToggle_OnClick);
		}

		public void SetTotalAvailableWidth(float totalAvailableWidth) {
			this.totalAvailableWidth = totalAvailableWidth;
			// Only a collapsed, non-empty label can change whether it fits when the width changes.
			if (state == State.Collapsed && !string.IsNullOrEmpty(totalValueLabel.text) ) {
				RefreshExpandedToggleState();
			}
		}

		public float GetEstimateHeight(float totalAvailableWidth, IssueInfoData.ListInfo infoData) {
			return heightEstimator.GetEstimateHeight(totalAvailableWidth, infoData);
		}
		
		// data refresh
		// ------------
		public void Refresh(IssueInfoData.ListInfo data) {
			ConsumeBaseData(data.baseData);
			InnerRefresh(data.mainList, data.inheritedList, data.isExpanded);
			onExpandClick = data.OnExpandClick;
		}

		void InnerRefresh(List<string> mainList, List<string> inheritedList, bool isExpanded){
			int mainCount = mainList?.Count ?? 0;
			int inheritedCount = inheritedList?.Count ?? 0;
			// For example, 3 main and 0 inherited values count as mono, while 2 and 1 do not.
			isMonoValueType = mainCount == 0 || inheritedCount == 0;
			int total = mainCount + inheritedCount;
			string countLabelTextTemplate = addColonAfterTotalCount ? "({0}):" : "({0})";
			// For example, 2 main and 1 inherited values give "(3)", or "(3):" with the colon
			// option.
			totalCountLabel.text = string.Format(countLabelTextTemplate, total.ToString());

			if (total > 0) {
				// The collapsed text is set before CheckCanBeExpanded runs, because that check
				// measures this label.
				totalValueLabel.text = FormTotalText(mainList, inheritedList);
				// A requested expansion falls back to Collapsed when nothing would be gained, for
				// example 4 main values, none inherited, that fit the width.
				state = isExpanded && CheckCanBeExpanded() ? State.Expanded : State.Collapsed;
			} else {
				state = State.Empty;
			}

			// Marks a list whose every value is inherited, for example 0 main and 2 inherited
			// values.
			isTotallyInheritedIconHolder.SetActive(total > 0 && total == inheritedCount);
			mainListLabelsHolder.SetActive(mainCount > 0);
			mainListIconHolder.SetActive(mainCount > 0 && !isMonoValueType);
			mainListCountLabel.text = $"({mainCount})";
			mainListValueLabel.text = ListUtil.FormString(mainList);
			inheritedLabelsHolder.SetActive(inheritedCount > 0);
			inheritedIconHolder.SetActive(inheritedCount > 0 && !isMonoValueType);
			inheritedCountLabel.text = $"({inheritedCount})";
			inheritedValueLabel.text = ListUtil.FormString(inheritedList);

			RefreshExpandedToggleState();
			RefreshActiveViewHolderState();
		}

		void ExpandedToggle_OnClick() {
			// The state is not flipped here; it changes only when Refresh is called with a
			// different isExpanded.
			onExpandClick?.Invoke();
		}

		void RefreshActiveViewHolderState() {
			emptyViewHolder.SetActive(state == State.Empty);
			collapsedViewHolder.SetActive(state == State.Collapsed);
			expandedViewHolder.SetActive(state == State.Expanded);
		}

		void RefreshExpandedToggleState() {
			// A non-empty list shows the toggle only if expansion would reveal more text or split
			// the two lists.
			bool isExpandStateControllShow = state != State.Empty && CheckCanBeExpanded();
			expandedToggleHolder.gameObject.SetActive(isExpandStateControllShow);
			expandedToggle.SetState(state == State.Expanded);
		}

		bool CheckCanBeExpanded() {
			return !isMonoValueType || CheckTotalValueLabelWillShorten();
		}

		bool CheckTotalValueLabelWillShorten() {
			var size = totalValueLabelFreeSpaceEstimator.GetEstimateFreeSpace(totalAvailableWidth);
			var fullHeight = UIHelperShared.GetPreferredHeight(totalValueLabel, ref size, null);
			return fullHeight > size.y;
		}

		static public string FormTotalText(List<string> mainList, List<string> inheritedList) {
			// The pooled list goes back to the pool when res is disposed at the end of the method,
			// after FormString has built the returned string.
			using var res = CollectionPool<List<string>, string>.Get(out var cmn);
			int mainCount = mainList?.Count ?? 0;
			int inheritedCount = inheritedList?.Count ?? 0;
			int totalCount = mainCount + inheritedCount;
			// Capacity is only grown, because a pooled list may already be larger than needed.
			if (cmn.Capacity < totalCount) {
				cmn.Capacity = totalCount;
			}

			// Main values come first, followed by inherited values, matching the order of the
			// expanded sections.
			if (mainList != null) {
				cmn.AddRange(mainList);
			}

			if (inheritedList != null) {
				cmn.AddRange(inheritedList);
			}

			return cmn.FormString();
		}
	}
}
