/*
 * Formats a date as short month and day in the current localization culture, and adds the year
 * only when the date is not in the current calendar year.
 */
using System;
using Date;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter {

    public class DateDataFormatter : IDateDataFormatter {

        public string Format(DateTime date) {
            var culture = Localization.LocalizationImpl.Instance.CurrentCulture;
            DateTime curDate = DateTime.Today;
            // The year is compared with today's local date, so a date in the current year shows as
            // "Mar 05", and one from a past year as "Mar 05, 2019".
            if(date.Year == curDate.Year) {
                return date.ToString("MMM dd", culture);
            }
            return date.ToString("MMM dd, yyyy", culture);
        }
    }

}
