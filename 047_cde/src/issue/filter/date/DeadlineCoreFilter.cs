/*
 * Supplies a marker's deadline, converted from unspecified UTC to local time, or null when
 * IsDeadlineNone rejects it.
 */
using System;
using aux;
using vim;

namespace issue.filter.date
{
    public class DeadlineCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if (MarkersHelperShared.IsDeadlineNone(marker.Deadline))
                return null;
            return TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(marker.Deadline).ToLocalTime();
        }
    }
}
