using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace SharedGui.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The black out dates with no date excluded: every day before today (the schedule editors' start value)
        /// </summary>
        public static IList<CalendarDateRange> GetBlackoutDates() => GetBlackoutDates(default(DateTime));

        /// <summary>
        /// Calculates the black out dates according to the exclusion date
        /// </summary>
        /// <param name="exclusion">The date to be excluded from the calendar</param>
        public static IList<CalendarDateRange> GetBlackoutDates(this DateTime exclusion)
        {
            // We will not show any past dates
            if (exclusion == default || exclusion == DateTime.Today)
                return new List<CalendarDateRange> { new CalendarDateRange(DateTime.MinValue, DateTime.Today.AddDays(-1)) };

            // There is no difference between the exclusion day and the calendar picker day, we dont need to refresh the blackoutDates
            if (DateTime.Today - exclusion == TimeSpan.FromDays(1))
                return new List<CalendarDateRange> { new CalendarDateRange(DateTime.MinValue, exclusion.AddDays(-1)) };

            // If the exclusion day is bigger than the today's date then we discard it, we only need past dates
            if (exclusion >= DateTime.Today)
                return new List<CalendarDateRange> { new CalendarDateRange(DateTime.MinValue, DateTime.Today.AddDays(-1)) };

            // Blocks every day before today except the exclusion day itself. Example: today the
            // 10th and exclusion the 5th give MinValue to the 4th and the 6th to the 9th.
            return new List<CalendarDateRange>
                   {
                       new CalendarDateRange(DateTime.MinValue, exclusion.AddDays(-1)),
                       new CalendarDateRange(exclusion.AddDays(1), DateTime.Today.AddDays(-1))
                   };
        }
    }
}
