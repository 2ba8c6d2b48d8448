using System;
using DateData.Serialization;
using Newtonsoft.Json;
using Date.Filter.Serialization;

namespace Date.Filter
{
    /// <summary>
    /// A rule is one or two date bounds. A missing bound leaves that side open.
    /// </summary>
    public interface IDateFilterRule {
        RuleDate? From { get; }
        RuleDate? To { get; }

        void WriteInto(IRuleWriter writer);
        void ShowIn(IDateFilterRuleView view);
        
        /// <summary>
        /// Rules match when they have the same runtime type and bounds whose origins report IsSame.
        /// Bounds are compared by origin, not by matching date.
        /// </summary>
        bool IsSame(IDateFilterRule other) {
            if (other == null) {
                return false;
            }

            if (ReferenceEquals(this, other)) {
                return true;
            }

            if (GetType() != other.GetType()) {
                return false;
            }

            return CheckDates(From, other.From) && CheckDates(To, other.To);

            bool CheckDates(RuleDate? date1, RuleDate? date2) {
                if (date1 == null && date2 == null) {
                    return true;
                }

                if (date1 == null || date2 == null) {
                    return false;
                }

                return date1.Value.Equals(date2.Value);
            }
        }
    }
}
