/*
 * Item for the priority filter: its caption is the localized priority name, and it passes the raw
 * enum to the view along with that caption.
 */
using ui6;
using vim;

namespace ClashDetection
{
	public class PriorityFilterItemPresenter : ListItemPresenter6<PriorityDropdownItem, Marker.PriorityEnum>
	{
		/// <summary>
		/// The order key is the enum's name from ToString(), and 32 is passed to the base as well.
		/// </summary>
		public PriorityFilterItemPresenter(PriorityDropdownItem prefab, Marker.PriorityEnum data) : base(prefab, data, data.ToString(), 32)
		{
		}

		protected override string GetCaption()
		{
			return MarkersHelperShared.GetLocalizedPriorityName(data);
		}

		protected override void RefreshView()
		{
			if (View != null)
			{
				// overrideHeight is set from the base's height before Refresh, so the view uses
				// the value set up by the base.
				View.overrideHeight = height;
				View.Refresh(data, Caption, IsSelected, IsToggled);
			}
		}
	}
}
