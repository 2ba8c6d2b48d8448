/*
 * Lets a marker pass when the wildcard search matches its title, its assigned value, the user name
 * that value resolves to, or its id as text. An empty search lets every marker pass.
 */
using System.Text.RegularExpressions;
using aux;
using services;
using vim;

namespace issue.filter.custom
{
    public class SearchCustomCoreFilter : ICoreFilter
    {
        Regex wildcardRegex;
        string SearchString { get; set; }

        public bool IsActive => !string.IsNullOrEmpty(SearchString);

        public bool SetSearchString(string str)
        {
            // The text is lowercased before comparison, so "Wall" after "wall" counts as no change
            // and returns false. Null becomes empty, which switches the filter off.
            var normalized = string.IsNullOrEmpty(str) ? string.Empty : str.ToLower();
            if (SearchString != normalized) {
                SearchString = normalized;
                // The regex is rebuilt only here, together with SearchString, so it is set
                // whenever IsActive is true.
                wildcardRegex = TypeHelperShared.WildcardToRegex(SearchString, RegexOptions.IgnoreCase);
                return true;
            }
            return false;
        }

        public void GetSettingFromOther(SearchCustomCoreFilter other)
        {
            SetSearchString(other.SearchString);
        }
        
        public bool MatchFilter(Marker marker)
        {
            if (!IsActive)
                return true;

            if (marker.Title != null && wildcardRegex.IsMatch(marker.Title))
                return true;
            
            var assigned = marker.Assigned;
            if (!string.IsNullOrEmpty(assigned))
            {
                if (wildcardRegex.IsMatch(assigned))
                    return true;

                if (Singleton<AccountController>.Instance.TryResolveUserName(assigned, out string assignedName))
                {
                    if (wildcardRegex.IsMatch(assignedName))
                        return true;
                }
            }

            if (wildcardRegex.IsMatch(marker.Id.ToString()))
                return true;

            return false;
        }
    }
}
