/*
 * Decides which filter rows are listed. During an active search, any row whose Name matches the
 * wildcard pattern is shown. Otherwise every category is shown, and a value is shown only if its
 * category has ExpandedByUser set, not if it was expanded only because of selected values.
 */
namespace ui.screens.gallery
{
	using aux;

	public sealed class GalleryFiltersSearchRequest : SearchRequest<FilterElementModel>
	{
		public override bool MatchFilter(FilterElementModel item)
		{
			var v = item as ValueOfFilterModel;
			if (IsActive)
			{
				if (wildcardRegex.IsMatch(item.Name))
				{
					return true;
				}

			}
			else
			{
				if (v == null)
					return true;
				return v.Category.ExpandedByUser;
			}
			return false;
		}

		public GalleryFiltersSearchRequest(SimpleFilterViewImpl search, int order = 0) : base(search, order)
		{
		}
	}
}
