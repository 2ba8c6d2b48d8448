/*
 * Search request that matches items by their filterString against the base's wildcard regex; an
 * empty request string matches every item.
 */
namespace ui6
{
    public class StringFilterRequest5<T>: SearchRequest5<T> where T: IFilterableByString
    {
        public StringFilterRequest5(SimpleFilterViewImpl5 view, int orderId = 0): base(view, orderId, true)
        {
        }

        public override bool MatchFilter(T item)
        {
            if (StringRequest == string.Empty)
                return true;

            if (wildcardRegex.IsMatch(item.filterString))
                return true;

            return false;
        }
    }
}
