using System;

namespace Date.Filter
{
    /// <summary>
    /// Struct to serve as adapter for data produced by filter and by ifc files.
    /// Filter relies on date time without meaning of day part, which means "date without time".
    /// IFC file has time as hours, minutes and so on, which means "date and time".
    /// Struct shows to filter matching process the proper day day, which the lambda <see cref="getDateForMatching"/>
    /// performs,
    /// and displays date as dd/MMM/yyyy like it has time 0:00 if the <see cref="origin"/> is absolute, or as
    /// "x months/weeks/days ago" otherwise.
    /// </summary>
    public readonly struct RuleDate : IEquatable<RuleDate> {
        /// <summary>
        /// Determines how to get datetime for matching for filter.
        /// </summary>
        readonly Func<IDateData, DateTime> getDateForMatching;
        
        /// <summary>
        /// Origin for date time for matching.
        /// </summary>
        readonly Func<IDateData> originGetter;

        /// <summary>
        /// Evaluated on every read, so relative origins follow the current day.
        /// </summary>
        public DateTime DateForMatching => getDateForMatching(Origin);
        
        public bool IsAbsolute => Origin is AbsoluteDateData;
        
        public IDateData Origin => originGetter();


        /// <summary>
        /// Wraps a fixed origin. The other constructor lets the origin be chosen each time it is
        /// read.
        /// </summary>
        public RuleDate(IDateData origin, Func<IDateData, DateTime> getDateForMatching)
            : this(() => origin, getDateForMatching) {
        }
        
        public RuleDate(Func<IDateData> originGetter, Func<IDateData, DateTime> getDateForMatching) {
            this.getDateForMatching = getDateForMatching;
            this.originGetter = originGetter;
        }
        
        #region Equality members

        /// <summary>
        /// The matching lambdas are not compared, so bounds using Value and AddUnit(1) of the same
        /// origin count as equal.
        /// </summary>
        public bool Equals(RuleDate other) {
            return Origin.IsSame(other.Origin);
        }

        public override bool Equals(object obj) {
            return obj is RuleDate value && Equals(value);
        }

        /// <summary>
        /// The hash comes from the origin object.
        /// </summary>
        public override int GetHashCode() {
            return Origin == null ? 0 : Origin.GetHashCode();
        }

        public static bool operator ==(RuleDate left, RuleDate right) {
            return left.Equals(right);
        }

        public static bool operator !=(RuleDate left, RuleDate right) {
            return !left.Equals(right);
        }

        #endregion
    }
}
