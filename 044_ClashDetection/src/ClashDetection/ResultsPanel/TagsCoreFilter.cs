/*
 * Tag filter that selects tag ids, including a placeholder that stands for untagged clashes, and
 * supports All, Any and NoneOf modes. Candidates are the placeholder followed by every tag from
 * the markers singleton. ProcessFilter compares the selected ids with the clash's own tags and
 * hides the clash, plus a group's children, according to the mode.
 */
using System.Collections.Generic;
using System.Linq;
using aux;

namespace ClashDetection.ResultsPanel
{
	
	
	public class TagsCoreFilter : IListCoreFilter<string>, ISimpleCoreFilter
	{
		// =======================================================================================

		private const ListFilterMode defaultMode = ListFilterMode.Any;

		public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;

		/// <summary>
		/// Default means there is no actual filtering happening by this filter
		/// </summary>
		public bool IsDefaultState => !selectedIds.Any();



		// --------------------------------------------------

		private HashSet<string> selectedIds = new HashSet<string>();



		// =======================================================================================
		// IFilter methods
		// =======================================================================================

		public IEnumerable<string> GetAllDatas()
		{
			// The same literal is repeated in ProcessFilter, and the two must stay identical for
			// untagged clashes to match.
			const string noTagResId = "_No_Tag_Key_";
			yield return noTagResId;

			// This is an iterator, so the tags are read each time the sequence is enumerated, not
			// when GetAllDatas is called.
			var tags = Singleton<Markers2>.Instance.GetTags();
			foreach (var tag in tags)
			{
				yield return tag;
			}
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

		public void ProcessFilter(IClashData clashData)
		{
			// A missing marker, a null tag list or an empty tag list maps to the placeholder.
			var tagIdsInClash = clashData.TargetMarker?.Tags?.ToList() ?? new List<string>();
			if (tagIdsInClash.Count == 0)
				tagIdsInClash.Add("_No_Tag_Key_");

			bool needToFilter;
			// For selection {A, B} and clash tags {A}: All hides the clash because B is missing,
			// Any keeps it because A is present, and NoneOf hides it because A is present. With an
			// empty selection, All keeps everything and Any hides everything.
			if (Mode == ListFilterMode.All)
			{
				needToFilter = selectedIds.Any(x => !tagIdsInClash.Contains(x));
			}
			else if (Mode == ListFilterMode.Any)
			{
				needToFilter = selectedIds.All(x => !tagIdsInClash.Contains(x));
			}
			else if (Mode == ListFilterMode.NoneOf)
			{
				needToFilter = selectedIds.Any(x => tagIdsInClash.Contains(x));
			}
			else
			{
				needToFilter = false;
			}

			if (needToFilter)
			{
				// A hidden group also hides all its children.
				clashData.SetIsFiltered(true);
				if (clashData is IClashGroupData groupData)
				{
					foreach (var cc in groupData.Children)
					{
						cc.SetIsFiltered(true);
					}
				}
			}
		}

		
		// --------------------------------------------------

		public bool ClearSelection()
		{
			// Reports whether the clear changed anything.
			var isDirty = selectedIds.Any();
			selectedIds.Clear();
			return isDirty;
		}

		/// <summary>
		/// Reset state without calling any callback
		/// </summary>
		public bool Reset()
		{
			// ClearSelection sits on the left of ||, so it always runs. The mode comparison only
			// decides the result when the set was already empty.
			var isDirty = ClearSelection() || Mode != ListFilterMode.Any;
			Mode = ListFilterMode.Any;
			return isDirty;
		}
	}
}
