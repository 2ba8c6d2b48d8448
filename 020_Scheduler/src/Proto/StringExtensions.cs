namespace Scheduler.Proto
{
    public static class StringExtensions
    {
        /// <summary>
        /// Converts the first letter of the string to uppercase.
        /// </summary>
        /// <param name="s">The input string.</param>
        /// <returns>The string with the first letter in uppercase.</returns>
        public static string CapitalizeFirstLetter(this string s)
        {
            // Null and empty input both give an empty string rather than null, so callers never
            // need a null check on the result.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Converts the first letter of the string to lowercase.
        /// </summary>
        /// <param name="s">The input string.</param>
        /// <returns>The string with the first letter in lowercase.</returns>
        public static string LowerFirtLetter(this string s)
        {
            // Null and empty input both give an empty string. Only the first char changes, so
            // "ABC" becomes "aBC".
            if (string.IsNullOrEmpty(s)) return string.Empty;
            return char.ToLower(s[0]) + s.Substring(1);
        }
    }
}
