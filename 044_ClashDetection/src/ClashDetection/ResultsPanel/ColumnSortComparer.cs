/*
 * Orders clash rows for the results table by the column that CurrentType names. Compare looks up
 * the comparer delegate for that header type and runs it. GetComparerByType maps each header to
 * one private method; an unmapped type yields null, and Compare then returns 0. Sorting by Level
 * reads a level-to-order dictionary, which SetLevelOrderDict must supply before such a sort runs.
 * Several comparers put the b value first, either to sort in descending order or to place true
 * flags ahead of false ones.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class ColumnSortComparer : IComparer<ClashBase>
    {
        /// <summary>
        /// Sort rank used only by StatusComparer: the declaration order here is the order of the
        /// Status column, so None sorts first and Issue_Loading last.
        /// </summary>
        private enum ClashStatus
        {
            None,
            NotReviewed,
            OnHold,
            Reviewed,
            Approved,
            Issue_Deleted,
            Issue_Loaded,
            Issue_Loading
        }

        /// <summary>
        /// Column whose comparer Compare applies.
        /// </summary>
        public eHeaderType CurrentType;
        public DefaultClashSortComparer DefaultSortComparer = new DefaultClashSortComparer();

        /// <summary>
        /// Maps a level caption to its sort position. LevelComparer reads it without a null check,
        /// so SetLevelOrderDict has to be called before a Level sort.
        /// </summary>
        private Dictionary<string, int> levelOrderDict;
        
        public ColumnSortComparer()
        {
            // Resolves every header type below Count once, so a type with no case in
            // GetComparerByType is logged as an error when the comparer is built rather than at
            // the first sort.
            for (int i = 0; i < (int)eHeaderType.Count; ++i)
            {
                var type = (eHeaderType)i;
                GetComparerByType(type);
            }
        }

        public void SetLevelOrderDict(Dictionary<string, int> dict)
        {
            levelOrderDict = dict;
        }

        public int Compare(ClashBase a, ClashBase b)
        {
            var comparer = GetComparerByType(CurrentType);
            var _ = IsNullOrEmptyGroup(a);
            _ = IsNullOrEmptyGroup(b);
            
            int result = 0;
            // A null comparer, for an unknown header, leaves result at 0 and makes every pair
            // equal.
            if (comparer != null)
            {
                result = comparer(a, b);
            }

            return result;
        }

        /// <summary>
        /// Maps a column to its comparer; ApprovedAt and ApprovedBy are served by the IgnoredAt and
        /// IgnoredBy methods.
        /// </summary>
        private Func<ClashBase, ClashBase, int> GetComparerByType(eHeaderType type)
        {
            switch (type)
            {
                case eHeaderType.Clashes: return ClashesComparer;
                case eHeaderType.Clashing: return ClashingComparer;
                case eHeaderType.New: return NewComparer;
                case eHeaderType.Status: return StatusComparer;
                case eHeaderType.ApprovedAt: return IgnoredAtComparer;
                case eHeaderType.ApprovedBy: return IgnoredByComparer;
                case eHeaderType.Priority: return PriorityComparer;
                case eHeaderType.Stamp: return StampComparer;
                case eHeaderType.FoundAt: return FoundAtComparer;
                case eHeaderType.Number: return NumberComparer;
                case eHeaderType.Group: return GroupComparer;
                case eHeaderType.Level: return LevelComparer;
                case eHeaderType.Room: return RoomComparer;
                case eHeaderType.Zone: return ZoneComparer;
                case eHeaderType.Space: return SpaceComparer;
                case eHeaderType.Area: return AreaComparer;
                case eHeaderType.Grid: return GridComparer;
                case eHeaderType.Viewpoint: return ViewpointColumnComparer;
                case eHeaderType.Assignee: return AssigneeColumnComparer;
                case eHeaderType.Deadline: return DeadlineComparer;
                default:
                    Debug.LogError($"Can't get comparer for header type {type}");
                    break;
            }

            return null;
        }

        /// <summary>
        /// True for a null row, or for a group row with no children.
        /// </summary>
        private bool IsNullOrEmptyGroup(ClashBase presenter)
        {
            if (presenter == null)
            {
                return true;
            }

            if (presenter.IsGroup)
            {
                var children = presenter.Children;
                return children == null || children.Count == 0;
            }

            return false;
        }

        private int DeadlineComparer(ClashBase a, ClashBase b)
        {
            // A missing marker or deadline counts as DateTime.MaxValue, so rows without a deadline
            // sort after all dated rows.
            var valueA = a.TargetMarker?.Deadline ?? DateTime.MaxValue;
            var valueB = b.TargetMarker?.Deadline ?? DateTime.MaxValue;
            return valueA.CompareTo(valueB);
        }

        private int AssigneeColumnComparer(ClashBase a, ClashBase b)
        {
            var assigneeA = a.TargetMarker?.Assigned;
            var assigneeB = b.TargetMarker?.Assigned;

            var valueA = MarkersHelperShared.GetUserName(assigneeA);
            var valueB = MarkersHelperShared.GetUserName(assigneeB);
            // The arguments are swapped, so assignee names sort in reverse natural order.
            return NaturalOrderComparer.Instance.Compare(valueB, valueA);
        }
        
        private int ViewpointColumnComparer(ClashBase a, ClashBase b)
        {
            // A row counts as having a viewpoint only when it has a user-defined view and also
            // both a box and a camera.
            bool aHasPlacement = a.ClashBaseData.IsUserDefinedView && a.ClashBaseData.Box != null && a.ClashBaseData.Camera != null;
            bool bHasPlacement = b.ClashBaseData.IsUserDefinedView && b.ClashBaseData.Box != null && b.ClashBaseData.Camera != null;
            
            // Comparing b to a puts rows with a viewpoint first: if a has one and b does not,
            // false.CompareTo(true) gives -1.
            return bHasPlacement.CompareTo(aHasPlacement);
        }

        private int LevelComparer(ClashBase a, ClashBase b)
        {

            // Without an ordered list, the single LevelCaption is compared as a one-item list.
            var levelsA = a.OrderedLevels ?? new List<string> { a.LevelCaption };
            var levelsB = b.OrderedLevels ?? new List<string> { b.LevelCaption };
            int maxPasses = Mathf.Max( levelsA.Count, levelsB.Count );
            int result = 0;

            for(int i = 0; i < maxPasses; ++i)
            {
                // A missing or empty level keeps int.MinValue and sorts before any real level; a
                // level not in the dictionary gets int.MaxValue and sorts after known ones. For
                // example, [L1] vs [L1, L2] tie at index 0, then MinValue vs the order of L2 puts
                // the shorter list first.
                int orderA = int.MinValue, orderB = int.MinValue;
                if(!IsOutOfRangeOrNullOrEmpty(levelsA, i))
                {
                    orderA = levelOrderDict.TryGetValue(levelsA[ i ], out var value) ? value : int.MaxValue;
                }
                if(!IsOutOfRangeOrNullOrEmpty(levelsB, i))
                {
                    orderB = levelOrderDict.TryGetValue(levelsB[ i ], out var value) ? value : int.MaxValue;
                }
                result = orderA.CompareTo(orderB);
                // Two unknown levels, both at int.MaxValue, are ordered by caption instead. Both
                // lists have an index i here, since only a present, non-empty entry can reach
                // int.MaxValue.
                if(result == 0 && orderA == int.MaxValue)
                {
                    result = NaturalOrderComparer.Instance.Compare(levelsA[ i ], levelsB[i]);
                }
                if(result != 0)
                {
                    break;
                }
            }

            return result;
        }
        /// <summary>
        /// Room, Zone, Area and Space follow the level pattern but compare captions only, with no
        /// order dictionary.
        /// </summary>
        private int RoomComparer(ClashBase a, ClashBase b)
        {
            var levelsA = a.OrderedRooms ?? new List<string> { a.RoomCaption };
            var levelsB = b.OrderedRooms ?? new List<string> { b.RoomCaption };;
            return CompareByStrings(levelsA, levelsB);
        }
        private int ZoneComparer(ClashBase a, ClashBase b)
        {
            var levelsA = a.OrderedZones ?? new List<string> { a.ZoneCaption };
            var levelsB = b.OrderedZones ?? new List<string> { b.ZoneCaption };;
            return CompareByStrings(levelsA, levelsB);
        }
        private int AreaComparer(ClashBase a, ClashBase b)
        {
            var levelsA = a.OrderedAreas ?? new List<string> { a.AreaCaption };
            var levelsB = b.OrderedAreas ?? new List<string> { b.AreaCaption };;
            return CompareByStrings(levelsA, levelsB);
        }
        private int SpaceComparer(ClashBase a, ClashBase b)
        {
            var levelsA = a.OrderedSpaces ?? new List<string> { a.SpaceCaption };
            var levelsB = b.OrderedSpaces ?? new List<string> { b.SpaceCaption };;
            return CompareByStrings(levelsA, levelsB);
        }
        
        /// <summary>
        /// Compares two caption lists item by item in natural order. A position past the end of the
        /// shorter list is read as an empty string, and the first non-zero result wins.
        /// </summary>
        private int CompareByStrings(List<string> a, List<string> b)
        {
            int result = 0;
            int maxPasses = Mathf.Max(a.Count, b.Count);
            for(int i = 0; i < maxPasses; ++i)
            {
                var itemA = a.Count > i ? a[i] : string.Empty;
                var itemB = b.Count > i ? b[i] : string.Empty;
                result = NaturalOrderComparer.Instance.Compare(itemA, itemB);
                if(result != 0)
                {
                    break;
                }
            }
            return result;
        }

        private int GridComparer(ClashBase a, ClashBase b)
        {
            var gridsA = a.OrderedGrids;
            var gridsB = b.OrderedGrids;
            // A null grid list counts as having zero entries.
            int maxPasses = Mathf.Max(gridsA?.Count ?? 0, gridsB?.Count ?? 0);
            int result = 0;
            
            for (int i = 0; i < maxPasses; ++i)
            {
                var aCanExtract = gridsA != null && gridsA.Count > i;
                var bCanExtract = gridsB != null && gridsB.Count > i;
                // At a position that only one row has, the row that has run out gets false and
                // sorts first. For one grid pair vs two, false.CompareTo(true) gives -1 at index
                // 1.
                result = aCanExtract.CompareTo(bCanExtract);
                if (result == 0 && aCanExtract)
                {
                    // Reached only when both rows have a pair at index i.
                    result = GridComparer(gridsA[i], gridsB[i]);
                }
                if (result != 0)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Orders grid pairs by ItemA, then by ItemB when ItemA ties, both in natural order.
        /// </summary>
        public static int GridComparer(SGridPair gridA, SGridPair gridB)
        {
            var result = NaturalOrderComparer.Instance.Compare(gridA.ItemA, gridB.ItemA);
            if (result == 0)
            {
                result = NaturalOrderComparer.Instance.Compare(gridA.ItemB, gridB.ItemB);
            }
            return result;
        }

        private int GroupComparer(ClashBase a, ClashBase b)
        {
            // Groups sort before single clashes, and among groups the manual ones come first; two
            // non-groups tie.
            int result = b.IsGroup.CompareTo(a.IsGroup);
            if (result == 0 && b.IsGroup)
            {
                result = b.IsManual.CompareTo(a.IsManual);
            }
            return result;
        }

        private int NumberComparer(ClashBase a, ClashBase b)
        {
            return a.Number.CompareTo(b.Number);
        }

        private int ClashesComparer(ClashBase a, ClashBase b)
        {
            // Descending, so rows with more clashes come first.
            return b.Count.CompareTo(a.Count);
        }

        private int ClashingComparer(ClashBase a, ClashBase b)
        {
            // Ascending by ClashingState, then the higher ClashesCount first.
            int result = a.ClashingState.CompareTo(b.ClashingState);
            if (result == 0)
            {
                result = b.ClashesCount.CompareTo(a.ClashesCount);
            }
            return result;
        }

        private int NewComparer(ClashBase a, ClashBase b)
        {
            // New rows come first; among new rows, the larger IsNewCount comes first.
            int result = b.IsNew.CompareTo(a.IsNew);
            if (result == 0 && b.IsNew)
            {
                result = b.IsNewCount.CompareTo(a.IsNewCount);
            }
            return result;
        }

        private int StatusComparer(ClashBase a, ClashBase b)
        {
            // Converts a row to its ClashStatus rank. An empty group is None, a Created marker
            // maps by its review status, and other marker states map to the Issue_ ranks; anything
            // unmatched stays None.
            ClashStatus GetValue(ClashBase target)
            {
                ClashStatus value = ClashStatus.None;

                if (target.IsGroup)
                {
                    var children = target.Children;
                    if (children == null || children.Count == 0)
                    {
                        value = ClashStatus.None;
                        return value;
                    }
                }

                if (target.MarkerState == eMarkerState.Created)
                {
                    switch (target.ReviewStatus)
                    {
                        case eReviewStatus.NotReviewed: value = ClashStatus.NotReviewed; break;
                        case eReviewStatus.Reviewed: value = ClashStatus.Reviewed; break;
                        case eReviewStatus.Approved: value = ClashStatus.Approved; break;
                        case eReviewStatus.OnHold: value = ClashStatus.OnHold; break;
                    }
                }
                else
                {
                    if (target.MarkerState == eMarkerState.Deleted)
                    {
                        value = ClashStatus.Issue_Deleted;
                    }
                    else if (target.MarkerState == eMarkerState.Loaded)
                    {
                        value = ClashStatus.Issue_Loaded;
                    }
                    else if (target.MarkerState == eMarkerState.Loading)
                    {
                        value = ClashStatus.Issue_Loading;
                    }
                }

                return value;
            }

            ClashStatus valueA = default;
            valueA = GetValue(a);
            ClashStatus valueB = GetValue(b);

            var result = valueA.CompareTo(valueB);
            // Two loaded issues tie on rank, so they are ordered by marker Status and then by
            // marker Id.
            if (result == 0 && valueA == ClashStatus.Issue_Loaded)
            {
                TypeHelperShared.LogTask("REV-21195");
                result = a.TargetMarker.Status.CompareTo(b.TargetMarker.Status);
                if (result == 0)
                {
                    result = a.TargetMarker.Id.CompareTo(b.TargetMarker.Id);
                }
            }

            return result;
        }

        private int IgnoredAtComparer(ClashBase a, ClashBase b)
        {
            // Ascending by approval time.
            return a.ApprovedAt.CompareTo(b.ApprovedAt);
        }

        private int FoundAtComparer(ClashBase a, ClashBase b)
        {
            int result = 0;
            
            result = a.FoundAtValueState.CompareTo(b.FoundAtValueState);
            // Only two single values compare FoundAt; other equal states count as equal.
            if (result == 0 && a.FoundAtValueState == eHasValue.HasValue)
            {
                result = a.FoundAt.CompareTo(b.FoundAt);  
            }
            
            return result;
        }

        private int IgnoredByComparer(ClashBase a, ClashBase b)
        {
            int result = 0;
            // Non-empty names sort ahead of empty ones; two non-empty names compare in natural
            // order.
            if (a.ApprovedBy != b.ApprovedBy)
            {
                if (string.IsNullOrEmpty(a.ApprovedBy))
                {
                    result = 1;
                }
                else if (string.IsNullOrEmpty(b.ApprovedBy))
                {
                    result = -1;
                }
                else
                {
                    result = NaturalOrderComparer.Instance.Compare(a.ApprovedBy, b.ApprovedBy);
                }
            }
            return result;
        }

        private int PriorityComparer(ClashBase a, ClashBase b)
        {
            // Rows with a loaded issue come first, and two such rows are then ordered with the
            // higher marker Priority first.
            int result = CompareByHasIssue(a, b);
            if (result == 0 && HasIssue(a))
            {
                result = b.TargetMarker.Priority.CompareTo(a.TargetMarker.Priority);
            }
            return result;
        }

        private int StampComparer(ClashBase a, ClashBase b)
        {
            // A row without a marker compares as an empty stamp.
            var valueA = a.TargetMarker?.StampAbbr ?? string.Empty;
            var valueB = b.TargetMarker?.StampAbbr ?? string.Empty;
            return NaturalOrderComparer.Instance.Compare(valueA, valueB);
        }

        private int CompareByHasIssue(ClashBase a, ClashBase b)
        {
            var aHasIssue = HasIssue(a);
            var bHasIssue = HasIssue(b);
            return bHasIssue.CompareTo(aHasIssue);
        }
        
        private bool HasIssue(ClashBase target)
        {
            // Only the Loaded marker state counts as having an issue, both for the priority
            // grouping and for its tie-break.
            return target.MarkerState == eMarkerState.Loaded;
        }
        
        /// <summary>
        /// True when index is past the end of the list, or when the entry there is null or empty.
        /// </summary>
        internal static bool IsOutOfRangeOrNullOrEmpty(List<string> list, int index)
        {
            if (list.Count <= index)
            {
                return true;
            }
            else
            {
                return string.IsNullOrEmpty(list[index]);
            }
        }
    }
}
