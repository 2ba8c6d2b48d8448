using System;
using aux;
using UnityEngine;

namespace Date.Filter
{
    public static class DateFilterLogic
    {
        /// <summary>
        /// A null rule matches every date.
        /// </summary>
        public static bool MatchFilter(
            DateTime? checkedDateMaybe, IDateFilterRule rule) {
            
            return rule == null || MatchFilter(checkedDateMaybe, rule.From?.DateForMatching,  rule.To?.DateForMatching);
        }

        public static bool MatchFilter(DateTime? checkedDateMaybe, DateTime? fromDateMaybe, DateTime? toDateMaybe) {
            bool hasFromDate = fromDateMaybe.HasValue;
            bool hasToDate = toDateMaybe.HasValue;

            // With neither bound the filter means "not set": only a missing date matches.
            if (!hasFromDate && !hasToDate) {
                return !checkedDateMaybe.HasValue;
            }
            
            if (!checkedDateMaybe.HasValue) {
                return false;
            }
            
            //Applying the filter is always expected to be done on UTC dates,
            //because IFC date is always UTC. If value kind is Unspecified it means that this date was parsed
            //from revit's api and we need to force the kind to be UTC. 
            //DateTimeKind.Local ToLocalTime() as the final stage because IFC UTC is always 0h and our filtering
            //things are dealing with local dates.
            DateTime checkedDate = EnsureCheckedDateIsInProperFormat(checkedDateMaybe.Value);

            // A missing bound becomes MinValue or MaxValue, leaving that side open.
            DateTime from = hasFromDate ? 
                TransformTargetIntervalDateForComparison(fromDateMaybe.Value.Date) : 
                DateTime.MinValue;
            
            DateTime to = hasToDate 
                ? TransformTargetIntervalDateForComparison(toDateMaybe.Value.Date) 
                : DateTime.MaxValue;

            // Equal bounds would give an empty half-open range, so they match that exact instant
            // instead.
            if (from == to) {
                return checkedDate == from;
            }

            // From is inclusive and To exclusive. Bounds of 5 March and 6 March match any time on
            // 5 March.
            return checkedDate >= from && checkedDate < to;
        }

        static DateTime EnsureCheckedDateIsInProperFormat(DateTime value) {
            return value.ConvertUnspecifiedUtc_To_Utc().ToLocalTime();
        }

        static DateTime TransformTargetIntervalDateForComparison(DateTime value) {
            // Dates from AbsoluteDateData and DateTime.Today are already Local and take this path.
            if (value.Kind == DateTimeKind.Local) {
                return value.Date;
            }

            Debug.LogError("should no longer get here");
            return value.ToLocalTime().Date;
        }
    }
}
