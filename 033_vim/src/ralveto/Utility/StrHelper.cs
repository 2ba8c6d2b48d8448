/*
 * String extension helpers for null-or-empty checks, joining with a separator, and trimming a
 * known suffix or a trailing null character.
 */
using System;
using System.Collections.Generic;

namespace ralveto.Utility
{
    public static class StrHelper
    {
        /// <summary>
        /// Returns null instead of an empty string or null
        /// </summary>
        public static string NotEmptyOrDefault(this string s) => s != null && s.HasValue() ? s : null;

        public static bool HasValue(this string s) => !string.IsNullOrEmpty(s);

        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        /// <summary>
        /// Only the exact texts "[]" and "{}" count as empty JSON, so "[ ]" does not.
        /// </summary>
        public static bool NullOrEmptyJson(this string s) => string.IsNullOrEmpty(s) || s == "[]" || s == "{}";

        public static bool NullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// Joins characters with the separator, e.g. 'a' and 'b' give "a,b".
        /// </summary>
        public static string JoinStr(this IEnumerable<char> values, string separator = ",") =>
            string.Join(separator, values);

        public static string JoinStr(this IEnumerable<string> values, string separator = ",") =>
            string.Join(separator, values);

        /// <summary>
        /// Removes one occurrence only, e.g. "a.txt.txt" with ".txt" gives "a.txt". s must not be
        /// null.
        /// </summary>
        public static string TrimExtension(this string s, string extension)
        {
            if (s.EndsWith(extension))
                return s.Substring(0, s.Length - extension.Length);
            else
                return s;
        }

        public static string TrimZeroEnd(this string s)
        {
            // Removes a single trailing '\0', so "ab\0\0" becomes "ab\0". An empty string is
            // returned as is.
            if (s.Length > 0 && s[s.Length - 1] == '\0')
                return s.Substring(0, s.Length - 1);
            else
                return s;
        }
    }
}
