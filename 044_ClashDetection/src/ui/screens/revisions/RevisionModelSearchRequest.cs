/*
 * A revision matches an empty request always. Otherwise it matches, compared in lowercase, on its
 * number plus one, on a request that begins with the two-digit local day and contains the month
 * name, on a request that is part of the month name, or on part of the author.
 */
namespace ui.screens.revisions
{
    public sealed class RevisionModelSearchRequest : SearchRequest<RevisionModel>
    {
        public override bool MatchFilter(RevisionModel item)
        {
            if (item == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(this.StringRequest))
            {
                return true;
            }
            var match = StringRequest.ToLower();
            // The number is matched plus one, so revision 4 is found by typing "5".
            if (((item.Revision + 1).ToString()) == match)
            {
                return true;
            }
            var localTime = item.Date.ToLocalTime();
            // The month name uses the current culture. In English, a revision on the 7th of March
            // matches "07 march", and "mar" also matches through the month check below.
            var dayStr = string.Format("{0:dd}", localTime);
            var monthStr = string.Format("{0:MMMM}", localTime).ToLower();
            if (
                match.StartsWith(dayStr) &&
                match.Contains(monthStr))
            {
                return true;
            }
            if (monthStr.Contains(match))
            {
                return true;
            }
            if (item.Author?.ToLower().Contains(match) ?? false)
            {
                return true;
            }
            return false;
        }

        public RevisionModelSearchRequest(SimpleFilterViewImpl search, int order = 0) : base(search, order)
        {
        }
    }
}
