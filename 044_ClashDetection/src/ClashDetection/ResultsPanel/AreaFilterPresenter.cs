/*
 * Drop-down filter over room data entries that creates one item per entry, labelled with the
 * entry's name, and builds its header caption from the current selection and mode.
 */
using aux;

namespace ClashDetection.ResultsPanel
{
	public class AreaFilterPresenter : ClashPropFilterPresenter<SceneBuilder.RoomData, RoomDataPresenter>
	{
		// =======================================================================================
		// ListFilterPresenter
		// =======================================================================================
		
		public AreaFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) 
			: base(itemPrefab, commonPrefabs)
		{
		}


		public override string Title => UserText.Filters_Area;


		protected override RoomDataPresenter CreatePresenterFor(SceneBuilder.RoomData item, DropdownItemSimple itemPrefab)
		{
			return new RoomDataPresenter(itemPrefab, item, item.Name);
		}


		// --------------------------------------------------

		protected override string GetTitleCaption()
		{
			// With nothing selected the plain area title shows. With a selection, NoneOf mode gets
			// the negated title and any other mode gets an empty caption.
			if (!CheckHasAnySelection())
				return UserText.Filters_Area;
			if (currentMode == ListFilterMode.NoneOf)
				return UserText.Filters_AreaNot;
			return string.Empty;
		}
	}
}
