/*
 * Supplies a marker's creation time, converted from unspecified UTC to local time, or null when
 * IsDeadlineNone rejects that value.
 */
using System;
using aux;
using vim;

namespace issue.filter.date
{
    public class CreatedDateCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if (MarkersHelperShared.IsDeadlineNone(marker.Created))
            {
                return null;
            }

            return TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(marker.Created).ToLocalTime();
        }
    }
}
