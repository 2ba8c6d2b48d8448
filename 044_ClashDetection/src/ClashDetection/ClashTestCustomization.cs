/*
 * Holds the A and B set references of a clash test, either taken as given or resolved from marker
 * search sets through the search-sets API, where sets that resolve to null are skipped.
 */
#nullable enable

using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using vim;

namespace ClashDetection
{
    public struct ClashTestCustomization
    {
        public List<SetRef> SetsA;
        public List<SetRef> SetsB;

        public ClashTestCustomization(List<MarkerSearchSet> setsA, List<MarkerSearchSet> setsB)
        {
            SetsA = new List<SetRef>();
            SetsB = new List<SetRef>();
            FillSetRefsListWithSets(SetsA, setsA);
            FillSetRefsListWithSets(SetsB, setsB);
        }

        /// <summary>
        /// Keeps the caller's list objects rather than copying them, so both sides share later
        /// edits.
        /// </summary>
        public ClashTestCustomization(List<SetRef> setsA, List<SetRef> setsB)
        {
            SetsA = setsA;
            SetsB = setsB;
        }

        private void FillSetRefsListWithSets(List<SetRef> setRefs, List<MarkerSearchSet> sets)
        {
            foreach (MarkerSearchSet set in sets)
            {
                var setRef = Marker.api.SearchSets.GetSetRef(set);
                if (setRef != null)
                    setRefs.Add(setRef);
            }
        }
    }
}
