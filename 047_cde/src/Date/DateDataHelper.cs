/*
 * Maps offset records of the two SDateOffset types to and from DerivativeDateData and builds a
 * readable caption for a relative date. The conversions in both directions map Days, Weeks and
 * Months one to one and send any unlisted unit to Days, so a round trip keeps both the unit and
 * the count. The two reading methods and the two writing methods are copies for the two struct
 * types and should be kept in step.
 */
using Evvirel.Clashes;
using aux;
using UnityEngine;
using Date.Filter.Serialization;
using DateData.Serialization;

namespace Date
{
    public static class DateDataHelper
    {

        public static DerivativeDateData GetDateData(this SDateOffset dateOffset) {
            // The value is cast to int before the range check, so when it lies outside the int
            // range the log shows both the original and the cast result, and the cast result is
            // what the returned data keeps.
            int timeOffset = (int)dateOffset.value;
            if (dateOffset.value > 2147483647 || dateOffset.value < -2147483648) {
                Debug.LogErrorFormat("Date Offset {0} too large, will be truncated to {1}", dateOffset.value, timeOffset);
            }
            // EnumUtil.FromInt gets Days as its second argument; the switch below also falls back
            // to Days for any unit it does not list.
            SDateOffset.Units timeOffsetUnits = EnumUtil.FromInt<SDateOffset.Units>(dateOffset.units, SDateOffset.Units.Days);
            DateDataUnits dateDataUnits;
            switch (timeOffsetUnits)
            {
                case SDateOffset.Units.Days:
                    dateDataUnits = DateDataUnits.Days;
                    break;
                case SDateOffset.Units.Weeks:
                    dateDataUnits = DateDataUnits.Weeks;
                    break;
                case SDateOffset.Units.Months:
                    dateDataUnits = DateDataUnits.Months;
                    break;
                default:
                    dateDataUnits = DateDataUnits.Days;
                    break;
            }
            return new DerivativeDateData(timeOffset, dateDataUnits);
        }

        /// <summary>
        /// Same logic as the overload above, for the vim struct; a change to either should be
        /// mirrored in the other.
        /// </summary>
        public static DerivativeDateData GetDateData(this vim.SDateOffset dateOffset) {
            int timeOffset = (int)dateOffset.value;
            if (dateOffset.value > 2147483647 || dateOffset.value < -2147483648) {
                Debug.LogErrorFormat("Date Offset {0} too large, will be truncated to {1}", dateOffset.value, timeOffset);
            }
            vim.SDateOffset.Units timeOffsetUnits = EnumUtil.FromInt<vim.SDateOffset.Units>(dateOffset.units, vim.SDateOffset.Units.Days);
            DateDataUnits dateDataUnits;
            switch (timeOffsetUnits)
            {
                case vim.SDateOffset.Units.Days:
                    dateDataUnits = DateDataUnits.Days;
                    break;
                case vim.SDateOffset.Units.Weeks:
                    dateDataUnits = DateDataUnits.Weeks;
                    break;
                case vim.SDateOffset.Units.Months:
                    dateDataUnits = DateDataUnits.Months;
                    break;
                default:
                    dateDataUnits = DateDataUnits.Days;
                    break;
            }
            return new DerivativeDateData(timeOffset, dateDataUnits);
        }

        /// <summary>
        /// Reverse of the mappings above; the int count is stored unchanged and the unit is stored
        /// as its int value.
        /// </summary>
        public static SDateOffset GetCDDateOffset(this DerivativeDateData dateData) {
            SDateOffset.Units timeOffsetUnits;
            switch (dateData.TimeOffsetUnits)
            {
                case DateDataUnits.Days:
                    timeOffsetUnits = SDateOffset.Units.Days;
                    break;
                case DateDataUnits.Weeks:
                    timeOffsetUnits = SDateOffset.Units.Weeks;
                    break;
                case DateDataUnits.Months:
                    timeOffsetUnits = SDateOffset.Units.Months;
                    break;
                default:
                    timeOffsetUnits = SDateOffset.Units.Days;
                    break;
            }
            return new SDateOffset {units = (int)timeOffsetUnits, value = dateData.TimeOffset};
        }

        public static vim.SDateOffset GetVimDateOffset(this DerivativeDateData dateData) {
            vim.SDateOffset.Units timeOffsetUnits;
            switch (dateData.TimeOffsetUnits)
            {
                case DateDataUnits.Days:
                    timeOffsetUnits = vim.SDateOffset.Units.Days;
                    break;
                case DateDataUnits.Weeks:
                    timeOffsetUnits = vim.SDateOffset.Units.Weeks;
                    break;
                case DateDataUnits.Months:
                    timeOffsetUnits = vim.SDateOffset.Units.Months;
                    break;
                default:
                    timeOffsetUnits = vim.SDateOffset.Units.Days;
                    break;
            }
            return new vim.SDateOffset {units = (int)timeOffsetUnits, value = dateData.TimeOffset};
        }

        /// <summary>
        /// Zero gives the Today text; otherwise the sign picks the "before" or forward format and
        /// the absolute count fills it, so -3 Weeks uses XWeeksBeforeFormat with 3.
        /// </summary>
        public static string GetCaption(this DerivativeDateData dateData)
        {
            string result;
            
            int timeOffset = dateData.TimeOffset;
            if (timeOffset == 0)
            {
                result = UserText.Today;
            }
            else
            {
                bool isNegative = timeOffset < 0;
                int absTimeOffset = isNegative ? -timeOffset : timeOffset;
                string localizedString;
                switch (dateData.TimeOffsetUnits)
                {
                    case DateDataUnits.Days:
                        localizedString = isNegative ? UserText.XDaysBeforeFormat : UserText.XDaysFormat;
                        break;
                    case DateDataUnits.Weeks:
                        localizedString = isNegative ? UserText.XWeeksBeforeFormat : UserText.XWeeksFormat;
                        break;
                    case DateDataUnits.Months:
                        localizedString = isNegative ? UserText.XMonthsBeforeFormat : UserText.XMonthsFormat;
                        break;
                    default:
                        localizedString = null;
                        break;
                }

                // An unknown unit or an empty format string yields an empty caption rather than a
                // format call.
                result = string.IsNullOrEmpty(localizedString) ? string.Empty : string.Format(localizedString, absTimeOffset);
            }

            return result;
        }
    }
}
