/*
 * Gives the base date filter each clash's target-marker deadline in local time, or null when the
 * marker is missing or has no deadline.
 */
using System;
using vim;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class DeadlineCoreFilter : BaseDateCoreFilter
    {
        protected override Nullable<DateTime> TryGetDateTime(IClashData clashData)
        {
            var marker = clashData.TargetMarker;
            if (marker == null || MarkersHelperShared.IsDeadlineNone(marker.Deadline))
                return null;

            return TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(marker.Deadline).ToLocalTime();
        }
    }
}
