/*
 * Filters issues by custom issue type. The candidate types are the visible custom types plus any
 * type still named by an existing issue, kept unique with CustomTypeComparer. GetDatas sorts these
 * candidates into list entries, and ConvertIds checks ids against the same set. When ConvertIds
 * fills the selection, MatchFilter compares each marker's CustomTypeName with the selected names.
 */
using System.Collections.Generic;
using System.Linq;

namespace issue.filter
{
    public sealed class IssueTypeFilterCore : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<vim.Marker.CustomType?>
    {
        /// <summary>
        /// Names of the selected custom types, compared as plain strings with a marker's
        /// CustomTypeName; only ConvertIds fills it.
        /// </summary>
        private readonly HashSet<string> selected = new HashSet<string>();


        /// <summary>
        /// Recomputed on every call, so a hidden type that an issue still uses stays selectable. A
        /// hidden type that no issue uses drops out, and names GetCustomTypeByName cannot resolve
        /// are skipped.
        /// </summary>
        private static ISet<vim.Marker.CustomType?> CollectVisibleAndAssociatedWithIssueTypes()
        {
            var res = new HashSet<vim.Marker.CustomType?>(CustomTypeComparer.Instance);
            foreach (var type in CustomStatusHelper.GetAllVisibleTypes())
            {
                res.Add(type);
            }
            foreach (var issue in aux.Singleton<Markers2>.Instance.issues)
            {
                var markerType = CustomStatusHelper.GetCustomTypeByName(issue.data.CustomTypeName);
                if (markerType != null)
                {
                    res.Add(markerType);
                }
            }

            return res;
        }


        public IEnumerable<ListFilterData<vim.Marker.CustomType?>> GetDatas()
        {
            var issueTypeSet = CollectVisibleAndAssociatedWithIssueTypes();
            var issueTypes = issueTypeSet.ToList();
            issueTypes.Sort(CustomStatusHelper.CompareCustomTypes);
            var selectedIds = GetFoundIds();
            int n = issueTypes.Count;
            for (int i = 0; i < n; i++)
            {
                var customType = issueTypes[i];
                var id = customType?.Name;
                // The zero-padded index keeps text order equal to the sorted order: index 7
                // becomes "000007" and sorts before index 12, which becomes "000012".
                var data = new ListFilterData<vim.Marker.CustomType?>
                {
                    id = id,
                    orderString = i.ToString("D6"),
                    isSelected = selectedIds.Contains(id),
                    specificData = customType,
                };
                yield return data;
            }
        }

        protected override void ConvertIds(
            HashSet<string> ids,
            bool fillSelectedDataFromIds,
            out HashSet<string> existings,
            out HashSet<string> missings
        )
        {
            existings = new();
            missings = new();
            if (fillSelectedDataFromIds) { selected.Clear(); }

            var customTypes = CollectVisibleAndAssociatedWithIssueTypes();
            foreach (string id in ids)
            {
                var type = CustomStatusHelper.GetCustomTypeByName(id);
                // An id counts as existing only when its name resolves and that type is in the
                // current candidate set. Anything else, including the name of a hidden type no
                // issue uses, is reported missing.
                if (type != null && customTypes.Contains(type))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds) { selected.Add(id); }
                }
                else
                {
                    missings.Add(id);
                }
            }
        }

        public override bool MatchFilter(vim.Marker data)
        {
            // Every marker passes while the custom status check returns false or nothing is
            // selected. Otherwise OR mode keeps markers whose type name is selected, and every
            // other mode keeps those whose name is not.
            if (!HelperV5.HasEvvirelPlusCustomStatuses()) return true;
            if (selected.Count == 0) return true;
            var contains = selected.Contains(data.CustomTypeName);
            return filterMode == IssueFilterMode.OR && contains
                   || filterMode != IssueFilterMode.OR && !contains;
        }
    }
}
