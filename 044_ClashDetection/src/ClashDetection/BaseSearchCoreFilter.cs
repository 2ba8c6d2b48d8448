/*
 * Holds a search string and a case-insensitive wildcard regex built from it. SetSearchString
 * treats null as empty and rebuilds the regex only when the value actually changes, returning
 * whether it did.
 */
using aux;
using System.Text.RegularExpressions;

namespace ClashDetection
{
    public class BaseSearchCoreFilter : ICoreFilter
    {
        public bool IsDefaultState => string.IsNullOrEmpty(SearchString);

        public string SearchString { get; private set; }

        protected Regex wildcardRegex = TypeHelperShared.WildcardToRegex("", RegexOptions.IgnoreCase);

        public bool SetSearchString(string str)
        {
            // Null and empty are stored the same way, so switching between them counts as no
            // change once the string is empty.
            var safeStr = string.IsNullOrEmpty(str) ? string.Empty : str;

            if (SearchString != safeStr)
            {
                SearchString = safeStr;
                wildcardRegex = TypeHelperShared.WildcardToRegex(safeStr, RegexOptions.IgnoreCase);
                return true;
            }

            return false;
        }

        public bool Reset()
        {
            // Returns true only when there was a non-empty search to clear.
            var ret = !IsDefaultState;
            if (ret)
                SearchString = string.Empty;

            return ret;
        }
    }
}
