/*
 * Search request that matches items by testing their filterString against the base class's
 * wildcard regex.
 */
namespace ui6
{
    internal class StringFilterRequest<T> : SearchRequest<T> where T : IFilterableByString
    {
        public StringFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
            : base(view, orderId)
        {
        }


        public override bool MatchFilter(T item)
        {
            // An empty search string matches every item without running the regex.
            if (StringRequestLower == string.Empty)
            {
                return true;
            }

            if (wildcardRegex.IsMatch(item.filterString))
            {
                return true;
            }
            return false;
        }
    }
}
