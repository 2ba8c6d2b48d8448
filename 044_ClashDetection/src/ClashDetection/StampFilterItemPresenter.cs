/*
 * Item for the stamp filter: its abbreviation serves as caption and order key, and the view gets a
 * color, the abbreviation and the stamp text.
 */
using UnityEngine;
using ui6;

namespace ClashDetection
{
	public class StampFilterItemPresenter : ListItemPresenter6<StampDropdownItem, StampCoreFilterData>
	{
		public StampFilterItemPresenter(StampDropdownItem prefab, StampCoreFilterData data) : base(prefab, data, data.abbr, 32)
		{
		}

		protected override string GetCaption()
		{
			return data.abbr;
		}

		protected override void RefreshView()
		{
			if (View != null)
			{
				View.overrideHeight = height;
				// A missing color falls back to ColorsDef.wb_def; otherwise the stored value is
				// converted with ColorsDef.ConvertToColor.
				Color color = data.color.HasValue ? ColorsDef.ConvertToColor(data.color.Value) : ColorsDef.wb_def;
				View.Refresh(data.abbr, color, data.text, IsSelected, IsToggled);
			}
		}
	}
}
