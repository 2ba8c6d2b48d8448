/*
 * Holds a gallery search: the search text, a flag to include subfolders, and a case-insensitive
 * regex built from the text as a wildcard pattern.
 */
using System.Text.RegularExpressions;
using aux;

namespace cde.maingallery
{
    public class SearchParams
    {
        string _valueStr;
        public string ValueStr
        {
            get => _valueStr;
            set
            {
                // Returning early on an unchanged value skips rebuilding the regex.
                if (value == _valueStr) return;

                _valueStr = value;
                WildcardRegex = TypeHelperShared.WildcardToRegex(value, RegexOptions.IgnoreCase);
            }
        }

        public bool includeSubfolders = false;

        /// <summary>
        /// Until text is set, this empty pattern matches every string.
        /// </summary>
        public Regex WildcardRegex { get; private set; } = new Regex("", RegexOptions.IgnoreCase);

        public static bool IsSame(SearchParams a, SearchParams b)
        {
            if (a == null && b == null)
            {
                return true;
            }

            // The regex is not compared because it is derived from ValueStr.
            return (a != null && b != null) &&
                   a.ValueStr == b.ValueStr &&
                   a.includeSubfolders == b.includeSubfolders;
        }
    }
}
