using System;
using Newtonsoft.Json;
using DateData.Serialization;

namespace Date
{
    /// <summary>
    /// A date relative to today, counted in days, weeks or months.
    /// </summary>
    public class DerivativeDateData : IDateData {
        /// <summary>
        /// Read from DateTime.Today on every access, so the same object yields a new date after
        /// midnight.
        /// </summary>
        public DateTime Value => CalculateValue(DateTime.Today, TimeOffsetUnits, TimeOffset);
	    
        /// <summary>
        /// Relative time value unit. TimeOffset means "days" if this is <see cref="DateDataUnits.Days"/>, "weeks" if
        /// this is <see cref="DateDataUnits.Weeks"/>, and so is with "months".
        /// </summary>
        public DateDataUnits TimeOffsetUnits { get; }

        /// <summary>
        /// Relative units count.
        /// </summary>
        public int TimeOffset { get; }

        public DerivativeDateData(int timeOffset, DateDataUnits timeOffsetUnits) {
            TimeOffset = timeOffset;
            TimeOffsetUnits = timeOffsetUnits;
        }
        
        /// <summary>
        /// Weeks snap to a Monday and months to the 1st before the offset is applied. Days use the
        /// date part alone.
        /// </summary>
        public static DateTime CalculateValue(DateTime dt, DateDataUnits units, int amount) {
            switch (units)
            {
                case DateDataUnits.Weeks:
                    // DayOfWeek counts Sunday as 0, so Wednesday moves back 2 days while Sunday
                    // moves back 6 to the Monday of its own week.
                    dt = dt
                        .AddDays(-(((int)dt.DayOfWeek + 6) % 7))//convert the current date in the monday if it isn't already one
                        .Date
                        .AddDays(7 * amount);
                    break;
                case DateDataUnits.Months:
                    var firstday = new DateTime(dt.Year, dt.Month, 1, 0, 0, 0, DateTimeKind.Local);
			        // For 17 May and amount -1 this gives 1 April.
			        dt = firstday.AddMonths(amount);
                    break;
                default:
                    dt = dt.Date.AddDays(amount);
                    break;
            }
            return dt;
        }
        
        public bool IsSame(IDateData other) {
            return other is DerivativeDateData dateData && TimeOffsetUnits == dateData.TimeOffsetUnits && TimeOffset == dateData.TimeOffset;
        }

        /// <summary>
        /// Value is already snapped, so weeks step by whole weeks from a Monday and months by whole
        /// months from the 1st.
        /// </summary>
        public DateTime AddUnit(int amount) {
            return CalculateValue(Value, TimeOffsetUnits, amount);
        }

        public void Serializer(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteIsRelative(true);
            writer.WriteTimeOffset(TimeOffset);
            writer.WriteUnits(TimeOffsetUnits);
            writer.WriteEndObject();
        }
        
        public static DerivativeDateData OneDayFromNow() => new DerivativeDateData(1, DateDataUnits.Days);
        public static DerivativeDateData DaysFromNow(int days) => new DerivativeDateData(days, DateDataUnits.Days);
    }
}
