/*
 * Converts the scheduler's flag enums for weekdays, weeks and months to and from .NET values, and
 * picks upcoming allowed days. The private arrays list each single flag in calendar order. The
 * flag-to-list conversions filter them with HasFlag, so results come out Sunday-first or
 * January-first however the flags were combined. The single-value conversions throw
 * ArgumentOutOfRangeException for anything that is not exactly one listed member, so a combined
 * flag must first be split with a list method.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Scheduler.Proto;

namespace Scheduler.Library.Tasks.Extensions
{
    /// <summary>
    ///     Extension to create task scheduler
    /// </summary>
    public static class TaskSchedulerExtensions
    {
        /// <summary>
        ///     All days of the week.
        /// </summary>
        public static readonly DaysOfTheWeek[] EachDay = new[] { DaysOfTheWeek.Sunday, DaysOfTheWeek.Monday, DaysOfTheWeek.Tuesday, DaysOfTheWeek.Wednesday, DaysOfTheWeek.Thursday, DaysOfTheWeek.Friday, DaysOfTheWeek.Saturday };

        /// <summary>
        ///     All weeks of the month.
        /// </summary>
        private static readonly WhichWeek[] EachWeek = { WhichWeek.FirstWeek, WhichWeek.SecondWeek, WhichWeek.ThirdWeek, WhichWeek.FourthWeek, WhichWeek.LastWeek };

        /// <summary>
        ///     All months of the year.
        /// </summary>
        private static readonly MonthsOfTheYear[] EachMonth =
        {
            MonthsOfTheYear.January,
            MonthsOfTheYear.February,
            MonthsOfTheYear.March,
            MonthsOfTheYear.April,
            MonthsOfTheYear.May,
            MonthsOfTheYear.June,
            MonthsOfTheYear.July,
            MonthsOfTheYear.August,
            MonthsOfTheYear.September,
            MonthsOfTheYear.October,
            MonthsOfTheYear.November,
            MonthsOfTheYear.December
        };

        /// <summary>
        /// Only a single-day value maps; a combined value such as Monday|Tuesday matches no arm and
        /// throws.
        /// </summary>
        private static DayOfWeek ToDayOfWeek(this DaysOfTheWeek @enum)
        {
            return @enum switch
            {
                DaysOfTheWeek.Sunday => DayOfWeek.Sunday,
                DaysOfTheWeek.Monday => DayOfWeek.Monday,
                DaysOfTheWeek.Tuesday => DayOfWeek.Tuesday,
                DaysOfTheWeek.Wednesday => DayOfWeek.Wednesday,
                DaysOfTheWeek.Thursday => DayOfWeek.Thursday,
                DaysOfTheWeek.Friday => DayOfWeek.Friday,
                DaysOfTheWeek.Saturday => DayOfWeek.Saturday,
                _ => throw new ArgumentOutOfRangeException(nameof(@enum), @enum, "Convert only specifc enum entries with this method")
            };
        }

        public static DaysOfTheWeek ToDaysOfTheWeek(this DayOfWeek @enum)
        {
            return @enum switch
            {
                DayOfWeek.Sunday => DaysOfTheWeek.Sunday,
                DayOfWeek.Monday => DaysOfTheWeek.Monday,
                DayOfWeek.Tuesday => DaysOfTheWeek.Tuesday,
                DayOfWeek.Wednesday => DaysOfTheWeek.Wednesday,
                DayOfWeek.Thursday => DaysOfTheWeek.Thursday,
                DayOfWeek.Friday => DaysOfTheWeek.Friday,
                DayOfWeek.Saturday => DaysOfTheWeek.Saturday,
                _ => throw new ArgumentOutOfRangeException(nameof(@enum), @enum, "Convert only specifc enum entries with this method")
            };
        }

        private static int ToMonthNumber(this MonthsOfTheYear @enum)
        {
            return @enum switch
            {
                MonthsOfTheYear.January => 1,
                MonthsOfTheYear.February => 2,
                MonthsOfTheYear.March => 3,
                MonthsOfTheYear.April => 4,
                MonthsOfTheYear.May => 5,
                MonthsOfTheYear.June => 6,
                MonthsOfTheYear.July => 7,
                MonthsOfTheYear.August => 8,
                MonthsOfTheYear.September => 9,
                MonthsOfTheYear.October => 10,
                MonthsOfTheYear.November => 11,
                MonthsOfTheYear.December => 12,
                _ => throw new ArgumentOutOfRangeException(nameof(@enum), @enum, "Convert only specifc enum entries with this method")
            };
        }

        /// <summary>
        ///     Converts <paramref name="flags" /> to list of used flags.
        /// </summary>
        /// <param name="flags">An instance of the flags enumeration. Example "Sunday, Monday, Tuesday"</param>
        /// <returns>List of all used flag subfields on flags field.</returns>
        public static IReadOnlyList<DayOfWeek> ToDaysOfWeek(this DaysOfTheWeek flags)
        {
            // Example: Tuesday|Sunday gives [Sunday, Tuesday], because the order follows EachDay,
            // not the order the flags were set in.
            return EachDay.Where(d => flags.HasFlag(d))
                    .Select(d => d.ToDayOfWeek())
                    .ToList();
        }

        public static DaysOfTheWeek ToDaysOfTheWeek(this IEnumerable<DayOfWeek> list)
        {
            // An empty list gives Never; duplicates collapse because OR-ing the same bit twice
            // changes nothing.
            return list.Aggregate(DaysOfTheWeek.Never, (aggregate, day) => aggregate | day.ToDaysOfTheWeek());
        }

        /// <summary>
        /// Returns since when it is allowed. Otherwise it scans EachDay for the first allowed day
        /// with a greater enum value, and wraps to the first allowed smaller value when there is
        /// none. If the values rise from Sunday to Saturday, flags Monday|Thursday give Thursday
        /// for since Tuesday and Monday for since Friday.
        /// </summary>
        public static DaysOfTheWeek GetNextDayOfWeek(this DaysOfTheWeek flags, DaysOfTheWeek since)
        {
            if (flags == DaysOfTheWeek.Never)
            {
                throw new ArgumentOutOfRangeException(nameof(flags), flags, "Cannot get next day of week from empty value");
            }

            if (flags.HasFlag(since))
            {
                return since;
            }

            var next = EachDay.FirstOrDefault(d => d > since && flags.HasFlag(d));

            if (next != DaysOfTheWeek.Never)
            {
                return next;
            }

            return EachDay.FirstOrDefault(d => d < since && flags.HasFlag(d));
        }

        /// <summary>
        /// The sequence never ends for a non-empty mask, so callers must bound it, for example with
        /// First or Take. It starts at midnight of since's own date, which is included when
        /// allowed. From a Wednesday 14:30 with Monday|Wednesday, it yields that Wednesday 00:00,
        /// then the next Monday, then the following Wednesday. An empty mask yields Constants.Never
        /// once.
        /// </summary>
        public static IEnumerable<DateTime> NextDays(this DateTime since, DaysOfTheWeek allowedDays)
        {
            if (allowedDays == DaysOfTheWeek.Never)
            {
                yield return Constants.Never;
                yield break;
            }

            var nextDay = since.Date;

            while (true)
            {
                if (allowedDays.HasFlag(nextDay.DayOfWeek.ToDaysOfTheWeek()))
                {
                    yield return nextDay;
                }

                nextDay += TimeSpan.FromDays(1);
            }
        }

        /// <summary>
        ///     Converts <paramref name="flags" /> to list of used flags.
        /// </summary>
        /// <param name="flags">An instance of the flags enumeration. Example "FirstWeek, SecondWeek, ThirdWeek"</param>
        /// <returns>List of all used flag subfields on flags field.</returns>
        public static List<WhichWeek> ToList(this WhichWeek flags)
        {
            // Returns the selected weeks in EachWeek order, with LastWeek after FourthWeek.
            return EachWeek.Where(w => flags.HasFlag(w)).ToList();
        }

        /// <summary>
        ///     Converts <paramref name="flags" /> to list of used flags.
        /// </summary>
        /// <param name="flags">An instance of the flags enumeration. Example "January, February, March, June"</param>
        /// <returns>List of all used flag subfields on flags field.</returns>
        public static List<int> ToMonthsNumbers(this MonthsOfTheYear flags)
        {
            // Example: June|January|March gives [1, 3, 6].
            return EachMonth.Where(w => flags.HasFlag(w))
                    .Select(d => d.ToMonthNumber())
                    .ToList();
        }

        /// <summary>
        /// Drops the seconds and all sub-second ticks. The result's Kind is Unspecified because
        /// this constructor takes no kind, even when d was Utc or Local.
        /// </summary>
        public static DateTime TrimSeconds(this DateTime d)
        {
            return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
        }
    }
}
