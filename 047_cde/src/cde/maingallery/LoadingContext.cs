/*
 * Gallery state shown while a loader fetches a folder. It displays the loading indicator, marks
 * the secondary data as waiting, and registers itself as the path-source provider so the location
 * remains available during loading. Every item-specific query returns the path source given at
 * construction, which may be null.
 */
using aux;

namespace cde.maingallery
{
	public class LoadingContext : IMainGalleryContext, IPathSourceProvider
	{
		TableHeaderPresenter headerPresenter;
		PathSource pathSource;

		readonly string _searchDescription;

		public bool IsWhitelistState => true;

		public LoadingContext(TableHeaderPresenter headerPresenter, string searchDescription, PathSource pathSource = null)
		{
			this.pathSource = pathSource;
			this.headerPresenter = headerPresenter;
			_searchDescription = searchDescription;
		}

		public void ShowIn(MainGalleryModeView view)
		{
			view.ShowLoading(headerPresenter);
			view.SetTreeTraceDataProvider(this);
			view.SetSecondaryContextData(null, true, _searchDescription);
		}

		public void Dispose()
		{
		}

		public PathSource GetOwnPathSource()
		{
			return pathSource;
		}

		public PathSource GetPathSourceForItem(BoxItemModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(IProcoreItemModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(ForgeFileModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(ForgeFolderModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(ISharepointItemModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(IAsiteItemModel item)
		{
			return GetOwnPathSource();
		}
	}
}
