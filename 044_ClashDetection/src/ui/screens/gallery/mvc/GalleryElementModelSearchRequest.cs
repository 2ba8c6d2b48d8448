/*
 * Filters gallery models by title. Everything passes while the search is inactive. Otherwise, a
 * null or empty title never matches, and any other title must match the wildcard pattern.
 */
namespace ui.screens.gallery.mvc
{
	using aux;

	public class GalleryElementModelSearchRequest : SearchRequest<GalleryElementModel>
	{
		public override bool MatchFilter(GalleryElementModel item)
		{
			if (!IsActive)
				return true;
			if (string.IsNullOrEmpty(item.Title))
				return false;
			if (wildcardRegex.IsMatch(item.Title))
			{
				return true;
			}
			return false;
		}

		public GalleryElementModelSearchRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId)
		{
		}
	}
}
