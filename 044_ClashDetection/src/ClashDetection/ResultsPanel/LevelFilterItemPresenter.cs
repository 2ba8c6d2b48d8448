/*
 * Drop-down item for a level that shows the level's name and passes caption, selection and toggle
 * state to its view, with the ordering key supplied by the creating filter.
 */
using static SceneBuilder;
using ui6;
using vim;

namespace ClashDetection.ResultsPanel
{
	public class LevelFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, LevelMem>
	{
		// =======================================================================================
		// ListItemPresenter6
		// =======================================================================================
		
		public LevelFilterItemPresenter(DropdownItemSimple prefab, LevelMem data, string orderInGroup)
			: base(prefab, data, orderInGroup, -1)
		{
		}

		protected override string GetCaption()
		{
			// The level data is cast to LevelDef to read the name that becomes the caption.
			return ((LevelDef)data).name;
		}


		// --------------------------------------------------

		protected override void RefreshView()
		{
			// Nothing is drawn while no view is attached.
			if (View != null)
			{
				View.Refresh(Caption, IsSelected, IsToggled);
			}
		}
	}
}
