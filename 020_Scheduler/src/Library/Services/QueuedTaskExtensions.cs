/*
 * Decides whether a queued run should be skipped by matching its scheduled time exactly against
 * the task's skip conditions, and reports who set the matching skip.
 */
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;

namespace Scheduler.Library.Services
{
    public static class QueuedTaskExtensions
    {
        public static bool ShouldBeSkipped(this UpcomingTask upcomingTask, out string skipAuthor)
        {
            // Unsupported skip conditions count as no skip; otherwise the first condition whose
            // SkipDateTime equals ScheduledTime wins, and a non-match returns false with an empty
            // author.
            var skip = SchedulerTaskHelpers.IsUnsupported(upcomingTask.Task.SkipConditions)
                ? null
                : upcomingTask.Task.SkipConditions.Cast<SkipConditionsView>().Conditions.FirstOrDefault(
                    e => e.SkipDateTime == upcomingTask.ScheduledTime);

            if (skip != null)
            {
                skipAuthor = skip.Author;
                return true;
            }

            skipAuthor = string.Empty;
            return false;
        }
    }
}
