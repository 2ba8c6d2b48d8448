/*
 * Search-set filter whose selection is a single set condition built by OR-joining the referenced
 * search sets. The selection counts as valid unless one of its condition tokens points at a set
 * whose link is not found or broken.
 */
using System;
using System.Collections.Generic;
using SetToken = ralveto.Project.Props5.Search.Set.Token;
using SetTokenEnum = ralveto.Project.Props5.Search.Set.TokenEnum;
using SetCondition = ralveto.Project.Props5.Search.SetCondition;
using SetResolution = ralveto.Project.Props5.Search.Set.ResolutionEnum;

namespace ClashDetection.ResultsPanel
{
	// =======================================================================================
	
	
	public class SearchSetCoreFilter : BaseSearchConditionCoreFilter<SetCondition>
	{
		protected override IAsyncFilterCache<SetCondition> GetSubCache(AsyncFiltersCache cache)
		{
			return cache.SearchSetFilterCache;
		}

		/// <summary>
		/// Validity is re-evaluated on every read, so link status changes are picked up without
		/// re-selecting.
		/// </summary>
		protected override bool IsValidSelection => CheckCurrentSelectionIsValid();

		
		
		
		// =======================================================================================

		public void RefreshSelection(List<ralveto.Project.Props5.Search.SetRef> setRefs)
		{
			// A null or empty list clears the selection rather than building an empty condition.
			if (setRefs == null || setRefs.Count == 0)
			{
				Selection = null;
				return;
			}
			
			// Each reference becomes its own condition, with a null second argument.
			var conditionList = setRefs.ConvertAll(x => new SetCondition(x, null));
			// OR tokens join the conditions, so the result combines the sets as a union.
			var joinedSetTokens = HelperV5.JoinConditionsByOperation(conditionList, SetTokenEnum.OR);
			Selection = HelperV5.GetSetConditionFromTokens(joinedSetTokens, false, HelperV5.GetDefaultSSetResolutionFilter());
		}
		
		private bool CheckCurrentSelectionIsValid()
		{
			// A null selection counts as valid.
			if (Selection != null)
			{
				foreach (var selToken in Selection.@set.Expression)
				{
					// Only condition tokens are inspected; operator tokens between them are
					// skipped.
					if (selToken.Type == SetTokenEnum.Condition)
					{
						if (selToken.condition is SetCondition setCondition)
						{
							var setRefStatus = vim.Marker.api.SearchSets.GetLinkFoundStatus(setCondition.Ref);
							// Only these two missing-link statuses invalidate the selection; any
							// other status, including other errors, counts as valid.
							switch (setRefStatus)
							{
								case ralveto.Project.Props5.Search.LinkFoundStatusEnum.NotFound:
								case ralveto.Project.Props5.Search.LinkFoundStatusEnum.Broken:
									return false;
							}
						}
					}
				}
			}
			return true;
		}
	}
}
