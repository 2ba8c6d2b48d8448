/*
 * Item for the tags filter: it shows the tag string, except that the "_No_Tag_Key_" sentinel is
 * replaced by the localized no-tag text.
 */
using ui6;

namespace ClashDetection
{
	public class TagsFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, string>
	{
		public TagsFilterItemPresenter(DropdownItemSimple prefab, string data, string orderInGroup) : base(prefab, data, orderInGroup)
		{
		}

		protected override string GetCaption()
		{
			// The sentinel is compared exactly, so a tag that merely resembles it is shown as
			// written.
			if (data == "_No_Tag_Key_")
				return aux.UserText.GetLocalizedString(aux.UserText.NoTagFilterKey);
			return data;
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
