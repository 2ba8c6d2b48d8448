/*
 * Status filter over aggregated clash statuses, with search and clear but not deactivate. Its
 * radio group offers only the any and none modes. A mode click is only re-raised as OnModeClicked,
 * and RefreshMode applies it. The title caption reflects both the selection and the mode.
 */
using ClashDetection.ResultsPanel;
using System;
using System.Collections.Generic;
using vim;

namespace ClashDetection
{
	public sealed class StatusFilterPresenter :
		ListFilterPresenter<ClashStatusDropdownItem, AggregateClashStatus, StatusFilterItemPresenter>
	{
		/// <summary>
		/// These letters are the prefixes StatusFilterItemPresenter adds to auto-closed and
		/// manually-closed captions.
		/// </summary>
		internal const string AutoClosedLetter = "A";
		internal const string ManuallyClosedLetter = "M";

		public override string Title => aux.UserText.Filters_Status;

		protected override bool AllowDeactivate => false;
		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;

		public event Action<ListFilterMode> OnModeClicked;
		private ListFilterModeRadioGroup modeRadioGroup;
		public StatusFilterPresenter(ClashStatusDropdownItem itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
			modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			modeRadioGroup.OnOptionClicked += mode => OnModeClicked?.Invoke(mode);
			AddRadioGroup(modeRadioGroup);
		}

		public void RefreshMode(ListFilterMode mode)
		{
			modeRadioGroup.RefreshCurrentOption(mode);
			RefreshTitleCaption();
		}

		public override void RefreshItems(IEnumerable<AggregateClashStatus> items, IEnumerable<AggregateClashStatus> selectedItems)
		{
			// Base refresh first, so CheckHasAnySelection in the title sees the new state.
			base.RefreshItems(items, selectedItems);
			RefreshTitleCaption();
		}

		public override void RefreshSelection(IEnumerable<AggregateClashStatus> selectedItems, bool reGroup)
		{
			base.RefreshSelection(selectedItems, reGroup);
			RefreshTitleCaption();
		}

		protected override StatusFilterItemPresenter CreatePresenterFor(AggregateClashStatus item, ClashStatusDropdownItem itemPrefab)
		{
			return new StatusFilterItemPresenter(itemPrefab, item);
		}


		#region Title Refresh

		protected override string GetTitleCaption()
		{
			// With no selection, the title is the plain status title. With a selection, NoneOf
			// gives the "status not" text and any other mode gives an empty caption.
			if (!CheckHasAnySelection())
			{
				return aux.UserText.Filters_Status;
			}

			switch (modeRadioGroup.Value)
			{
				case ListFilterMode.NoneOf: return aux.UserText.Filters_StatusNot;
			}

			return string.Empty;
		}

		#endregion
	}
}
