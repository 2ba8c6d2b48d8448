/*
 * Status filter over aggregate statuses: the built-in statuses, with custom statuses placed right
 * after Approved. It keeps a selected set and a mode. ProcessFilter computes each clash's
 * aggregate status and hides the clash, plus a group's children, according to the mode.
 * GetAllDatas gives every entry a nine-digit ordering key so that text sorting keeps this
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;

namespace ClashDetection.ResultsPanel
{
	
	
	public class StatusCoreFilter : IListCoreFilter<AggregateClashStatus>, ISimpleCoreFilter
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

		private HashSet<AggregateClashStatus> selectedStates = new HashSet<AggregateClashStatus>();



		// =======================================================================================
		// IFilter methods
		// =======================================================================================

		public IEnumerable<AggregateClashStatus> GetAllDatas()
		{
			var builtinStatus = EnumUtil.GetValues<eAggregateStatus>();
			var customStatuses = CustomStatusHelper.GetCustomStatusIdsForFilters();
			// The capacity is only a starting size; done-category custom statuses add two entries
			// each, so the list can grow past it.
			var allStatuses = new List<AggregateClashStatus>(builtinStatus.Count + customStatuses.Count);
			int orderIndex = 0;
			foreach (var s in builtinStatus)
			{
				// D9 pads to nine digits, so keys sort as text in numeric order. Each built-in
				// status also spends one more index at the end of the loop body. If Approved is
				// the third value, the built-ins get 000000000, 000000002 and 000000004. One done
				// custom status then gets 000000005 and 000000006, and the next built-in gets
				// 000000008.
				allStatuses.Add(new AggregateClashStatus(s, $"{orderIndex++:D9}"));
				if (s == eAggregateStatus.Approved)
				{
					// move it to the end of list
					foreach (var customStatus in customStatuses)
					{
						// The category is resolved from the custom status name.
						var isDone = CustomStatusHelper.IsDoneCategory(CustomStatusHelper.GetStatusByName(customStatus));
						if (isDone)
						{
							// filter by idOrNull == true
							allStatuses.Add(new AggregateClashStatus(customStatus, true, $"{orderIndex++:D9}"));
							// filter by idOrNull == false
							allStatuses.Add(new AggregateClashStatus(customStatus, false, $"{orderIndex++:D9}"));
						}
						else
						{
							// filter by idOrNull == null
							allStatuses.Add(new AggregateClashStatus(customStatus, null, $"{orderIndex++:D9}"));
						}
					}
				}
				// This extra step leaves a gap after each built-in status and after the block of
				// custom statuses.
				orderIndex++;
			}
			
			return allStatuses;
		}

		public IEnumerable<AggregateClashStatus> GetSelectedDatas()
		{
			// Returns the live set itself.
			return selectedStates;
		}

		public void SetMode(ListFilterMode mode)
		{
			Mode = mode;
		}

		public void SetSelection(IEnumerable<AggregateClashStatus> items, bool state)
		{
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
			var aggrSt = ClashDetectionDataHelper.GetAggregateStatus(clashData);
			// Membership uses AggregateClashStatus equality, so an entry from GetAllDatas only
			// matches when it equals the value built here.
			bool isSelected = selectedStates.Contains(aggrSt);

			bool needToFilter = false;
			// Any hides statuses outside the selection and NoneOf hides those inside it; any other
			// mode hides nothing. An empty selection in Any mode hides every clash.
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
