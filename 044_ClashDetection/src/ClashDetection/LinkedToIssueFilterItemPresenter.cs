/*
 * Item for the linked-to-issue filter: it shows a bool as Yes or No, and data.ToString() is its
 * order key.
 */
using ui6;

namespace ClashDetection
{
	public class LinkedToIssueFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, bool>
	{
		public LinkedToIssueFilterItemPresenter(DropdownItemSimple prefab, bool data) : base(prefab, data, data.ToString())
		{
		}

		protected override string GetCaption()
		{
			return data ? aux.UserText.Yes : aux.UserText.No;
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
