/*
 * A string filter request: an empty request matches every item. Otherwise an item matches when the
 * wildcard regex from the base class matches it.
 */
using UnityEngine;
using UnityEngine.UI;

public class StringFilterRequest5 : SearchRequest5<string>
{
    public StringFilterRequest5(SimpleFilterViewImpl5 filter, int orderBy = 0) : base(filter, orderBy, false)
    {
    }

    public override bool MatchFilter(string item)
    {
        if (StringRequest == string.Empty)
        {
            return true;
        }

        if (wildcardRegex.IsMatch(item))
        {
            return true;
        }

        return false;
    }
}
