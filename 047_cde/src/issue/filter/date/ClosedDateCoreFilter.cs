/*
 * Supplies a marker's status time, converted from unspecified UTC to local time, but only for
 * closed markers. Open markers, or a status time that IsDeadlineNone rejects, yield null.
 */
using System;
using aux;
using vim;

namespace issue.filter.date
{
    public class ClosedDateCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            TypeHelperShared.LogTask("REV-21195");
            
            if (marker.Status != vim.Marker.StatusEnum.Closed || MarkersHelperShared.IsDeadlineNone(marker.t_Status)) 
                return null;   
            
            return TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(marker.t_Status).ToLocalTime();
        }
    }
}
