/*
 * Item for the grouping filter: it shows a bool as the Grouped or Ungrouped text and passes
 * data.ToString() ("True" or "False") to the base as the order key.
 */
using ui6;

namespace ClashDetection
{
	public class GroupingFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, bool>
	{
		public GroupingFilterItemPresenter(DropdownItemSimple prefab, bool data) : base(prefab, data, data.ToString())
		{
		}

		protected override string GetCaption()
		{
			return data ? aux.UserText.Filters_Grouped : aux.UserText.Filters_Ungrouped;
		}

		protected override void RefreshView()
		{
			if (View != null)
			{
				View.Refresh(Caption, IsSelected, IsToggled);
			}
		}
	}
}
