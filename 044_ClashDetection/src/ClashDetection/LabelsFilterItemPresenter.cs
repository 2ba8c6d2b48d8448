/*
 * Item for the labels filter: the label string is both its caption and the order key passed in by
 * LabelsFilterPresenter.
 */
using ui6;

namespace ClashDetection
{
	public class LabelsFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, string>
	{
		public LabelsFilterItemPresenter(DropdownItemSimple prefab, string data, string orderInGroup) : base(prefab, data, orderInGroup) { }

		protected override string GetCaption()
		{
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
