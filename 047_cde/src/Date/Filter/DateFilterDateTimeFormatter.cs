/*
 * Formats dates for the filter UI: display text uses the localization culture with a fixed day,
 * abbreviated month and year pattern, and input text uses the thread culture's short date pattern.
 */
using System;
using Localization;

namespace Date.Filter
{
    public static class DateFilterDateTimeFormatter
    {
        public static string ToFilterViewDateString(this DateTime dt) {
            var culture = LocalizationImpl.Instance.CurrentCulture;
            // The "/" in the custom pattern is replaced by the culture's date separator.
            return dt.ToString("dd/MMM/yyyy", culture);
        }

        public static string ToFilterInputDateString(this DateTime dt) {
            var dateTimeFormatInfo = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
            return dt.ToString(dateTimeFormatInfo.ShortDatePattern);
        }
    }
}
