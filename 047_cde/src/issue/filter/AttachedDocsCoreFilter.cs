/*
 * Filters issue markers by the documents they are attached to, using the document-to-issues map in
 * DocIssuesTracker. The base class calls ConvertIds whenever the requested ids change or Refresh
 * runs. ConvertIds parses each id string and keeps, as CDEId values in selectedIds, those whose
 * documents are tracked now. MatchFilter then tests a marker against those documents through All
 * or Or, and Checker reads the live map on every call. GetDatas lists every tracked document for a
 * picker and marks the ids the base class currently counts as found.
 */
using cde;
using System.Collections.Generic;
using vim;

namespace issue.filter
{
    public sealed class AttachedDocsCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
    {
        /// <summary>
        /// Parsed ids of the selected documents that exist in the tracker; rebuilt only when
        /// ConvertIds runs with fillSelectedDataFromIds set, so a classification-only call leaves
        /// it untouched.
        /// </summary>
        private readonly List<CDEId> selectedIds = new();

        protected override void ConvertIds(HashSet<string> strIds, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            if (fillSelectedDataFromIds)
            {
                selectedIds.Clear();
            }
            var currentIds = DocIssuesTracker.Instance.Doc2Issues.Keys;
            foreach (var s in strIds)
            {
                // A string that does not parse as a CDEId, or parses to a document the tracker no
                // longer holds, falls through to missings.
                CDEId? nullableCDEId = CDEId.Create(s);
                bool matched = false;
                if (nullableCDEId.HasValue)
                {
                    var cdeId = nullableCDEId.Value;
                    if (currentIds.Contains(cdeId))
                    {
                        matched = true;
                        existings.Add(s);
                        if (fillSelectedDataFromIds)
                        {
                            selectedIds.Add(cdeId);
                        }
                    }
                }
                if (matched == false)
                {
                    missings.Add(s);
                }
            }
        }

        public override bool MatchFilter(Marker issue)
        {
            if (selectedIds == null || selectedIds.Count == 0) { return true; }
            bool result = filterMode switch
            {
                IssueFilterMode.AND => All(issue),
                IssueFilterMode.OR => Or(issue),
                IssueFilterMode.NOT => !Or(issue),
                _ => true,
            };
            return result;
        }

        public IEnumerable<ListFilterData<string>> GetDatas()
        {
            var cdeId2DocData = DocIssuesTracker.Instance.Doc2Issues;
            // This local holds the base class's found id strings, not the CDEId list in the field
            // of the same name.
            var selectedIds = GetFoundIds();
            int i = 0;
            // Each '#' is an optional digit placeholder, so with 3 documents the format is "###"
            // and item 2 formats as "2"; a lone "#" covers the empty map.
            var orderPlaceholder = cdeId2DocData.Count == 0 ? "#" : new string('#', cdeId2DocData.Count);
            foreach (var pair in cdeId2DocData)
            {
                var id = pair.Key.strId;
                yield return new ListFilterData<string>() { id = id, orderString = (++i).ToString(orderPlaceholder), isSelected = selectedIds.Contains(id), specificData = pair.Value.cdeFileName };
            }
        }

        private bool All(Marker issue)
        {
            foreach (var id in selectedIds)
            {
                if (Checker(id, issue) == false)
                {
                    return false;
                }
            }
            return true;
        }

        private bool Or(Marker issue)
        {
            foreach (var id in selectedIds)
            {
                if (Checker(id, issue) == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A document removed from the tracker after the last ConvertIds counts as not holding the
        /// marker.
        /// </summary>
        private bool Checker(CDEId id, Marker issue)
        {
            if (DocIssuesTracker.Instance.Doc2Issues.TryGetValue(id, out var hashSet))
            {
                return hashSet.markers.Contains(issue);
            }
            return false;
        }
    }
}
