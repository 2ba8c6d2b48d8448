/*
 * Formats a TimeSpan as concatenated localized parts for days, hours, minutes and optionally
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scheduler.Library.Extensions;

public static class TimeSpanExtensions
{
    public static string ConvertToString(this TimeSpan timeSpan, bool showSeconds = false)
    {
        var identityParts = new List<string>();

        if (timeSpan.Days > 0)
        {
            identityParts.Add(string.Format(PellaTia.Resources.Scheduler_TimeFormatForDuration_Days, timeSpan.Days));
        }

        // Once a larger unit is shown, every smaller one follows even at zero: 1 day and 5 minutes
        // yields days, hours (0) and minutes parts.
        if (timeSpan.Hours > 0 || identityParts.Any())
        {
            identityParts.Add(string.Format(PellaTia.Resources.Scheduler_TimeFormatForDuration_Hours, timeSpan.Hours));
        }

        if (timeSpan.Minutes > 0 || identityParts.Any())
        {
            identityParts.Add(string.Format(PellaTia.Resources.Scheduler_TimeFormatForDuration_Minutes, timeSpan.Minutes));
        }

        if (showSeconds)
        {
            if (timeSpan.Seconds > 0 || identityParts.Any())
            {
                identityParts.Add(string.Format(PellaTia.Resources.Scheduler_TimeFormatForDuration_Seconds, timeSpan.Seconds));
            }
        }

        // A zero span, or one under a minute without showSeconds, yields an empty string.
        return string.Join(string.Empty, identityParts).Trim();
    }
}
