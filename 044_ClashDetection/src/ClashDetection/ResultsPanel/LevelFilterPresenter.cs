/*
 * Level list filter that cannot be switched off and keeps levels in the order they arrive. It
 * gives each item a zero-padded index as its ordering key. RefreshAllLevelsCount must run before
 * any item is created, because CreatePresenterFor formats the key with the pattern it builds.
 */
using aux;
using static SceneBuilder;

namespace ClashDetection.ResultsPanel
{
	public class LevelFilterPresenter : ClashPropFilterPresenter<LevelMem, LevelFilterItemPresenter>
	{
		private string orderingHelperString;

		// =======================================================================================
		// ListFilterPresenter
		// =======================================================================================
		
		public LevelFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) 
			: base(itemPrefab, commonPrefabs)
		{
		}


		public override string Title => UserText.Filters_Level;
		
		/// <summary>
		/// Overrides the base's true, so the level filter always stays active.
		/// </summary>
		protected override bool AllowDeactivate => false;

		// --------------------------------------------------


		public void RefreshAllLevelsCount(int allLevelsCount)
		{
			// The padding follows the total level count. For example, if the helper returns "00",
			// the pattern becomes "{0:00}" and index 3 formats as "03", so text sorting matches
			// numeric order.
			var zeroes = TypeHelperShared.GetZeroesStringForCount(allLevelsCount);
			orderingHelperString = "{0:" + zeroes + "}";
		}
		
		
		protected override LevelFilterItemPresenter CreatePresenterFor(LevelMem item, DropdownItemSimple itemPrefab)
		{
			// keep native items order, otherwise it will not be restored correctly after applying filter
			var orderInGroup = string.Format(orderingHelperString, CurrentItemsCount);
			// The key is taken from CurrentItemsCount at the moment of creation.
			return new LevelFilterItemPresenter(itemPrefab, item, orderInGroup);
		}


		// --------------------------------------------------

		protected override string GetTitleCaption()
		{
			// No selection shows the plain level title. NoneOf shows the negated title, and other
			// modes show an empty caption.
			if (!CheckHasAnySelection())
				return UserText.Filters_Level;
			if (currentMode == ListFilterMode.NoneOf)
				return UserText.Filters_LevelNot;
			return string.Empty;
		}
	}
}
