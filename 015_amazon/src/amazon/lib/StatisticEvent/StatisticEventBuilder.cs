using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace amazon.lib.StatisticEvent
{
    /// <summary>
    /// The statistic event builder.
    /// </summary>
    public class StatisticEventBuilder
    {
        #region Properties

        /// <summary>
        /// Gets time spent on user action
        /// </summary>
        public float Duration { get; private set; }

        /// <summary>
        /// Gets a collection of event properties
        /// </summary>
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets a collection of event lis properties
        /// </summary>
        public Dictionary<string, List<string>> PropertiesCollection { get; } = new Dictionary<string, List<string>>();

        #endregion

        #region Builder methods

        /// <summary>
        /// Timespan of user action
        /// </summary>
        public StatisticEventBuilder WithDuration(float duration) {
            Duration = duration;
            return this;
        }

        /// <summary>
        /// Add property with bool value
        /// Formatting with True or False
        /// </summary>
        public StatisticEventBuilder WithProperty(string key, bool? value) {
            // Null adds nothing; a value gives "True" or "False".
            return value == null ? this : WithProperty(key, value.ToString());
        }

        /// <summary>
        /// Add property from enum value.
        /// Formatting with enum.ToString()
        /// </summary>
        public StatisticEventBuilder WithProperty(string key, Enum value) {
            return value == null ? this : WithProperty(key, value.ToString());
        }

        /// <summary>
        /// Add property with int value
        /// Formatting with int.ToString()
        /// </summary>
        public StatisticEventBuilder WithProperty(string key, long value) {
            return WithProperty(key, value.ToString());
        }

        /// <summary>
        /// Add property with double value
        /// Formatting with fixed length for fraction part, no exponential format, and invariant culture
        /// </summary>
        public StatisticEventBuilder WithProperty(string key, double value) {
            // "F" with invariant culture gives two decimals and a dot, e.g. 1.5 becomes "1.50",
            // regardless of the user's culture.
            return WithProperty(key, value.ToString("F", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Add property with timespan value
        /// Formatting with timespan.ToString()
        /// </summary>
        public StatisticEventBuilder WithProperty(string key, TimeSpan? value) {
            // Null adds nothing; otherwise the default TimeSpan format, e.g. "00:01:30".
            return value == null ? this : WithProperty(key, value.ToString());
        }

        /// <summary>
        /// Add property with string value
        /// </summary>
        public StatisticEventBuilder WithProperty(string key, string value) {
            // Null or empty values are skipped, so an existing key keeps its old value; a
            // non-empty value overwrites it.
            if (!String.IsNullOrEmpty(value)) {
                Properties[key] = value;
            }
            return this;
        }

        /// <summary>
        /// Add property with string list value
        /// </summary>
        public StatisticEventBuilder WithProperty(string key, ICollection<string> listProps) {
            // Null or empty lists are skipped; otherwise the key is replaced and null or empty
            // entries are filtered out, which may leave an empty list.
            if (listProps?.Any() == true) {
                PropertiesCollection[key] = listProps.Where(s => !string.IsNullOrEmpty(s)).ToList();
            }
            return this;
        }
        #endregion
    }
}
