/*
 * Ignored-by filter over user entries, with search, clear and deactivate, plus a scope radio group
 * placed in the dropdown. A scope click is only re-raised as OnScopeClicked; the shown scope
 * changes when the owner calls RefreshScope. Item and selection refreshes run the base logic first
 * and then rebuild the title caption.
 */
using System.Collections.Generic;
using ClashDetection.ResultsPanel;
using System;

namespace ClashDetection
{
	public class IgnoredByFilterPresenter :
		ListFilterPresenter<DropdownItemSimple, UserCoreFilterData, UserFilterItemPresenter>
	{
		public override string Title => aux.UserText.Filters_IgnoredBy;
		protected override bool AllowDeactivate => true;

		protected override bool AllowSearchItems => true;
		protected override bool AllowClearSelection => true;

		public event Action<ClashResultFilterScope> OnScopeClicked;
		private ClashResultFilterScopeRadioGroup scopeRadioGroup;
		public IgnoredByFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
			// The radio group is built from the shared radio prefabs and registered with the base
			// through AddRadioGroup. Its click is forwarded without changing the displayed option.
			scopeRadioGroup = new ClashResultFilterScopeRadioGroup(commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
			scopeRadioGroup.OnOptionClicked += mode => OnScopeClicked?.Invoke(mode);
			AddRadioGroup(scopeRadioGroup);
		}

		public void RefreshScope(ClashResultFilterScope scope)
		{
			// Updates the radio option before the title, so the title caption is rebuilt against
			// the new scope.
			scopeRadioGroup.RefreshCurrentOption(scope);
			RefreshTitleCaption();
		}

		public override void RefreshItems(IEnumerable<UserCoreFilterData> items, IEnumerable<UserCoreFilterData> selectedItems)
		{
			base.RefreshItems(items, selectedItems);
			RefreshTitleCaption();
		}

		public override void RefreshSelection(IEnumerable<UserCoreFilterData> selectedItems, bool reGroup)
		{
			base.RefreshSelection(selectedItems, reGroup);
			RefreshTitleCaption();
		}

		protected override UserFilterItemPresenter CreatePresenterFor(UserCoreFilterData item, DropdownItemSimple itemPrefab)
		{
			return new UserFilterItemPresenter(itemPrefab, item);
		}
	}
}
