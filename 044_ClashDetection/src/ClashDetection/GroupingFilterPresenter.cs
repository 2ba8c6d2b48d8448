/*
 * Grouping filter with two bool options, no search and no clear button, though it can be
 * deactivated. It rebuilds the title caption after each base item or selection refresh.
 */
using System.Collections.Generic;

namespace ClashDetection
{
	public class GroupingFilterPresenter :
		ListFilterPresenter<DropdownItemSimple, bool, GroupingFilterItemPresenter>
	{
		public override string Title => aux.UserText.Filters_Grouping;
		protected override bool AllowDeactivate => true;

		protected override bool AllowSearchItems => false;

		protected override bool AllowClearSelection => false;


		public GroupingFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
		}

		public override void RefreshItems(IEnumerable<bool> items, IEnumerable<bool> selectedItems)
		{
			// Base refresh runs first so that CheckHasAnySelection, inside GetTitleCaption, sees
			// the new selection.
			base.RefreshItems(items, selectedItems);
			RefreshTitleCaption();
		}

		public override void RefreshSelection(IEnumerable<bool> selectedItems, bool reGroup)
		{
			base.RefreshSelection(selectedItems, reGroup);
			RefreshTitleCaption();
		}

		protected override GroupingFilterItemPresenter CreatePresenterFor(bool item, DropdownItemSimple itemPrefab)
		{
			return new GroupingFilterItemPresenter(itemPrefab, item);
		}

		#region Title Refresh

		protected override string GetTitleCaption()
		{
			// Once anything is selected, the title caption is empty; with no selection, it falls
			// back to the grouping title.
			if (CheckHasAnySelection())
			{
				return string.Empty;
			}

			{
				return aux.UserText.Filters_Grouping;
			}
		}

		#endregion
	}
}
