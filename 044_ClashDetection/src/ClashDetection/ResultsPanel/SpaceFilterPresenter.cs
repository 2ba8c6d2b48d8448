/*
 * Drop-down filter over space data entries that creates one item per space, labelled with its
 * name, and builds the header caption from the current selection and mode.
 */
using aux;

namespace ClashDetection.ResultsPanel
{
	public class SpaceFilterPresenter : ClashPropFilterPresenter<SceneBuilder.RoomData, RoomDataPresenter>
	{
		// =======================================================================================
		// ListFilterPresenter
		// =======================================================================================
		
		public SpaceFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) 
			: base(itemPrefab, commonPrefabs)
		{
		}


		public override string Title => UserText.Filters_Space;


		protected override RoomDataPresenter CreatePresenterFor(SceneBuilder.RoomData item, DropdownItemSimple itemPrefab)
		{
			return new RoomDataPresenter(itemPrefab, item, item.Name);
		}


		// --------------------------------------------------

		protected override string GetTitleCaption()
		{
			// No selection shows the plain space title. NoneOf shows the negated title, and other
			// modes show an empty caption.
			if (!CheckHasAnySelection())
				return UserText.Filters_Space;
			if (currentMode == ListFilterMode.NoneOf)
				return UserText.Filters_SpaceNot;
			return string.Empty;
		}
	}
}
