/*
 * Splits markers into two kinds, clash and regular, by whether a marker has a clash or an rclash
 * reference. ConvertIds accepts only the two known ids and, when asked, turns them into enum
 * values stored in currentSelection, which MatchFilter consults. GetDatas yields a fixed pair of
 * rows, regular first and clash second, each marked selected according to GetFoundIds.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;

namespace issue.filter
{
    public sealed class TypeCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        // ReSharper disable once InconsistentNaming
        public const string byClashesId = "Clash";
        private const string byClashesCaption = "Clash";
        public const string byRegularId = "Regular";
        /// <summary>
        /// Both captions are sent with shouldLocalize set, so each one passes through localization.
        /// </summary>
        private const string byRegularCaption = "IssueTracker.Filters.Type_Nonclash";

        public enum Type
        {
            Regular,
            Clash
        }
        
        /// <summary>
        /// Maps the string ids used in filter data to the enum tested for each marker. The ids set
        /// below is built from this map's keys, so the two start out with the same members.
        /// </summary>
        public readonly static Dictionary<string, Type> idToEnum = new Dictionary<string, Type>
        {
            { byRegularId, Type.Regular   },
            { byClashesId, Type.Clash     },
        };

        /// <summary>
        /// ConvertIds treats exactly these ids as existing and reports any other id as missing.
        /// </summary>
        public readonly static HashSet<string> ids = new HashSet<string>(idToEnum.Keys);

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            yield return GetData(byRegularId, byRegularCaption, 1);
            yield return GetData(byClashesId, byClashesCaption, 2);
        }

        private ListFilterData<LocalizableData> GetData(string id, string caption, int order)
        {
            // GetFoundIds is called once per row, so each row reflects the found ids at the moment
            // that row is produced.
            var selectedIds = GetFoundIds();
            return new ListFilterData<LocalizableData>
            {
                id = id,
                isSelected = selectedIds.Contains(id),
                orderString = order.ToString(),
                specificData = new LocalizableData
                {
                    caption = caption,
                    shouldLocalize = true
                }
            };
        }

        /// <summary>
        /// Holds the kinds MatchFilter accepts, and ConvertIds rebuilds it only when
        /// fillSelectedDataFromIds is true.
        /// </summary>
        private HashSet<Type> currentSelection = new HashSet<Type>();

        protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();

            foreach (var id in idsSet)
            {
                if (ids.Contains(id))
                {
                    existings.Add(id);
                }
                else
                {
                    missings.Add(id);
                }
            }

            if (fillSelectedDataFromIds)
            {
                currentSelection.Clear();
                foreach (var exist in existings)
                {
                    if (idToEnum.TryGetValue(exist, out var filterType))
                    {
                        currentSelection.Add(filterType);
                    }
                }
            }
        }

        public override bool MatchFilter(Marker data)
        {
            // With an empty selection, every marker passes.
            if (currentSelection.Count == 0)
            {
                return true;
            }

            Type ruleType;
            // Either clash reference makes the marker a Clash, and a marker with neither is
            // Regular.
            if (data.clash != null || data.rclash != null)
            {
                ruleType = Type.Clash;
            }
            else
            {
                ruleType = Type.Regular;
            }

            // Only OR is supported. Another mode is logged as an error, but the marker is still
            // matched as in OR mode.
            if (filterMode != IssueFilterMode.OR)
            {
                Debug.LogErrorFormat("Unsupported filterMode in TypeCoreFilter {0}", filterMode);
            }
            
            return currentSelection.Contains(ruleType);
        }
    }
}
