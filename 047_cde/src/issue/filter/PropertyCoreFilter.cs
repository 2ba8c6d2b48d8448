/*
 * Filters issues by the values of one property kind, set by the PropEnum passed to the
 * constructor. GetDatas lists the values from vim.Marker.api.GetProps and, for the five custom
 * kinds, adds a "Not set" entry. ConvertIds splits ids into that entry's flag and a list of real
 * values. MatchFilter then combines the flag and the list according to the filter mode.
 */
using System.Collections.Generic;
using aux;
using vim;
using static vim.Marker;

namespace issue.filter
{
    public class PropertyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        private const string notSetOptionCaption = "Not set";
        /// <summary>
        /// Id of the "Not set" entry; it stays distinct from real ids only as long as no property
        /// value equals this text.
        /// </summary>
        private const string notSetOptionKey = "___value___not___set___";

        private bool hasNotSetOption =>
            prop == PropEnum.CUSTOM
            || prop == PropEnum.CUSTOM1
            || prop == PropEnum.CUSTOM4
            || prop == PropEnum.CUSTOM3
            || prop == PropEnum.CUSTOM2;

        private bool isNotSetOptionSelected;
        private List<string> selectedProps = new List<string>();
        private PropEnum prop;

        public PropertyCoreFilter(PropEnum prop)
        {
            this.prop = prop;
        }

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var props = vim.Marker.api.GetProps(prop);
            var selectedIds = GetFoundIds();
            // Inside this loop, prop is the value string from the list and hides the field of the
            // same name.
            foreach (var prop in props)
            {
                var propData = new ListFilterData<LocalizableData>
                {
                    id = prop,
                    orderString = prop,
                    isSelected = selectedIds.Contains(prop),
                    specificData = new LocalizableData
                    {
                        caption = prop,
                        shouldLocalize = false,
                    },
                };

                yield return propData;
            }

            if (hasNotSetOption)
            {
                // A single NUL character sorts before any non-empty value under ordinal
                // comparison, which puts this entry first. Unlike the raw values, its caption is
                // marked for localization.
                var propData = new ListFilterData<LocalizableData>
                {
                    id = notSetOptionKey,
                    orderString = ((char)0).ToString(),
                    isSelected = isNotSetOptionSelected,
                    specificData = new LocalizableData
                    {
                        caption = notSetOptionCaption,
                        shouldLocalize = true,
                    },
                };

                yield return propData;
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
            if (fillSelectedDataFromIds)
            {
                selectedProps.Clear();
                isNotSetOptionSelected = false;
            }

            var actualIds = vim.Marker.api.GetProps(prop);
            foreach (string id in ids)
            {
                // The sentinel is accepted only for kinds that offer the option; for any other
                // kind it falls through to the value check like any other id.
                if (hasNotSetOption && id == notSetOptionKey)
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds) { isNotSetOptionSelected = true; }
                }
                else if (actualIds.Contains(id))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds) { selectedProps.Add(id); }
                }
                else
                {
                    missings.Add(id);
                }
            }
        }

        public override bool MatchFilter(Marker data)
        {
            if (!isNotSetOptionSelected && selectedProps.Count == 0)
            {
                return true;
            }

            bool actualMatch;
            // AND: the marker must carry every selected value, and with "Not set" chosen it must
            // also have no value at all.
            if (filterMode == IssueFilterMode.AND)
            {
                actualMatch = data.IsExistAllProps(prop, selectedProps);
                if (isNotSetOptionSelected)
                {
                    actualMatch = actualMatch && !data.IsExistAnyProp(prop);
                }
            }
            else if (filterMode == IssueFilterMode.OR)
            {
                // OR: one selected value is enough, and with "Not set" chosen a marker without any
                // value also passes.
                actualMatch = data.IsExistOneOfProps(prop, selectedProps);
                if (isNotSetOptionSelected)
                {
                    actualMatch = actualMatch || !data.IsExistAnyProp(prop);
                }
            }
            else // NOT
            {
                // NOT: the marker must carry none of the selected values, and with "Not set"
                // chosen it must also have at least one value.
                actualMatch = !data.IsExistOneOfProps(prop, selectedProps);
                if (isNotSetOptionSelected)
                {
                    actualMatch = actualMatch && data.IsExistAnyProp(prop);
                }
            }

            return actualMatch;
        }
    }
}
