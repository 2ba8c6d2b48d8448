/*
 * Converts between integer Unix timestamps and date values in seconds, milliseconds or
 * microseconds, using the range checks and microsecond helpers from DateTimeOffsetExtensions. When
 * the unit is unspecified, it is guessed from the size of the number. Also finds the Monday that
 * starts a date's week.
 */
using System;

public static class DateTimeExtensions
{

    public static DateTimeOffset GetDateTimeOffset(this long timestamp, TimestampFormat format)
    {
        switch (format)
        {
            case TimestampFormat.Seconds:
                return DateTimeOffset.FromUnixTimeSeconds(timestamp);
            case TimestampFormat.Milliseconds:
                return DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
            case TimestampFormat.Microseconds:
                return DateTimeOffsetExtensions.FromUnixTimeMicroseconds(timestamp);
            case TimestampFormat.Unspecified:
                // The smallest fitting unit wins. 1_700_000_000 lies inside the seconds range, so
                // it is read as seconds. 1_700_000_000_000 exceeds the seconds maximum but fits
                // the millisecond range, so it is read as milliseconds. A small millisecond value
                // such as 5000 is therefore still read as 5000 seconds.
                if (timestamp.IsInSecondsLimits())
                {
                    return DateTimeOffset.FromUnixTimeSeconds(timestamp);
                }
                else if (timestamp.IsInMillisecondsLimits())
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
                }
                else
                {
                    return DateTimeOffsetExtensions.FromUnixTimeMicroseconds(timestamp);
                }
            default:
                // Reached only for enum values outside the four named cases.
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Takes DateTime in UTC and converts it to integer TimeStamp
    /// </summary>
    public static long ToTimestamp(this DateTime utcTime, TimestampFormat format)
    {
        // The DateTimeOffset constructor gives a Utc-kind value offset zero and treats any other
        // kind as local time, which is why the input must really be UTC. Unspecified is not
        // accepted here and throws.
        switch (format)
        {
            case TimestampFormat.Seconds:
                return new DateTimeOffset(utcTime).ToUnixTimeSeconds();
            case TimestampFormat.Milliseconds:
                return new DateTimeOffset(utcTime).ToUnixTimeMilliseconds();
            case TimestampFormat.Microseconds:
                return new DateTimeOffset(utcTime).ToUnixTimeMicroseconds();
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Drops the time of day and steps back one day at a time until Monday. A Sunday goes back six
    /// days, and a Monday returns itself at midnight.
    /// </summary>
    public static DateTime GetStartOfWeek(this DateTime day)
    {
        var start = day.Date;
        for (; start.DayOfWeek != DayOfWeek.Monday; start = start.AddDays(-1))
        {
        }

        return start;
    }
}
