/*
 * Orders marker components by their marker data through a chain of keys. The chain is an optional
 * unread-first pass, then a primary key, then a secondary key, and finally creation date
 * descending. Each key is a SubComparer that holds a compare delegate, picked from SortingType by
 * GetCompareMethodBySortingType, and a direction flag. Setting the options rebinds the delegate
 * and the type together. The getters hand the current type and direction back as SortingOption
 * values.
 */
using System;
using System.Collections.Generic;
using aux;
using services;
using static vim.Marker;

namespace issue.sorting
{
    public class MarkerComparerBase : IComparer<MarkerComponent>
    {
        /// <summary>
        /// One sort key; with no Method set it returns 0 and defers to the next key, and a
        /// descending order is made by negating the result.
        /// </summary>
        private class SubComparer : IComparer<vim.Marker>
        {
            public Func<vim.Marker, vim.Marker, int> Method;
            public SortingType Type;
            public bool Ascending;

            public int Compare(vim.Marker m1, vim.Marker m2)
            {
                if (Method == null)
                    return 0;

                int result = Method(m1, m2);
                return Ascending ? result : -result;
            }
        }

        private SubComparer primaryComparer = new SubComparer();
        private SubComparer secondaryComparer = new SubComparer();
        /// <summary>
        /// When true, markers with notifications go before those without, ahead of both configured
        /// keys.
        /// </summary>
        private bool unreadFirst = false;
        private NaturalOrderComparer naturalOrderComparer = new NaturalOrderComparer();
        /// <summary>
        /// DateTime.MinValue is read as an unset date by the last-comment and last-update
        /// comparisons.
        /// </summary>
        private static DateTime defaultDateTime = DateTime.MinValue;

        /// <summary>
        /// Components are compared only through their data field.
        /// </summary>
        public int Compare(MarkerComponent m1, MarkerComponent m2)
        {
            return CompareMarkerDataInternal(m1.data, m2.data);
        }
        
        public void SetUnreadOption(bool value)
        {
            unreadFirst = value;
        }

        public bool IsUnreadFirst()
        {
            return unreadFirst;
        }

        public SortingOption GetPrimarySortingOptions()
        {
            return new SortingOption
            {
                type = primaryComparer.Type,
                isAscending = primaryComparer.Ascending
            };
        }

        public SortingOption GetSecondarySortingOptions()
        {
            return new SortingOption
            {
                type = secondaryComparer.Type,
                isAscending = secondaryComparer.Ascending
            };
        }

        public void SetPrimarySortingOptions(SortingOption option)
        {
            SetPrimarySortingOptions(option.type, option.isAscending);
        }

        public void SetSecondarySortingOptions(SortingOption option)
        {
            SetSecondarySortingOptions(option.type, option.isAscending);
        }
        
        /// <summary>
        /// Type and Method are set together, so GetPrimarySortingOptions reports the key actually
        /// in use.
        /// </summary>
        public void SetPrimarySortingOptions(SortingType type, bool ascending)
        {
            primaryComparer.Type = type;
            primaryComparer.Method = GetCompareMethodBySortingType(type);
            SetPrimarySortingAscending(ascending);
        }

        public void SetSecondarySortingOptions(SortingType type, bool ascending)
        {
            secondaryComparer.Type = type;
            secondaryComparer.Method = GetCompareMethodBySortingType(type);
            SetSecondarySortingAscending(ascending);
        }

        /// <summary>
        /// Changes only the direction; the delegate chosen for the type stays.
        /// </summary>
        public void SetPrimarySortingAscending(bool ascending)
        {
            primaryComparer.Ascending = ascending;
        }

        public void SetSecondarySortingAscending(bool ascending)
        {
            secondaryComparer.Ascending = ascending;
        }

        /// <summary>
        /// Checks only the two configured keys; the unread-first flag is not counted.
        /// </summary>
        public bool HasSortingOfType(SortingType sortingType)
        {
            return primaryComparer.Type == sortingType || secondaryComparer.Type == sortingType;
        }

        /// <summary>
        /// Types with no case here, including any added later, fall back to id order.
        /// </summary>
        private Func<vim.Marker, vim.Marker, int> GetCompareMethodBySortingType(SortingType type)
        {
            switch (type)
            {
                case SortingType.Deadline:
                    return CompareByDeadline;
                case SortingType.Status:
                    return CompareByStatus;
                case SortingType.Priority:
                    return CompareByPriority;
                case SortingType.Assignee:
                    return CompareByAssigne;
                case SortingType.LastCommentDate:
                    return CompareByLastCommentDate;
                case SortingType.LastUpdateDate:
                    return CompareByLastUpdateDate;
                case SortingType.Unread:
                    return CompareByUnread;
                case SortingType.CreationDate:
                    return CompareByCreatedDate;
                case SortingType.Title:
                    return CompareByTitle;
                case SortingType.ClashCount:
                    return CompareByClashCount;
                default:
                    return CompareById;
            }
        }

        /// <summary>
        /// CompareByUnread gets its arguments swapped so markers with notifications come first: if
        /// m1 has one and m2 not, CompareByUnread(m2, m1) is false.CompareTo(true) = -1 and m1
        /// leads. The final tie-break swaps arguments too, giving newest first.
        /// </summary>
        protected int CompareMarkerDataInternal(vim.Marker m1, vim.Marker m2)
        {
            int result = 0;
            if (unreadFirst)
                result = CompareByUnread(m2, m1);

            if (result == 0)
            {
                int firstResult = primaryComparer.Compare(m1, m2);

                if (firstResult == 0)
                {
                    int secondResult = secondaryComparer.Compare(m1, m2);

                    if (secondResult == 0) return CompareByCreatedDate(m2, m1); // There are no differences by sorting options. Will be sorted by created date desc.
                    return secondResult;
                }

                return firstResult;
            }
            return result;
        }

        private int CompareById(vim.Marker m1, vim.Marker m2)
        {
            return m1.Id.CompareTo(m2.Id);
        }

        /// <summary>
        /// Fewer clashes sort first; ties go to the count of selection names, with a missing
        /// selectionNames or Items counted as 0.
        /// </summary>
        private int CompareByClashCount(vim.Marker m1, vim.Marker m2)
        {
            int c1 = m1.GetClashesCount();
            int c2 = m2.GetClashesCount();

            int compareResult = c1.CompareTo(c2);

            if (compareResult != 0)
            {
                // primary sort test done
                return compareResult;
            }

            int ss1 = m1.selectionNames?.Items?.Count ?? 0;
            int ss2 = m2.selectionNames?.Items?.Count ?? 0;

            int compareResult2 = ss1.CompareTo(ss2);

            if (compareResult2 != 0)
            {
                // secondary sort done
                return compareResult2;
            }

            return 0;
        }

        /// <summary>
        /// In plain ascending order, markers without notifications come first, since false orders
        /// before true.
        /// </summary>
        private int CompareByUnread(vim.Marker m1, vim.Marker m2)
        {
            bool hasNotification1 = m1.HasAnyNotification();
            bool hasNotification2 = m2.HasAnyNotification();
            return hasNotification1.CompareTo(hasNotification2);
        }

        /// <summary>
        /// When exactly one of the two Ids is 0, the markers compare by Created. Otherwise they
        /// compare by Id, and by Created only when the Ids are equal. E.g. Ids 5 and 7 give -1
        /// whatever the dates.
        /// </summary>
        private int CompareByCreatedDate(vim.Marker m1, vim.Marker m2)
        {
            bool differLocal = (m1.Id == 0) != (m2.Id == 0);

            if (differLocal)
            {
                return m1.Created.CompareTo(m2.Created);
            }

            int result = CompareById(m1, m2);

            if (result == 0)
            {
                return m1.Created.CompareTo(m2.Created);
            }

            return result;
        }

        /// <summary>
        /// Compares the underlying integer values of Priority.
        /// </summary>
        private int CompareByPriority(vim.Marker m1, vim.Marker m2)
        {
            return ((int) m1.Priority).CompareTo((int) m2.Priority);
        }

        /// <summary>
        /// Status order, including markers with no custom status, is decided by
        /// CustomStatusHelper.CompareCustomStatus.
        /// </summary>
        private int CompareByStatus(vim.Marker m1, vim.Marker m2)
        {
            CustomStatus? status1 = m1.GetCustomStatus();
            CustomStatus? status2 = m2.GetCustomStatus();
            return CustomStatusHelper.CompareCustomStatus(in status1, in status2);
        }
        
        /// <summary>
        /// Users are resolved from Assigned. If both resolve, they order by FullName; if only one
        /// resolves, that one comes first. If neither resolves, the raw Assigned values are
        /// compared, with null placed last. E.g. user1 found and user2 not returns -1.
        /// </summary>
        private int CompareByAssigne(vim.Marker m1, vim.Marker m2)
        {
            var user1 = AccountController.Instance.FindUser(m1.Assigned);
            var user2 = AccountController.Instance.FindUser(m2.Assigned);

            if (user1 == null || user2 == null)
            {
                // Inside this branch, equal means both lookups returned null.
                if (user1 == user2)
                {
                    if (m1.Assigned == null || m2.Assigned == null)
                    {
                        if (m1.Assigned == m2.Assigned)
                            return 0;

                        return m2.Assigned == null ? -1 : 1;
                    }

                    return m1.Assigned.CompareTo(m2.Assigned);
                }

                return user2 == null ? -1 : 1;
            }

            return user1.FullName.CompareTo(user2.FullName);
        }
        
        private int CompareByDeadline(vim.Marker m1, vim.Marker m2)
        {
            // Since false orders before true, markers with a deadline come before those with
            // NONE_DEADLINE in ascending order.
            bool d1None = m1.Deadline == MarkersHelperShared.NONE_DEADLINE;
            bool d2None = m2.Deadline == MarkersHelperShared.NONE_DEADLINE;

            if (d1None != d2None) return d1None.CompareTo(d2None);

            return m1.Deadline.CompareTo(m2.Deadline);
        }
        
        private int CompareByLastCommentDate(vim.Marker m1, vim.Marker m2)
        {
            DateTime m1Time = m1.Commented;
            DateTime m2Time = m2.Commented;

            // Equality is checked first so two unset dates tie; otherwise an unset date sorts
            // first in ascending order.
            if (m1Time == m2Time) return 0;
            if (m1Time == defaultDateTime) return -1;
            if (m2Time == defaultDateTime) return 1;

            return m1Time.CompareTo(m2Time);
        }
        
        /// <summary>
        /// An unset Updated falls back to Created, so never-updated markers sort by their creation
        /// time.
        /// </summary>
        private int CompareByLastUpdateDate(vim.Marker m1, vim.Marker m2)
        {
            DateTime m1Time = m1.Updated;
            
            if (m1Time == defaultDateTime)
            {
                m1Time = m1.Created;
            }

            DateTime m2Time = m2.Updated;
            
            if (m2Time == defaultDateTime)
            {
                m2Time = m2.Created;
            }

            return m1Time.CompareTo(m2Time);
        }

        private int CompareByTitle(vim.Marker m1, vim.Marker m2)
        {
            // Titles go through the one NaturalOrderComparer held by this instance.
            return naturalOrderComparer.Compare(m1.Title, m2.Title);
        }
    }
}
