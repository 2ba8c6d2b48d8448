/*
 * Filters markers by Procore RFI status. The constructor maps each status enum value to a string
 * id. GetDatas turns that map into list entries and marks the ones in GetFoundIds as selected.
 * ConvertIds checks incoming ids against the map and, when asked, rebuilds the selected status
 * set. MatchFilter then tests a marker's status against that set in OR or NOT mode.
 */
using System.Collections.Generic;

namespace issue.filter.procore
{

    public class ProcoreRFIStatusCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        private HashSet<ProcoreStatus.RFI> selected = new();
        /// <summary>
        /// Keys are the enum's integer value written in decimal, so a member with value 3 is keyed
        /// "3"; the same string serves as the entry's sort key.
        /// </summary>
        private Dictionary<string, ProcoreStatus.RFI> statusIdToEnum;

        public ProcoreRFIStatusCoreFilter()
        {
            statusIdToEnum = new Dictionary<string, ProcoreStatus.RFI>();
            foreach (var status in System.Enum.GetValues(typeof(ProcoreStatus.RFI)))
            {
                statusIdToEnum[ConvertToId((ProcoreStatus.RFI)status)] = (ProcoreStatus.RFI)status;
            }
        }

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var selectedIds = GetFoundIds();
            foreach (var status in statusIdToEnum)
            {
                var localizationKey = status.Value.GetCaption();

                yield return new ListFilterData<LocalizableData>
                {
                    id = status.Key,
                    isSelected = selectedIds.Contains(status.Key),
                    orderString = status.Key,
                    specificData = new LocalizableData {caption = localizationKey, shouldLocalize = true}
                };
            }
        }

        /// <summary>
        /// Ids not in the map go to missings. The selected set is replaced only when
        /// fillSelectedDataFromIds is true; otherwise the call just classifies the ids.
        /// </summary>
        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();

            if (fillSelectedDataFromIds)
                selected.Clear();

            foreach (var id in ids)
            {
                if (statusIdToEnum.TryGetValue(id, out var foundValue))
                {
                    existings.Add(id);

                    if (fillSelectedDataFromIds)
                        selected.Add(foundValue);
                }
                else
                    missings.Add(id);
            }
        }

        public override bool MatchFilter(vim.Marker data)
        {
            // With no status selected, every marker passes in either mode.
            if (selected.Count == 0)
                return true;

            var procoreStatus = ProcoreHelper.GetProcoreStatus(data);

            // A marker with no Procore status fails here, even in NOT mode.
            if (procoreStatus == null || !procoreStatus.Value.HasValue)
                return false;

            var matchedSelected = selected.Contains(procoreStatus.Value.Value);

            // Modes other than OR and NOT return false. In NOT mode a marker passes only when its
            // status is outside the selection.
            return filterMode == IssueFilterMode.OR & matchedSelected 
                || filterMode == IssueFilterMode.NOT && !matchedSelected;
        }

        private static string ConvertToId(ProcoreStatus.RFI statusType) => ((int)statusType).ToString();
    }
}
