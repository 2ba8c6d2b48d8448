/*
 * Priority filter that keeps a set of selected priority values and a mode, and hides clashes in
 * ProcessFilter by marking them, together with a group's children, as filtered. It reports the
 * default state whenever the set is empty, whatever the mode. Reset clears both the selection and
 * the mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace ClashDetection.ResultsPanel
{
	
	
	public class PriorityCoreFilter : IListCoreFilter<Marker.PriorityEnum>, ISimpleCoreFilter
	{
		// =======================================================================================

		private const ListFilterMode defaultMode = ListFilterMode.Any;



		// =======================================================================================

		public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;

		/// <summary>
		/// Default means there is no actual filtering happening by this filter
		/// </summary>
		public bool IsDefaultState => !selectedStates.Any();



		// --------------------------------------------------

		private HashSet<Marker.PriorityEnum> selectedStates = new HashSet<Marker.PriorityEnum>();



		// =======================================================================================
		// IFilter methods
		// =======================================================================================

		public IEnumerable<Marker.PriorityEnum> GetAllDatas()
		{
			// Every enum value is offered, whether or not any clash uses it.
			return aux.EnumUtil.GetValues<Marker.PriorityEnum>();
		}

		public IEnumerable<Marker.PriorityEnum> GetSelectedDatas()
		{
			// Returns the live set itself, so later SetSelection calls show through it.
			return selectedStates;
		}

		public void SetMode(ListFilterMode mode)
		{
			Mode = mode;
		}

		public void SetSelection(IEnumerable<Marker.PriorityEnum> items, bool state)
		{
			// A HashSet ignores adding a value that is already present or removing one that is
			// absent.
			foreach (var item in items)
			{
				if (state)
					selectedStates.Add(item);
				else
					selectedStates.Remove(item);
			}
		}

		public void ProcessFilter(IClashData clashData)
		{
			var pr = clashData.TargetMarker?.Priority;
			// A clash without a target marker or priority never counts as selected. It is hidden
			// in Any mode and kept in NoneOf mode.
			bool isSelected = pr != null && selectedStates.Contains(pr.Value);

			bool needToFilter = false;
			// Any hides clashes outside the selection and NoneOf hides those inside it; any other
			// mode hides nothing. An empty selection in Any mode therefore hides every clash.
			if (Mode == ListFilterMode.Any)
			{
				needToFilter = !isSelected;
			}
			else if (Mode == ListFilterMode.NoneOf)
			{
				needToFilter = isSelected;
			}

			if (needToFilter)
			{
				// This only ever sets the flag to true. A hidden group hides all its children,
				// regardless of their own priority.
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
			var isDirty = selectedStates.Any();
			selectedStates.Clear();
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
