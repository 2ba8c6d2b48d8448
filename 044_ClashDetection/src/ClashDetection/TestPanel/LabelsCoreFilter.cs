/*
 * Label filter that hides clash tests based on a set of selected label ids and a match mode.
 * ProcessFilter only ever sets isFiltered to true, never back to false. The available labels come
 * from ClashTestsManager. With no labels selected the filter is in its default state, and
 * FiltersCore skips it.
 */
using System.Collections.Generic;
using System.Linq;

namespace ClashDetection.TestPanel
{
	public class LabelsCoreFilter : IListCoreFilter<string>, ISimpleCoreFilter
	{
		const ListFilterMode defaultMode = ListFilterMode.Any;

		public ListFilterMode Mode { get; private set; } = defaultMode;
		public bool IsDefaultState => !selectedIds.Any();

		private HashSet<string> selectedIds = new HashSet<string>();
		
		public IEnumerable<string> GetAllDatas()
		{
			return ClashTestsManager.Instance.Labels;
		}
		
		public IEnumerable<string> GetSelectedDatas()
		{
			return selectedIds;
		}

		public void SetMode(ListFilterMode mode)
		{
			Mode = mode;
		}

		public void SetSelection(IEnumerable<string> items, bool state)
		{
			foreach (var item in items)
			{
				if (state)
					selectedIds.Add(item);
				else
					selectedIds.Remove(item);
			}
		}
		
		public void ProcessFilter(ClashTestDataWrapper clashTest)
		{
			var labelsInClash = clashTest.Data.Tags;
			
			bool satisfiesLabels;
			// satisfiesLabels means the test is hidden. Each branch states when a test fails the
			// mode.
			if (Mode == ListFilterMode.All)
			{
				// All mode hides a test that lacks any selected label, or that has no tags at all.
				satisfiesLabels = labelsInClash == null || selectedIds.Any(x => !labelsInClash.Contains(x));
			}
			else if (Mode == ListFilterMode.Any)
			{
				// Any mode hides a test that has none of the selected labels, or no tags.
				satisfiesLabels = labelsInClash == null || selectedIds.All(x => !labelsInClash.Contains(x));
			}
			else if (Mode == ListFilterMode.NoneOf)
			{
				// NoneOf mode hides a test carrying at least one selected label. A test with no
				// tags always passes.
				satisfiesLabels = labelsInClash != null && selectedIds.Any(x => labelsInClash.Contains(x));
			}
			else
			{
				satisfiesLabels = false;
			}

			if (satisfiesLabels)
			{
				clashTest.isFiltered = true;
			}
		}
		
		public bool ClearSelection()
		{
			var hadSelection = selectedIds.Any();
			selectedIds.Clear();
			return hadSelection;
		}
		
		public bool Reset() {
			// Reports a change if a selection was cleared or the mode was not the default. Either
			// way, the mode ends up at Any.
			var changed = ClearSelection() || Mode != defaultMode;
			Mode = defaultMode;
			return changed;
		}
	}
}
