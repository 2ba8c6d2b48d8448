
/*
 * Gallery state with nothing to show: it hides the view, clears the path-source provider and keeps
 * only the search description as secondary data.
 */
namespace cde.maingallery
{
	public class HiddenContext : IMainGalleryContext
	{
		private readonly string _searchString;

		public bool IsWhitelistState => true;

		public HiddenContext(string searchString)
		{
			_searchString = searchString;
		}
		
		public void ShowIn(MainGalleryModeView view)
		{
			view.Hide();
			view.SetTreeTraceDataProvider(null);
			view.SetSecondaryContextData(null, false, _searchString);
		}
		
		public void Dispose()
		{
		}
	}
}
