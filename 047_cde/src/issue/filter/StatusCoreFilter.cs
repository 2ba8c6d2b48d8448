/*
 * Filters markers by custom status name. ConvertIds sorts the requested ids into existing and
 * missing, counting a status as existing when it is an active status or when some loaded issue
 * carries it, and can rebuild the selection from the existing ones. MatchFilter then tests each
 * marker's status against that selection. GetDatas lists one row per filter status in helper order
 * and marks the rows whose ids GetFoundIds returns as selected.
 */
using System.Collections.Generic;
using aux;
using vim;

namespace issue.filter
{
    public sealed class StatusCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<Marker.CustomStatus?>
    {
        public IEnumerable<ListFilterData<Marker.CustomStatus?>> GetDatas()
        {
            IReadOnlyList<string> ids = CustomStatusHelper.GetCustomStatusIdsForFilters();
            var finds = GetFoundIds();
            for (int i = 0; i < ids.Count; i++)
            {
                string id = ids[i];
                var status = CustomStatusHelper.GetStatusByName(id);
                var listFilterData = new ListFilterData<Marker.CustomStatus?>
                {
                    id = id,
                    orderString = i.ToString("D6"),
                    isSelected = finds.Contains(id),
                    specificData = status,
                };
                yield return listFilterData;
            }
        }

        /// <summary>
        /// Holds the status names MatchFilter tests against, and only ConvertIds fills it, when
        /// fillSelectedDataFromIds is true.
        /// </summary>
        private readonly HashSet<string> selected = new HashSet<string>();

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            ISet<string> getIssueStatuses()
            {
                var issues = Markers2.Instance.issues;
                var statuses = new HashSet<string>();
                foreach (var i in issues)
                {
                    statuses.Add(i.data.CustomStatusName);
                }

                return statuses;
            }

            existings = new HashSet<string>();
            missings = new HashSet<string>();
            // Without fill, the ids are only sorted into the two sets and the current selection
            // stays as it was.
            if (fillSelectedDataFromIds)
            {
                selected.Clear();
            }

            ISet<string> allExisting = CustomStatusHelper.GetAllActiveStatusNames();
            ISet<string> issueStatuses = getIssueStatuses();
            foreach (var id in ids)
            {
                bool issueHasStatus = issueStatuses.Contains(id);
                // A status that is no longer active still counts as existing while any issue uses
                // it, so a saved selection on it is not reported as missing.
                if (allExisting.Contains(id) || issueHasStatus)
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds)
                    {
                        selected.Add(id);
                    }

                    continue;
                }

                missings.Add(id);
            }

        }

        public override bool MatchFilter(Marker data)
        {
            // With an empty selection, every marker passes.
            if (selected.Count == 0)
            {
                return true;
            }

            var condition = selected.Contains(data.CustomStatusName);
            // Every mode other than OR inverts the test, so those modes keep the markers whose
            // status is outside the selection.
            return filterMode == IssueFilterMode.OR ? condition : !condition;
        }
    }
}
