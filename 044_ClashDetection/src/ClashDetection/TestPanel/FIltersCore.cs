/*
 * Runs the active search and label filters over the clash tests and marks the ones to hide through
 * their isFiltered flag. Both filters are kept in one list, so HasAnyFilterActive and ResetAll
 * treat them the same way.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using ralveto;
using vim;
using static vim.Marker;

namespace ClashDetection.TestPanel
{
	public class FiltersCore
	{
		public bool HasAnyFilterActive => allFilters.Any(x => !x.IsDefaultState);

		public SearchCoreFilter SearchFilter = new SearchCoreFilter();
		public LabelsCoreFilter LabelsFilter = new LabelsCoreFilter();

		private List<ISimpleCoreFilter> allFilters = new List<ISimpleCoreFilter>();
		
		public FiltersCore() {
			allFilters.Add(SearchFilter);
			allFilters.Add(LabelsFilter);
		}

		public void ProcessFilter(List<ClashTestDataWrapper> clashTests)
		{
			// Every test starts unfiltered, so a test hidden by an earlier run shows again once no
			// filter rejects it.
			ClearFilteredState(clashTests);
			foreach(var currentClash in clashTests)
			{
				foreach (var currentFilter in allFilters)
				{
					if (!currentFilter.IsDefaultState)
					{
						currentFilter.ProcessFilter(currentClash);
						// Filters in their default state are skipped. Once a filter hides a test,
						// no later filter is run on it.
						if (currentClash.isFiltered)
							break;
					}
				}
			}
		}

		private void ClearFilteredState(List<ClashTestDataWrapper> clashTests) {
			foreach(var clashTest in clashTests) {
				clashTest.isFiltered = false;
			}
		}

		public void ResetAllFilters()
		{
			foreach (var filter in allFilters)
				filter.Reset();
		}
	}
}
