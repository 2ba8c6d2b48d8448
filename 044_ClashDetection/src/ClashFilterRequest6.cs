/*
 * Lets every clash through while the request is inactive or has no search string; otherwise keeps
 * only clashes whose caption matches the base request's wildcard pattern.
 */
using ui;
using ui.clashgroup;
using ui6;
using aux;

internal class ClashFilterRequest6 : SearchRequest6<ClashModel6>
{
    public ClashFilterRequest6(SimpleFilterViewImpl6 view, int orderId = 0) : base(view, orderId, castStringToLower: true) { }

    public override bool MatchFilter(ClashModel6 item)
    {
        if (!IsActive || StringRequest == null)
            return true;

        return wildcardRegex.IsMatch(item.caption);
    }
}
