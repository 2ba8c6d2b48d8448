/*
 * Extension methods on LoadFullCahceAndGCSettings.CDE that decide whether a stored document is old
 * enough to remove. Each check counts the days from a given timestamp up to the current UTC time
 * and compares the result with a configured limit.
 */
using System;

namespace vim
{
    public static class DbExtensions
    {
        public static bool IsDocsCleaningEnabled(this LoadFullCahceAndGCSettings.CDE cde)
        {
            return cde.EnableRemoveDocsByLastOpeningDate || cde.EnableRemoveDocsByLastSyncDate;
        }

        public static bool IsShouldRemoveDocByLastUsingDate(this LoadFullCahceAndGCSettings.CDE cde, DateTime lastUsedAt)
        {
            // Both checks receive the same timestamp. A document is removed when either check is
            // enabled and its limit is exceeded.
            return cde.IsShouldRemoveDocByLastOpeningDate(lastUsedAt) || cde.IsShouldRemoveDocByLastSyncDate(lastUsedAt);
        }

        public static bool IsShouldRemoveDocByLastOpeningDate(this LoadFullCahceAndGCSettings.CDE cde, DateTime lastOpenedAt)
        {
            if (!cde.EnableRemoveDocsByLastOpeningDate)
                return false;
            // The comparison is strict, so with a limit of 30 an age of 30.5 days returns true and
            // an age of exactly 30 days returns false.
            return (DateTime.UtcNow - lastOpenedAt).TotalDays > cde.RemoveDocsByLastOpeningDateAfterDays;
        }

        public static bool IsShouldRemoveDocByLastSyncDate(this LoadFullCahceAndGCSettings.CDE cde, DateTime lastUpdatedAt)
        {
            if (!cde.EnableRemoveDocsByLastSyncDate)
                return false;
            return (DateTime.UtcNow - lastUpdatedAt).TotalDays > cde.RemoveDocsByLastSyncDateAfterDays;
        }

        public static int AsInt(this LoadFullCahceAndGCSettings.CDE.RemoveBySyncOpenDateEnum removingBy)
        {
            return (int)removingBy;
        }
    }
}
