/*
 * Backslash-escapes the apostrophe and the regex characters ^ $ . | ? * + ( ) \, so a.b becomes
 * a\.b.
 */
using System.Text.RegularExpressions;

namespace SharedGui.Extensions
{
    public static class StringExtensions
    {
        public static string Escape(this string str)
        {
            var escapeRegEx = new Regex(@"(['^$.|?*+()\\])");
            return escapeRegEx.Replace(str, @"\$1");
        }
    }
}
