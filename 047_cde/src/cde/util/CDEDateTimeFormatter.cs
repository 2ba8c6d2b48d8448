/*
 * Formats a DateTime for CDE display after converting it to local time once.
 */
using System;
using ralveto;
using amazon.lib.CDE;

namespace cde.util
{
    public static class CDEDateTimeFormatter
    {
        public static string ToCDEDateTimeString(this DateTime DT)
        {
            return MarkersHelperShared.GetDateTimeStringNoLocalConvert(DT.ToLocalTime(), true, false, " ");
        }
    }
}
