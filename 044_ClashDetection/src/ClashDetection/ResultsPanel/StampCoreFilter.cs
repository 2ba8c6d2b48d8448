/*
 * Stamp filter whose candidates are the known stamp types plus the abbreviations tracked as
 * missing, with selection kept by abbreviation. ProcessFilter hides every clash whose target
 * marker is not a stamp, in every mode. Stamp clashes are kept or hidden by whether their
 * abbreviation is selected. The constructor builds the candidate list once, and RefreshAllStamps
 * rebuilds it on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using services;

namespace ClashDetection.ResultsPanel
{
	
	
	public class StampCoreFilter : IListCoreFilter<StampCoreFilterData>, ISimpleCoreFilter
	{
		// =======================================================================================

		private const ListFilterMode defaultMode = ListFilterMode.Any;


		public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;

		/// <summary>
		/// Default means there is no actual filtering happening by this filter
		/// </summary>
		public bool IsDefaultState => !selectedAbbrs.Any();



		// --------------------------------------------------
		
		private Stamps stampsController = LSingleton<Stamps>.Instance;
		/// <summary>
		/// Both singletons are read by field initializers, which run before the constructor body,
		/// so RefreshAllStamps can use them there.
		/// </summary>
		private MissingStampTracker missingStampTracker = LSingleton<MissingStampTracker>.Instance;
		/// <summary>
		/// Rebuilt in place by RefreshAllStamps and returned directly by GetAllDatas.
		/// </summary>
		private List<StampCoreFilterData> allStamps = new List<StampCoreFilterData>();
		/// <summary>
		/// Keying the selection by abbreviation lets it survive RefreshAllStamps replacing the data
		/// objects.
		/// </summary>
		private HashSet<string> selectedAbbrs = new HashSet<string>();



		// =======================================================================================

		public StampCoreFilter()
		{
			RefreshAllStamps();
		}
		
		
		// =======================================================================================
		// IFilter methods
		// =======================================================================================

		public IEnumerable<StampCoreFilterData> GetAllDatas()
		{
			return allStamps;
		}

		public IEnumerable<StampCoreFilterData> GetSelectedDatas()
		{
			// Derived from the current candidates, so a selected abbreviation with no matching
			// candidate is not returned here, though it still counts in ProcessFilter.
			return allStamps.Where(x => selectedAbbrs.Contains(x.abbr));
		}

		public void SetMode(ListFilterMode mode)
		{
			Mode = mode;
		}

		public void SetSelection(IEnumerable<StampCoreFilterData> items, bool state)
		{
			foreach (var item in items)
			{
				if (state)
					selectedAbbrs.Add(item.abbr);
				else
					selectedAbbrs.Remove(item.abbr);
			}
		}

		public void ProcessFilter(IClashData clashData)
		{
			bool needToFilter;
			
			if (clashData.TargetMarker == null || !StampsHelperShared.IsStamp(clashData.TargetMarker))
			{
				// this filter not apply for clashes that is not responsible for subject source_abbr
				needToFilter = true;
			}
			else
			{
				string stampAbbr = clashData.TargetMarker.StampAbbr;
				// Membership is by exact abbreviation string.
				bool isSelected = selectedAbbrs.Contains(stampAbbr);
				// Any hides stamps outside the selection and NoneOf hides those inside it; any
				// other mode keeps stamp clashes. An empty selection in Any mode therefore hides
				// every clash.
				if (Mode == ListFilterMode.Any)
				{
					needToFilter = !isSelected;
				}
				else if (Mode == ListFilterMode.NoneOf)
				{
					needToFilter = isSelected;
				}
				else
				{
					needToFilter = false;
				}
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

		

		public void RefreshAllStamps()
		{
			// The list is cleared first, so repeated calls do not accumulate entries.
			allStamps.Clear();
			
			
			List<StampType> stamps = stampsController.GetStamps();
			HashSet<string> stampAbbrs = missingStampTracker.Abbrs;

			foreach (var stampType in stamps)
			{
				var data = StampCoreFilterData.CreateFromType(stampType);
				allStamps.Add(data);
			}
			
			// Missing abbreviations are appended after the known types, and nothing here removes
			// an abbreviation found in both sources.
			foreach (var stampAbbr in stampAbbrs)
			{
				var data = StampCoreFilterData.CreateMissing(stampAbbr);
				allStamps.Add(data);
			}
		}

		
		// --------------------------------------------------

		public bool ClearSelection()
		{
			// Reports whether the clear changed anything.
			var isDirty = selectedAbbrs.Any();
			selectedAbbrs.Clear();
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
