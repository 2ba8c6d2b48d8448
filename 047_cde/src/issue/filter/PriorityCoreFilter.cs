/*
 * Filters issues by priority. The constructor maps the id of every PriorityEnum value, which is
 * its integer as text, back to the value. GetDatas lists the priorities from
 * MarkersHelperShared.priorities, ConvertIds turns ids into the selected set, and MatchFilter
 * tests each marker's Priority against that set.
 */
using System.Collections.Generic;
using vim;
using static vim.Marker;

namespace issue.filter
{
    public class PriorityCoreFilter : BaseCoreFilter, IListFilterDataProvider<IssuePriorityData>, IListFilterDataAccessor
    {
        private readonly HashSet<PriorityEnum> selected = new HashSet<PriorityEnum>();
        /// <summary>
        /// Built once in the constructor from all enum values, so ConvertIds accepts exactly the
        /// ids ConvertToId can produce.
        /// </summary>
        private Dictionary<string, PriorityEnum> priorityIdToEnum;

        public PriorityCoreFilter()
        {
            priorityIdToEnum = new();
            foreach (PriorityEnum priority in System.Enum.GetValues(typeof(PriorityEnum)))
            {
                priorityIdToEnum[ConvertToId(priority)] = priority;
            }
        }

        public IEnumerable<ListFilterData<IssuePriorityData>> GetDatas()
        {
            var selectedIds = GetFoundIds();
            foreach (var priorityPair in MarkersHelperShared.priorities)
            {
                var data = priorityPair.Value;
                string id = ConvertToId(data.priority);
                // Subtracting from 9 reverses the order so higher enum values come first: value 2
                // gets "7" and value 4 gets "5", which sorts ahead of it.
                var elementData = new ListFilterData<IssuePriorityData>
                {
                    id = id,
                    orderString = (9 - (int)data.priority).ToString(),
                    isSelected = selectedIds.Contains(id),
                    specificData = data,
                };

                yield return elementData;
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

            foreach (string id in ids)
            {
                if (priorityIdToEnum.TryGetValue(id, out var priority))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds) { selected.Add(priority); }
                }
                else
                {
                    missings.Add(id);
                }
            }
        }

        public override bool MatchFilter(Marker data)
        {
            // With no selection every marker passes. Otherwise OR mode keeps markers whose
            // priority is selected, and NOT mode keeps those whose priority is not.
            if (selected.Count == 0) return true;
            var contains = selected.Contains(data.Priority);
            return filterMode == IssueFilterMode.OR && contains
                   || filterMode == IssueFilterMode.NOT && !contains;
        }

        public string ConvertToId(PriorityEnum priorityType)
            => ((int)priorityType).ToString();
    }
}
