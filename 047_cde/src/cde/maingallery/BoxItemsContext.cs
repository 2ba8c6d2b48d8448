/*
 * Lists the entries of one Box folder that was fetched together with its item collection. Each
 * entry becomes a row model tagged with the folder's id as its parent. Every path-source query
 * resolves to the folder's own path source, which is built from the folder when the caller gives
 * none.
 */
using static amazon.lib.Box;
using amazon.lib;
using cde.util;
using System.Collections.Generic;
using cde.multioperations;

namespace cde.maingallery
{
	public class BoxItemsContext : BaseItemsContext<BoxItemModel, BoxRowPresenter>
	{
		protected Folder currentFolder;
		private PathSource pathSource;

		public BoxItemsContext(Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter, PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null) : base(isOffline, headerPresenter, searchData, itemToSelect)
		{
			this.currentFolder = currentFolder;

			// currentFolder is dereferenced here, so it must not be null. A folder with no item
			// collection or entries adds nothing, which leaves the list empty.
			List<ItemShort> items = currentFolder.item_collection?.entries;
			if (items != null)
			{
				List<BoxItemModel> models = new List<BoxItemModel>();
				foreach (ItemShort item in items)
				{
					models.Add(new BoxItemModel(item, currentFolder.id));
				}
				TryAddItems(models);
			}

			this.pathSource = pathSource;
			if (this.pathSource == null)
				this.pathSource = PathSource.CreateForBox(currentFolder);
		}

		protected override MainGalleryTablePresenter<BoxItemModel, BoxRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs prefabs)
		{
			return new BoxTablePresenter(prefabs);
		}

		/// <summary>
		/// Covers only the current folder. The recursive search subclass adds a checker for
		/// subfolders.
		/// </summary>
		public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider)
		{
			return new BoxCurrentFolderSelectionChecker(currentFolder, dataProvider);
		}

		protected override string GetCurrentFolderName() => currentFolder.name;

		public override PathSource GetOwnPathSource()
		{
			return pathSource;
		}

		public override PathSource GetPathSourceForItem(BoxItemModel item) { return GetOwnPathSource(); }
		public override PathSource GetPathSourceForItem(IProcoreItemModel item) { return GetOwnPathSource(); }
		public override PathSource GetPathSourceForItem(ForgeFolderModel item) { return GetOwnPathSource(); }
		public override PathSource GetPathSourceForItem(ForgeFileModel item) { return GetOwnPathSource(); }
		public override PathSource GetPathSourceForItem(ISharepointItemModel item) { return GetOwnPathSource(); }
		public override PathSource GetPathSourceForItem(IAsiteItemModel item) { return GetOwnPathSource(); }
	}
}
