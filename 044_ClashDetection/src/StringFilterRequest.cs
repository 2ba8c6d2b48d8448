/*
 * Matches strings against a wildcard filter: an empty request lets every item through, and
 * otherwise the base class's wildcardRegex decides.
 */
using UnityEngine;

public class StringFilterRequest: SearchRequest<string>
{
    public StringFilterRequest(SimpleFilterViewImpl filter, int orderBy = 0) : base(filter, orderBy)
    {
    }

    public override bool MatchFilter(string item)
    {
        if(StringRequest == string.Empty)
            return true;

        if (wildcardRegex.IsMatch(item))
            return true;

        return false;
    }
}
