/*
 * Formats times as 12-hour strings followed by a resource-supplied AM or PM marker.
 */
using System;
using PellaTia;

namespace BribeRo;

public static class DateTimeExtensions
{
    public static string AmPm(this DateTime dateTime)
    {
        // Hours 0 to 11 give AM, so 11:59 is AM and 12:00 is PM.
        if (dateTime.Hour <= 11)
            return Resources.Scheduler_AM;
        else
            return Resources.Scheduler_PM;
    }

    public static string ToShortTimeStringEvvirel(this DateTime dateTime)
    {
        return $"{dateTime:hh:mm} {dateTime.AmPm()}";
    }

    public static string ToFullDateTimeStringEvvirel(this DateTime dateTime)
    {
        return $"{dateTime:MMM dd, hh:mm} {dateTime.AmPm()}";
    }
}
