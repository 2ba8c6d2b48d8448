/*
 * Extension helpers that convert a DateTime into a time zone, drop sub-second precision, step
 * forward one week, and find a system time zone whose base offset lies a given distance from
 * another's.
 */
using System;
using System.Linq;

namespace ralveto.Utility
{
    public static class DateTimeHelper
    {
        public static DateTime WithTimeZone(this DateTime dateTime, TimeZoneInfo timeZone)
        {
            // A null zone leaves the value unchanged. ConvertTime treats an Unspecified kind as
            // local time.
            return timeZone == null
                ? dateTime
                : TimeZoneInfo.ConvertTime(dateTime, timeZone);
        }

        public static DateTime WithTimeZoneFromUtc(this DateTime dateTime, TimeZoneInfo timeZone)
        {
            // Kind is forced to Utc without changing the clock value, so the input is read as UTC
            // whatever its original Kind.
            return timeZone == null
                ? dateTime
                : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc), timeZone);
        }

        public static DateTime TrimMilliseconds(this DateTime dateTime)
        {
            // Integer division drops every tick below a whole second, e.g. 12:00:05.987 becomes
            // 12:00:05. The Kind is kept.
            return new DateTime(dateTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, dateTime.Kind);
        }

        public static TimeZoneInfo NextTimeZone(this TimeZoneInfo timeZoneInfo, int afterHours = 1)
        {
            TimeSpan nextZoneUtcOffset = timeZoneInfo.BaseUtcOffset + TimeSpan.FromHours(afterHours);
            // Compares base offsets only, ignoring daylight saving, and returns the first match in
            // the system list. First throws InvalidOperationException when no system zone has the
            // target offset.
            return TimeZoneInfo.GetSystemTimeZones().First(x => x.BaseUtcOffset == nextZoneUtcOffset);
        }

        public static TimeZoneInfo NextTimeZone(this TimeZoneInfo timeZoneInfo, TimeSpan after)
        {
            TimeSpan nextZoneUtcOffset = timeZoneInfo.BaseUtcOffset + after;
            return TimeZoneInfo.GetSystemTimeZones().First(x => x.BaseUtcOffset == nextZoneUtcOffset);
        }

        public static TimeSpan GetUtcOffsetWithDaylightSaving(this TimeZoneInfo timeZoneInfo, DateTime dateTime)
        {
            // Unlike BaseUtcOffset, this includes any daylight-saving adjustment in effect at
            // dateTime.
            return timeZoneInfo.GetUtcOffset(dateTime);
        }

        public static DateTime NextWeek(this DateTime dateTime) => dateTime + TimeSpan.FromDays(7);
    }
}
