/*
 * Extends the Box folder listing into a search across subfolders. A subfolder loader reports
 * folders in the background, and each folder's entries are added as another batch that the base
 * class filters. Each reported folder is cached so its items can later get their own path source
 * and selection check. A load error is logged and triggers a refresh, which shows the empty state
 * only once loading has stopped.
 */
using static amazon.lib.Box;
using System.Collections.Generic;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
	public class BoxRecursiveSearchContext : BoxItemsContext
	{
		private BoxFoldersCache loadedFoldersCache;
		private BoxSubfoldersLoader subfoldersLoader;
		private readonly SearchErrorOutput errorOutput;

		/// <summary>
		/// The base constructor calls TryAddItems before the loader exists. Reporting "waiting" in
		/// that case keeps the first batch from showing the empty state too early.
		/// </summary>
		protected override bool IsWaitingForAdditionalData => subfoldersLoader?.IsLoading ?? true;

		public BoxRecursiveSearchContext(Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData, PathSource pathSource = null, IMainGalleryItemId itemToSelect = null) : base(currentFolder, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
		{
			subfoldersLoader = new BoxSubfoldersLoader(currentFolder);
			// Handlers are attached before Load is called, so any folder or error that Load
			// reports reaches them.
			subfoldersLoader.OnLoadedFolder += SubfoldersLoader_OnLoadedFolder;
			subfoldersLoader.OnLoadError += SubfoldersLoader_OnLoadError;
			subfoldersLoader.IsOffline.OnChanged += SetOffline;
			subfoldersLoader.Load();

			loadedFoldersCache = new BoxFoldersCache();
			// The starting folder is cached as well, so the cache holds the full set of folders to
			// check for subfolder selections.
			loadedFoldersCache.AddFolder(currentFolder);

			errorOutput = new SearchErrorOutput(searchData.ValueStr, currentFolder.name, BoxHelper.GetCde());
		}

		private void SubfoldersLoader_OnLoadedFolder(Folder folder)
		{
			List<BoxItemModel> models = new List<BoxItemModel>();
			// A folder without entries still adds an empty batch, which refreshes the view and
			// raises OnReceivedAdditionalData.
			if (folder?.item_collection?.entries != null)
			{
				foreach (ItemShort item in folder.item_collection.entries)
				{
					models.Add(new BoxItemModel(item, folder.id));
				}
			}

			loadedFoldersCache.AddFolder(folder);
			TryAddItems(models);
		}

		private void SubfoldersLoader_OnLoadError(string folderTitle, amazon.lib.ResultInfo result)
		{
			errorOutput.Log(result);
			TryRefreshByAdditionalDataError();
		}

		public override PathSource GetPathSourceForItem(BoxItemModel item)
		{
			// A null item, or an item from the starting folder, uses the base path source. An item
			// from a cached subfolder gets a path source built from that full folder. Any other
			// item gets one built from its parent id alone.
			if (item == null || item.ParentId == currentFolder.id)
			{
				return base.GetPathSourceForItem(item);
			}

			if (item != null && item.ParentId != null && loadedFoldersCache.TryGetValue(item.ParentId, out Folder loadedFolder))
			{
				return PathSource.CreateForBox(loadedFolder);
			}

			return PathSource.CreateForBox(item.ParentId);
		}
		public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
		{
			var subfoldersChecker = new BoxSubfoldersSelectionChecker(loadedFoldersCache, dataProvider);
			// Combines the base current-folder checker with a checker over every cached folder.
			return new CompositeMultiSelectionChecker(base.GetMultiOperationSelectionChecker(dataProvider), subfoldersChecker);
		}

		public override void Dispose()
		{
			base.Dispose();

			// The loader is disposed and the cache cleared after the base has dropped the view and
			// presenter. The event handlers are detached last.
			subfoldersLoader.Dispose();
			loadedFoldersCache.Clear();

			subfoldersLoader.OnLoadError -= SubfoldersLoader_OnLoadError;
			subfoldersLoader.OnLoadedFolder -= SubfoldersLoader_OnLoadedFolder;
			subfoldersLoader.IsOffline.OnChanged -= SetOffline;
		}
	}
}
