/*
 * Selection filter that copies the scene's current selection into its condition together with the
 * number of selected elements. An empty scene selection clears both.
 */
using SmartSelectionCondition = ralveto.Project.Props5.Search.SmartSelectionCondition;


namespace ClashDetection.ResultsPanel
{
	// =======================================================================================
	
	
	public class SelectionCoreFilter : BaseSearchConditionCoreFilter<SmartSelectionCondition>
	{
		public int SelectionCount { get; set;}

		
		// --------------------------------------------------
		
		protected override IAsyncFilterCache<SmartSelectionCondition> GetSubCache(AsyncFiltersCache cache)
		{
			return cache.SelectionFilterCache;
		}
		
		
		// =======================================================================================
		
		public void UpdateSelectionToCurrentInScene()
		{
			// The tree model is read as ISceneProps to get the selected-element count.
			var currentSelection = ((SceneBuilder.ISceneProps)treeModel).CountSelected;
			if (currentSelection > 0)
			{
				Selection = treeModel.GetCurrentSelection();
				SelectionCount = currentSelection;
			}
			else
			{
				// With nothing selected in the scene, the filter is cleared instead of taking an
				// empty selection.
				ClearSelection();
			}
		}

		/// <summary>
		/// Does not guaranties that filter is valid, but that filter state if different that default
		/// </summary>
		public override bool ClearSelection()
		{
			// The count is zeroed before the base clear, and the base result is returned
			// unchanged.
			SelectionCount = 0;
			return base.ClearSelection();
		}
	}
}
