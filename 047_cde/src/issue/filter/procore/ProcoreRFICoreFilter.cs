/*
 * Sorts markers into two buckets, Procore RFI or not connected, and matches them against the
 * chosen buckets. ConvertIds splits incoming ids into supported and unsupported ones and can
 * rebuild the selection. MatchFilter reads that selection together with the inherited filter mode.
 * GetDatas builds the two list entries and marks one selected when its id is among the found ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace issue.filter.procore
{
    public sealed class ProcoreRFICoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>, IFilterDataProvider
    {
        public enum Type
        {
            RFI,
            NotConnected
        }

        /// <summary>
        /// Buckets taken from the last ConvertIds call that filled the selection; empty means every
        /// marker matches.
        /// </summary>
        private HashSet<Type> currentSelection = new HashSet<Type>();

        private const string rfiId = "RFI";
        private const string rfiCaption = "RFI";
        private const string notConnectedId = "Not connected";

        public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>() { { rfiId, Type.RFI }, { notConnectedId, Type.NotConnected } };
        /// <summary>
        /// Must stay below idToEnum, because static initializers run in textual order and the map
        /// has to exist first.
        /// </summary>
        public static readonly HashSet<string> supportedIds = new HashSet<string>(idToEnum.Keys);

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            // GetData calls GetFoundIds once per entry, so each enumeration calls it twice.
            yield return GetData(rfiId, rfiCaption, 1);
            yield return GetData(notConnectedId, aux.UserText.NotConnected, 2);
        }
        private ListFilterData<LocalizableData> GetData(string id, string caption, int order) 
        {
            var foundIds = GetFoundIds();
            return new()
            {
                id = id,
                isSelected = foundIds.Contains(id),
                orderString = order.ToString(),
                specificData = new()
                {
                    caption = caption,
                    shouldLocalize = true
                }
            };
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            foreach (var id in ids)
            {
                if (supportedIds.Contains(id))
                {
                    existings.Add(id);
                }
                else
                {
                    missings.Add(id);
                }
            }

            // Without the flag, only the split is reported and the current selection is left as it
            // was.
            if (fillSelectedDataFromIds)
            {
                currentSelection.Clear();
                foreach (var existingId in existings)
                {
                    if(idToEnum.TryGetValue(existingId, out var enumValue))
                    {
                        currentSelection.Add(enumValue);
                    }
                }
            }
        }

        public override bool MatchFilter(Marker data)
        {
            if(currentSelection.Count == 0)
            {
                return true;
            }
            // Each marker falls into exactly one of the two buckets.
            var toMatch = ProcoreHelper.IsProcoreRFI(data) ? Type.RFI : Type.NotConnected;
            var found = currentSelection.Contains(toMatch);

            // Example: selection {RFI}, mode NOT, a non-RFI marker: NotConnected is not in the
            // selection, so the marker matches; any mode other than OR or NOT yields false.
            var result =
                (filterMode == IssueFilterMode.OR & found) ||
                (filterMode == IssueFilterMode.NOT & !found);
            return result;
        }
    }
}
