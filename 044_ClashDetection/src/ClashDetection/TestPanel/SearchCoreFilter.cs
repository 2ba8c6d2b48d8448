/*
 * Search-text filter that hides a clash test unless the wildcard pattern matches its name, an
 * assignee's user name, a stamp abbreviation or description, or the caption of a search set on
 * side A or B. Unlike the labels filter, it assigns isFiltered directly, so it can also clear the
 * flag.
 */
using System.Linq;
using UnityEngine;
using ralveto;
using vim;
using static vim.Marker;

namespace ClashDetection.TestPanel
{
	public class SearchCoreFilter : BaseSearchCoreFilter, ISimpleCoreFilter
	{
		public void ProcessFilter(ClashTestDataWrapper clashTest)
		{
			// An empty search string hides nothing. The checks short-circuit, so later and
			// costlier checks run only when earlier ones failed.
			var filtered = !string.IsNullOrEmpty(SearchString)
				&& !CheckMatchesName(clashTest)
				&& !CheckMatchesAssignee(clashTest)
				&& !CheckMatchesStamp(clashTest)
				&& !CheckMatchesSearchSetNames(clashTest);

			clashTest.isFiltered = filtered;
		}
		
		private bool CheckMatchesName(ClashTestDataWrapper clashTest)
		{
			return wildcardRegex.IsMatch(clashTest.Name);
		}

		private bool CheckMatchesAssignee(ClashTestDataWrapper clashTest)
		{
			foreach (var assignee in clashTest.Assignee.GetAllValues()) {
				if (assignee != null && wildcardRegex.IsMatch(MarkersHelperShared.GetUserName(assignee))) {
					return true;
				}
			}
			return false;
		}

		private bool CheckMatchesStamp(ClashTestDataWrapper clashTest) {
			// A multi-value stamp field resolves the captions of each stamp reference. A single
			// value uses the captions already held on the wrapper.
			if (clashTest.StampRef.IsMultiple)
			{
				foreach (var stampRef in clashTest.StampRef.GetAllValues())
				{
					ClashDetection.IssueAutomation.IssueAutomationHelperShared.FindStampAndResolveCaptions(stampRef, out var stampAbr, out var stampDesc);
					if (stampAbr != null && wildcardRegex.IsMatch(stampAbr) || stampDesc != null && wildcardRegex.IsMatch(stampDesc))
						return true;
				}
				return false;
			}
			else
			{
				return clashTest.StampAbr != null && wildcardRegex.IsMatch(clashTest.StampAbr)
					|| clashTest.StampDesc != null && wildcardRegex.IsMatch(clashTest.StampDesc);
			}
		}

		private bool CheckMatchesSearchSetNames(ClashTestDataWrapper clashTest)
		{
			return clashTest.SetsA.Any(x => wildcardRegex.IsMatch(GetSearchSetCaption(x)))
				|| clashTest.SetsB.Any(x => wildcardRegex.IsMatch(GetSearchSetCaption(x)));
		}

		private string GetSearchSetCaption(ralveto.Project.Props5.Search.SetRef setRef)
		{
			// A null reference skips the API lookup. The display name is then resolved from
			// whatever the lookup returned, possibly null.
			var setFromApi = setRef == null ? null : vim.Marker.api.SearchSets.GetLoaded(setRef.GUID);
			return HelperV5.TryGetSearchSetDisplayName(setFromApi, setRef);
		}
	}
}
