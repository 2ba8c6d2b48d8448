/*
 * Builds the caption for a filter's selection by sorting the selected strings with
 * NaturalOrderComparer and joining them with ListUtil.FormString. If the joined text is null or
 * empty, nullValueCaption is returned instead.
 */
using System.Collections.Generic;
using System.Linq;
using aux;


namespace documents.v2.filtering
{
    public static class SheetFilterHelper
    {
        public static string GetValueCaption(ICollection<string> selectedItems, string nullValueCaption)
        {
            // Sorting works on a copy, so the caller's collection keeps its order.
            var items = selectedItems.ToList();
            items.Sort(NaturalOrderComparer.Instance);
            string res = ListUtil.FormString(items);
            if (res.IsNullOrEmpty())
            {
                res = nullValueCaption;
            }
            return res;
        }
    }
}
