/*
 * Filters issue markers by where they were created: on a sheet (2D), with a camera (3D), or
 * neither. The three string ids map to Type values through idToEnum. ConvertIds keeps the
 * requested ids that are among them and, when asked, rebuilds currentSelection from them.
 * MatchFilter classifies each marker and checks it against that set, and GetDatas offers the three
 * fixed choices in that order.
 */
using System.Collections.Generic;
using vim;

namespace issue.filter
{
    public sealed class CreatedFromCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        /// <summary>
        /// Empty means no active selection, and MatchFilter then keeps every marker.
        /// </summary>
        private HashSet<Type> currentSelection = new HashSet<Type>();

        public const string by3dId = "3D";
        public const string by3dCaption = "3D";
        public const string by2dId = "2D";
        public const string by2dCaption = "2D";
        public const string byNoneId = "None";
        public const string byNoneCaption = "None";

        public enum Type { e3D, e2D, None }

        public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>()
        {
            { by3dId, Type.e3D },
            { by2dId, Type.e2D },
            { byNoneId, Type.None }
        };
        public static readonly HashSet<string> ids = new HashSet<string>(idToEnum.Keys);

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            yield return GetData(by3dId, by3dCaption, 1, false);
            yield return GetData(by2dId, by2dCaption, 2, false);
            // Only the None caption is marked for localization; the 3D and 2D captions are shown
            // as written.
            yield return GetData(byNoneId, byNoneCaption, 3, true);
        }

        private ListFilterData<LocalizableData> GetData(string id, string caption, int order, bool localize)
        {
            var selectedIds = GetFoundIds();
            return new ListFilterData<LocalizableData>()
            {
                id = id,
                isSelected = selectedIds.Contains(id),
                orderString = order.ToString(),
                specificData = new LocalizableData() { caption = caption, shouldLocalize = localize }
            };
        }

        protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            foreach (var id in idsSet)
            {
                if (ids.Contains(id))
                {
                    existings.Add(id);
                    continue;
                }
                missings.Add(id);
            }

            if (fillSelectedDataFromIds)
            {
                currentSelection.Clear();
                foreach (var existingId in existings)
                {
                    // Always succeeds here, since existings holds only keys of idToEnum.
                    if (idToEnum.TryGetValue(existingId, out var type) == true)
                    {
                        currentSelection.Add(type);
                    }
                }
            }
        }

        public override bool MatchFilter(Marker data)
        {
            if (currentSelection.Count == 0) { return true; }

            Type markerType = Type.None;
            // The sheet check comes first, so a sheet-created marker counts as 2D even if it has a
            // camera; a marker with neither is None.
            if (MarkersHelperShared.IsMarkerCreatedOnSheet(data))
            {
                markerType = Type.e2D;
            }
            else if (data.Camera != null)
            {
                markerType = Type.e3D;
            }
            bool currentIncluded = currentSelection.Contains(markerType);
            // OR keeps markers whose type is selected and NOT keeps the rest; for example, with
            // only 2D selected in NOT mode, a marker with a camera that was not created on a sheet
            // passes.
            return (filterMode == IssueFilterMode.OR && currentIncluded) || (filterMode == IssueFilterMode.NOT && !currentIncluded);
        }
    }
}
