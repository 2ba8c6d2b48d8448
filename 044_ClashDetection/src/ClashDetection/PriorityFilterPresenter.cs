/*
 * Priority filter over Marker.PriorityEnum values, with search, clear and deactivate. Its radio
 * group offers only the any and none modes. A mode click is only re-raised as OnModeClicked, and
 * RefreshMode applies it and rebuilds the title. The title caption depends on the mode alone.
 */
using System.Collections.Generic;
using vim;

namespace ClashDetection
{
	public class PriorityFilterPresenter :
		ListFilterPresenter<PriorityDropdownItem, Marker.PriorityEnum, PriorityFilterItemPresenter>
	{
		public override string Title => aux.UserText.Filters_Priority;

		protected override bool AllowDeactivate => true;
		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;

		public event System.Action<ListFilterMode> OnModeClicked;
		private ListFilterModeRadioGroup modeRadioGroup;
		public PriorityFilterPresenter(PriorityDropdownItem itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
			// ANY_NONE leaves out the "all of" mode that labels and tags offer.
			modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			modeRadioGroup.OnOptionClicked += mode => OnModeClicked?.Invoke(mode);
			AddRadioGroup(modeRadioGroup);
		}

		public void RefreshMode(ListFilterMode mode)
		{
			modeRadioGroup.RefreshCurrentOption(mode);
			RefreshTitleCaption();
		}

		public override void RefreshItems(IEnumerable<Marker.PriorityEnum> items, IEnumerable<Marker.PriorityEnum> selectedItems)
		{
			// Base refresh first, then the title rebuild, matching the other list filters.
			base.RefreshItems(items, selectedItems);
			RefreshTitleCaption();
		}

		public override void RefreshSelection(IEnumerable<Marker.PriorityEnum> selectedItems, bool reGroup)
		{
			base.RefreshSelection(selectedItems, reGroup);
			RefreshTitleCaption();
		}

		protected override PriorityFilterItemPresenter CreatePresenterFor(Marker.PriorityEnum item, PriorityDropdownItem itemPrefab)
		{
			return new PriorityFilterItemPresenter(itemPrefab, item);
		}


		#region Title Refresh

		protected override string GetTitleCaption()
		{
			// Unlike labels, tags and status, this title ignores whether anything is selected.
			// NoneOf gives the "priority not" text, and every other mode gives the plain title.
			switch (modeRadioGroup.Value)
			{
				case ListFilterMode.NoneOf: return aux.UserText.Filters_PriorityNot;
				default: return aux.UserText.Filters_Priority;
			}
		}

		#endregion
	}
}
