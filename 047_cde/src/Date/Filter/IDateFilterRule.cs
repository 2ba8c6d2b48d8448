/*
 * Defines a filter rule as an optional lower bound and an optional upper bound, plus double
 * dispatch to a writer and a view. IsSame treats two rules as alike only when they have the same
 * runtime type and, for each bound, either both lack it or both hold origins that IsSame reports
 * equal.
 */
using System;
using DateData.Serialization;
using Newtonsoft.Json;
using Date.Filter.Serialization;

namespace Date.Filter
{
    public interface IDateFilterRule {
        RuleDate? From { get; }
        RuleDate? To { get; }

        void WriteInto(IRuleWriter writer);
        void ShowIn(IDateFilterRuleView view);
    }

    public static class DateFilterRuleExtensions {
        public static bool IsSame(this IDateFilterRule rule, IDateFilterRule other) {
            if (other == null) {
                return false;
            }

            if (ReferenceEquals(rule, other)) {
                return true;
            }

            // Several rule types share a bound origin and differ only in how they derive the date,
            // such as the Less and LessOrEqual rules, so the type must match too.
            if (rule.GetType() != other.GetType()) {
                return false;
            }

            return CheckDates(rule.From, other.From) && CheckDates(rule.To, other.To);

            bool CheckDates(RuleDate? date1, RuleDate? date2) {
                if (date1 == null && date2 == null) {
                    return true;
                }

                if (date1 == null || date2 == null) {
                    return false;
                }

                // RuleDate equality compares only the origins, never the functions that derive the
                // matching date.
                return date1.Value.Equals(date2.Value);
            }
        }
    }
}
