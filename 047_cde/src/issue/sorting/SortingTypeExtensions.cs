/*
 * Maps sorting types to localized captions and default directions. GetCaption picks a fixed
 * localization key for each type and resolves it through UserText. Types without a key, such as
 * Unread, get an empty string without a lookup. GetDefaultAscending gives false for the date,
 * priority, unread and clash count types, and true for status, deadline, assignee and title.
 */
using aux;

namespace issue.sorting
{
    public static class SortingTypeExtensions
    {
        /// <summary>
        /// These strings are localization keys passed to UserText.GetLocalizedString, not the
        /// displayed text.
        /// </summary>
        private const string DateCreatedLocKey = "Date Created";
        private const string PriorityLocKey = "Priority";
        private const string StatusLocKey = "Status";
        private const string DeadlineLocKey = "Deadline";
        private const string AssigneeLocKey = "Assignee";
        private const string LastCommentDateLocKey = "Last Comment Date";
        private const string LastUpdateDateLocKey = "Last Update Date";
        private const string TitleLocKey = "Title";
        private const string ClashCountLocKey = "Clashes count";

        public static string GetCaption(this SortingType sortingType)
        {
            string locKey = sortingType switch
            {
                SortingType.CreationDate => DateCreatedLocKey,
                SortingType.Priority => PriorityLocKey,
                SortingType.LastCommentDate => LastCommentDateLocKey,
                SortingType.LastUpdateDate => LastUpdateDateLocKey,
                SortingType.ClashCount => ClashCountLocKey,
                SortingType.Status => StatusLocKey,
                SortingType.Deadline => DeadlineLocKey,
                SortingType.Assignee => AssigneeLocKey,
                SortingType.Title => TitleLocKey,
                _ => string.Empty,
            };

            // An empty key skips the lookup entirely.
            if (!string.IsNullOrEmpty(locKey))
            {
                return UserText.GetLocalizedString(locKey);
            }

            return string.Empty;
        }

        /// <summary>
        /// Types not listed fall to the default and get false, the same as the explicit descending
        /// group.
        /// </summary>
        public static bool GetDefaultAscending(this SortingType sortingType)
        {
            switch (sortingType)
            {
                case SortingType.CreationDate:
                case SortingType.Priority:
                case SortingType.LastCommentDate:
                case SortingType.LastUpdateDate:
                case SortingType.Unread:
                case SortingType.ClashCount:
                    return false;
                case SortingType.Status:
                case SortingType.Deadline:
                case SortingType.Assignee:
                case SortingType.Title:
                    return true;
                default:
                    return false;
            }
        }
    }
}
