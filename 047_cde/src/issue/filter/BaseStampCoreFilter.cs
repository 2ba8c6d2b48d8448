/*
 * Base for filters that match stamp markers against ids a subclass reads from the current project.
 * ConvertIds refills currentProjectIds through FillProjectIds on every call and keeps the
 * requested ids found there in selectedIds. MatchFilter compares each of those with the id that
 * GetIdFromMarker reads from the marker.
 */
using aux;
using System.Collections.Generic;
using vim;

namespace issue.filter
{
    public abstract class BaseStampCoreFilter : BaseCoreFilter
    {
        protected static Stamps StampsRef => LSingleton<Stamps>.Instance;
        private HashSet<string> currentProjectIds = new HashSet<string>();

        private HashSet<string> selectedIds;

        protected BaseStampCoreFilter() { }

        protected abstract string GetIdFromMarker(Marker marker);
        protected abstract void FillProjectIds(ref HashSet<string> projectIds);

        protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            currentProjectIds.Clear();
            FillProjectIds(ref currentProjectIds);
            foreach (var id in idsSet)
            {
                if (currentProjectIds.Contains(id))
                {
                    existings.Add(id);
                    continue;
                }
                missings.Add(id);
            }

            if (fillSelectedDataFromIds)
            {
                // Null rather than empty when none of the requested ids exist, which makes
                // MatchFilter keep every marker.
                selectedIds = existings.Count == 0 ? null : new HashSet<string>(existings);
            }
        }

        public override bool MatchFilter(Marker marker)
        {
            if (selectedIds == null) { return true; }
            // While the filter is active, markers that are not stamps are rejected, in NOT mode as
            // well.
            if (StampsHelperShared.IsStamp(marker) == false) { return false; }

            string currentStampId = GetIdFromMarker(marker);
            bool isMatched = filterMode switch
            {
                IssueFilterMode.OR => selectedIds.Contains(currentStampId),
                IssueFilterMode.NOT => !selectedIds.Contains(currentStampId),
                _ => true,
            };
            return isMatched;
        }
    }
}
