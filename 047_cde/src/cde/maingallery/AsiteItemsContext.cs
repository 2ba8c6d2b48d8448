/*
 * Shows an Asite folder's subfolders and files as rows in the main gallery table, relying on the
 * shared items context to filter, store and display them. The constructor wraps every folder and
 * file in a row model, folders ahead of files, and passes them to TryAddItems as a single batch.
 * The path source an item gets, and the selection checker used for multi-operations, both depend
 * on whether a current folder was given and whether the search includes subfolders.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using cde.multioperations;
using cde.util;
using static ralveto.CDE.Asite;
using static amazon.lib.CDE.Asite;

namespace cde.maingallery
{
	public class AsiteItemsContext : BaseItemsContext<IAsiteItemModel, AsiteRowPresenter>
	{
		protected PathSource _pathSource;
		private readonly Folder _currentFolder;
		private readonly AsiteFoldersTreeInfoProvider _foldersTreeInfoProvider;
		
		/// <summary>
		/// Path sources keyed by parent folder id. They are created lazily during subfolder
		/// searches, so all items that share a parent reuse one PathSource.
		/// </summary>
		private Dictionary<Id, PathSource> _childPathSourceCache = new Dictionary<Id, PathSource>();

		public AsiteItemsContext(bool isOffline, TableHeaderPresenter headerPresenter, AsiteFoldersTreeInfoProvider foldersTreeInfoProvider, IReadOnlyList<Folder> folders = null, IReadOnlyList<File> files = null, Folder currentFolder = null, PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null) 
			: base(isOffline, headerPresenter, searchData, itemToSelect)
		{
			_foldersTreeInfoProvider = foldersTreeInfoProvider;
			// A caller-supplied path source wins. Otherwise a null current folder gets the
			// shortcut path source and a real folder gets one built from that folder.
			_pathSource = pathSource ?? (currentFolder == null ? PathSource.CreateForAsiteShortcut() : PathSource.CreateForAsite(currentFolder));
			_currentFolder = currentFolder;

			// Each folder model records whether the tree provider treats it as a root folder. A
			// null folders or files list becomes an empty sequence, so the concatenation still
			// works.
			IEnumerable<IAsiteItemModel> folderModels = folders?.Select(f => (IAsiteItemModel)new AsiteFolderModel(f, foldersTreeInfoProvider.IsRootFolder(f))) ?? Enumerable.Empty<IAsiteItemModel>();
			IEnumerable<IAsiteItemModel> fileModels = files?.Select(f => (IAsiteItemModel)new AsiteFileModel(f)) ?? Enumerable.Empty<IAsiteItemModel>();
			TryAddItems(folderModels.Concat(fileModels).ToList());
		}

		protected override string GetCurrentFolderName() =>
			_currentFolder == null ? AsiteHelper.AsiteProjectTitle : AsiteHelper.GetFolderName(_currentFolder);

		protected override MainGalleryTablePresenter<IAsiteItemModel, AsiteRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs prefabs)
		{
			return new AsiteTablePresenter(prefabs);
		}

		public override PathSource GetOwnPathSource() =>
			_pathSource;

		public override PathSource GetPathSourceForItem(BoxItemModel item) => GetOwnPathSource();

		public override PathSource GetPathSourceForItem(IProcoreItemModel item) => GetOwnPathSource();
		public override PathSource GetPathSourceForItem(ForgeFolderModel item) => GetOwnPathSource();
		public override PathSource GetPathSourceForItem(ForgeFileModel item) => GetOwnPathSource();
		public override PathSource GetPathSourceForItem(ISharepointItemModel item) => GetOwnPathSource();

		public override PathSource GetPathSourceForItem(IAsiteItemModel item)
		{
			// Without a subfolder search, every listed item sits in the current folder, so they
			// all share the context's own path source.
			if (searchData == null || !searchData.includeSubfolders)
			{
				return GetOwnPathSource();
			}
			
			// In a subfolder search, items can come from any nested folder. Each distinct ParentId
			// therefore gets its own path source, which is built the first time that parent is
			// seen.
			if (!_childPathSourceCache.TryGetValue(item.ParentId, out PathSource result))
			{
				result = PathSource.CreateForAsite(item.ParentId);
				_childPathSourceCache.Add(item.ParentId, result);
			}

			return result;
		}
		public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
		{
			// With no current folder, the result is a composite checker built with no inner
			// checkers.
			if (_currentFolder == null)
				return new CompositeMultiSelectionChecker();

			var currentFolderSelectionChecker = new AsiteCurrentFolderSelectionChecker(_currentFolder, dataProvider);
			// searchData may be null. The `== true` comparison treats that case like a search that
			// does not include subfolders.
			if (searchData?.includeSubfolders == true)
			{
				var subfoldersSelectionChecker = new AsiteSubfoldersSelectionChecker(_foldersTreeInfoProvider, dataProvider);
				return new CompositeMultiSelectionChecker(currentFolderSelectionChecker, subfoldersSelectionChecker);
			}

			return currentFolderSelectionChecker;
		}
	}
}
