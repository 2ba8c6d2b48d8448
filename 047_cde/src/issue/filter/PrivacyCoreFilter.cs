/*
 * Filters issues by visibility, with two fixed choices: public (VisibilityEnum.All) and private
 * (VisibilityEnum.Watchers). Ids are the enum's integer as text, and ConvertIds maps them back
 * through idToEnum into the selected set. GetDatas reports that set as each entry's checked state,
 * and MatchFilter compares it with each marker's Visibility.
 */
using System.Collections.Generic;
using aux;
using vim;
using static vim.Marker;

namespace issue.filter
{
    public class PrivacyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
    {
        private readonly HashSet<VisibilityEnum> selected = new();

        /// <summary>
        /// Only these two values are recognised, so an id for any other VisibilityEnum value ends
        /// up in missings.
        /// </summary>
        private Dictionary<string, VisibilityEnum> idToEnum =
            new()
            {
                [ConvertToId(VisibilityEnum.All)] = VisibilityEnum.All,
                [ConvertToId(VisibilityEnum.Watchers)] = VisibilityEnum.Watchers,
            };

        public IEnumerable<ListFilterData<string>> GetDatas()
        {
            // The checked state comes from the selected set itself rather than from GetFoundIds,
            // so it shows what the last filling ConvertIds call kept. The id also serves as the
            // sort key.
            string pubId = ConvertToId(VisibilityEnum.All);
            yield return new ListFilterData<string>
            {
                id = pubId,
                orderString = pubId,
                isSelected = selected.Contains(VisibilityEnum.All),
                specificData = UserText.Public,
            };

            string privateId = ConvertToId(VisibilityEnum.Watchers);
            yield return new ListFilterData<string>
            {
                id = privateId,
                orderString = privateId,
                isSelected = selected.Contains(VisibilityEnum.Watchers),
                specificData = UserText.Private,
            };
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

            foreach (string id in ids)
            {
                if (idToEnum.TryGetValue(id, out var visibility))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds) { selected.Add(visibility); }
                }
                else
                {
                    missings.Add(id);
                }
            }
        }

        public override bool MatchFilter(Marker data)
        {
            // With no selection everything passes. OR mode keeps markers with a selected
            // visibility, and any other mode keeps the rest.
            if (selected.Count == 0) return true;
            var contains = selected.Contains(data.Visibility);
            return filterMode == IssueFilterMode.OR && contains
                   || filterMode != IssueFilterMode.OR && !contains;
        }

        public static string ConvertToId(VisibilityEnum visibility)
            => ((int)visibility).ToString();
    }
}
