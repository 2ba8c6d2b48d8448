/*
 * Search request for project items that also tests the wildcard pattern against Project.Id when
 * the base match fails.
 */
using amazon.lib;
using application.logic;

namespace ui.screens.gallery.mvc
{
	public class ProjectElementModelSearchRequest : GalleryElementModelSearchRequest
	{
		public ProjectElementModelSearchRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) { }

		public override bool MatchFilter(GalleryElementModel item)
		{
			if (base.MatchFilter(item)) return true;

			var imgElement = item as ProjectElementModel;

			return imgElement != null && wildcardRegex.IsMatch(imgElement.Project.Id);
		}
	}
}
