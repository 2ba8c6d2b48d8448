/*
 * Keeps the latest search parameters and pushes them to the view whenever either the view or the
 * parameters are set. This lets the two setters be called in either order. Setting the view first
 * pushes null parameters.
 */
namespace cde.maingallery
{
    public class SearchConnection
    {
        private SearchParams searchData;
        private MainGalleryModeView view;

        public void SetView(MainGalleryModeView view)
        {
            this.view = view;
            Refresh();
        }

        public void SetSearchData(SearchParams searchData)
        {
            this.searchData = searchData;
            Refresh();
        }

        private void Refresh()
        {
            if (view != null)
            {
                view.SetSearchData(searchData);
            }
        }
    }
}
