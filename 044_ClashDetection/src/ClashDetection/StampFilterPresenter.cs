/*
 * Stamp filter with search, clear and deactivate, and an any/none mode radio group. A mode click
 * is only re-raised as OnModeClicked, and RefreshMode applies it and rebuilds the title. Search is
 * widened so that an entry also matches on its stamp text, not just on what the base checks.
 */
using System.Text.RegularExpressions;

namespace ClashDetection
{
	public class StampFilterPresenter :
		ListFilterPresenter<StampDropdownItem, StampCoreFilterData, StampFilterItemPresenter>
	{
		public override string Title => aux.UserText.Filters_Stamp;
		protected override bool AllowDeactivate => true;

		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;

		public event System.Action<ListFilterMode> OnModeClicked;
		private ListFilterModeRadioGroup modeRadioGroup;
		public StampFilterPresenter(StampDropdownItem itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
			// ANY_NONE: only the any-of and none-of modes are offered.
			modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			modeRadioGroup.OnOptionClicked += mode => OnModeClicked?.Invoke(mode);
			AddRadioGroup(modeRadioGroup);
		}

		public void RefreshMode(ListFilterMode mode)
		{
			modeRadioGroup.RefreshCurrentOption(mode);
			RefreshTitleCaption();
		}

		protected override bool CheckPresenterMatchesSearch(StampFilterItemPresenter presenter, Regex wildcardRegex)
		{
			// A null regex lets every item through. Otherwise an item passes if the base check
			// matches or if the regex matches data.text, so a stamp can be found by its text even
			// when its abbreviation does not match.
			return wildcardRegex == null
				|| base.CheckPresenterMatchesSearch(presenter, wildcardRegex)
				|| wildcardRegex.IsMatch(presenter.data.text);
		}

		protected override StampFilterItemPresenter CreatePresenterFor(StampCoreFilterData item, StampDropdownItem itemPrefab)
		{
			return new StampFilterItemPresenter(itemPrefab, item);
		}


		#region Title Refresh

		protected override string GetTitleCaption()
		{
			// The title depends only on the mode: NoneOf gives the "stamp not" text, and any other
			// mode gives the plain title.
			switch (modeRadioGroup.Value)
			{
				case ListFilterMode.NoneOf: return aux.UserText.Filters_StampNot;
				default: return aux.UserText.Filters_Stamp;
			}
		}

		#endregion
	}
}
