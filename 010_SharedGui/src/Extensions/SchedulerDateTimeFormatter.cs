/*
 * Builds date and time format strings from a culture's short patterns for scheduler display.
 * GetDatePatternNoYear strips the year from the short date pattern. SchedulerDateTimeFormat joins
 * either that pattern or the full date pattern with the short time pattern. NoYearWithComma puts
 * the two together for the current culture.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using PellaTia;

namespace SharedGui.Extensions
{
    public static class SchedulerDateTimeFormatter
    {
        public static string GetDatePatternNoYear(this DateTimeFormatInfo dateTimeFormatInfo)
        {
            var formattedDate = dateTimeFormatInfo.ShortDatePattern;

            // The start check uses the full separator but the end check uses a trimmed one, since
            // a pattern can end on the separator without its trailing space; these flags let
            // separators lost along with the year be put back.
            var startsWithDateSeparator = formattedDate.StartsWith(dateTimeFormatInfo.DateSeparator);
            var dateSeparatorWithoutWhiteSpace = dateTimeFormatInfo.DateSeparator.TrimEnd();
            var endsWithDateSeparator = formattedDate.EndsWith(dateSeparatorWithoutWhiteSpace);

            // The class matches y or a bar, so each run of those is removed together with the
            // non-m, non-d characters around it; for M/d/yyyy the match is /yyyy, leaving M/d, and
            // yyyy-MM-dd leaves MM-dd.
            var partially = Regex.Replace(formattedDate, @"[^md]*[yyyy|yy][^md]*", "", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            if (startsWithDateSeparator && !partially.StartsWith(dateTimeFormatInfo.DateSeparator))
                partially = $"{dateTimeFormatInfo.DateSeparator}{partially}";

            if (endsWithDateSeparator && !partially.EndsWith(dateSeparatorWithoutWhiteSpace))
                partially += dateSeparatorWithoutWhiteSpace;

            // Drops trailing spaces left over from a separator.
            return partially.TrimEnd();
        }

        /// <summary>
        /// Formats the time value with the specified formatter.
        /// </summary>
        /// <param name="dateTime">The date and time value to format.</param>
        public static string Format(this DateTime dateTime, ICustomFormatter? formatter)
        {
            // Without a formatter, the culture's general pattern is used, which gives the short
            // date and the long time.
            return formatter == null
                       ? dateTime.ToString(CultureInfo.CurrentCulture.DateTimeFormat)
                       : formatter.Format(null, dateTime, CultureInfo.CurrentCulture.DateTimeFormat);
        }

        /// <summary>
        /// Represents a CustomFormatter with no year and ComaSeparated based on the current culture info
        /// </summary>
        public static ICustomFormatter NoYearWithComma => CultureInfo.CurrentCulture.NoYearWithCommaFormatter();

        /// <summary>
        /// Represents a CustomFormatter with no year and ComaSeparated based on the sent culture info
        /// </summary>
        /// <param name="cultureInfo">The use to build up the formatter</param>
        public static ICustomFormatter NoYearWithCommaFormatter(this CultureInfo cultureInfo)
        {
            return new SchedulerDateTimeFormat(cultureInfo.DateTimeFormat)
                   {
                       CommaSeparated = true,
                       IncludeYear = false
                   };
        }
    }

    public class SchedulerDateTimeFormat : ICustomFormatter
    {
        public SchedulerDateTimeFormat(DateTimeFormatInfo dateTimeFormatInfo)
        {
            DateTimeFormatInfo = dateTimeFormatInfo;
        }

        public bool IncludeYear { get; init; }

        public bool CommaSeparated { get; init; }

        public DateTimeFormatInfo DateTimeFormatInfo { get; }

        public string Format(string? format, object? arg, IFormatProvider? formatProvider)
        {
            if (arg is not DateTime time)
                return string.Format(format ?? "", arg);

            var datePattern = IncludeYear
                                  ? DateTimeFormatInfo.ShortDatePattern
                                  : DateTimeFormatInfo.GetDatePatternNoYear();

            var timePattern = DateTimeFormatInfo.ShortTimePattern;

            // The Resources.Comma text is inserted into the pattern itself, so it passes through
            // ToString as part of the custom format.
            var formattedDateWithTime = CommaSeparated
                                            ? datePattern + Resources.Comma + timePattern
                                            : datePattern + " " + timePattern;

            return time.ToString(formattedDateWithTime, DateTimeFormatInfo);
        }
    }
}
