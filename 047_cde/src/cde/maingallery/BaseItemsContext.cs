/*
 * Generic base for gallery states that list one storage service's items in a table. Items build up
 * in a list through TryAddItems, possibly across several batches. The table presenter is created
 * lazily on the first ShowIn and receives everything gathered so far; later batches go both into
 * the list and straight to the presenter. Refresh picks between rows, a loading state and an empty
 * message. Subclasses report background loading through IsWaitingForAdditionalData.
 */
using System;
using System.Collections.Generic;
using aux;
using cde.multioperations;
using UnityEngine;
using UnityEngine.UI;

namespace cde.maingallery
{
	public abstract class BaseItemsContext<DATA, PRESENTER> : IItemsContext, IPathSourceProvider, IFileOpenerFacade where DATA : class, IMainGalleryItemModel where PRESENTER : MainGalleryRowPresenter<DATA>
	{
		private TableHeaderPresenter headerPresenter;
		/// <summary>
		/// Every item accepted so far, after search filtering. A presenter created later is filled
		/// from this list.
		/// </summary>
		private readonly List<DATA> items = new List<DATA>();
		private MainGalleryTablePresenter<DATA, PRESENTER> tablePresenter;
		private MainGalleryModeView view;
		/// <summary>
		/// Item to select once it appears. It is applied only while the view has no selection.
		/// </summary>
		private IMainGalleryItemId itemToSelect;
		protected SearchParams searchData;
		private bool isOffline;

		public BaseItemsContext(bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
		{
			this.searchData = searchData;
			this.itemToSelect = itemToSelect;
			this.headerPresenter = headerPresenter;
			SetOffline(isOffline);
		}

		public abstract PathSource GetOwnPathSource();
		public abstract PathSource GetPathSourceForItem(BoxItemModel item);
		public abstract PathSource GetPathSourceForItem(IProcoreItemModel item);
		public abstract PathSource GetPathSourceForItem(ForgeFolderModel item);
		public abstract PathSource GetPathSourceForItem(ForgeFileModel item);
		public abstract PathSource GetPathSourceForItem(ISharepointItemModel item);
		public abstract PathSource GetPathSourceForItem(IAsiteItemModel item);
		public abstract IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(IMultiOperationDataProvider dataProvider);
		public event Action OnReceivedAdditionalData;

		public bool IsWhitelistState => true;

		/// <summary>
		/// Rows can appear only after this call, because the presenter is built from the view's
		/// prefab source.
		/// </summary>
		public void ShowIn(MainGalleryModeView view)
		{
			this.view = view;
			Refresh();
		}

		public void TryOpen(FileOpener.TargetData target, bool openAsDoc)
		{
			// Before the first ShowIn there is no presenter and nothing is opened. Otherwise files
			// are passed in the table's current sort order.
			if (tablePresenter != null)
				FileOpener.TryOpen(tablePresenter.GetFileModelsWithCurrentSorting(), target, openAsDoc);
		}

		protected abstract string GetCurrentFolderName();

		private void Refresh()
		{
			if (view == null) 
				return;

			// The presenter is created and filled from the list only once. Later items reach it
			// through TryAddItems.
			if (tablePresenter == null)
			{
				tablePresenter = CreateTablePresenter(view.TablePrefabSource);
				tablePresenter.AddItems(items);
			}

			// Rows take priority. With no rows, pending background loading shows the loading
			// state; otherwise the empty message is shown.
			if (tablePresenter.ItemsCount > 0)
			{
				view.ShowItems(headerPresenter, tablePresenter);
				TryShowSelectedItem(view);
			}
			else if (IsWaitingForAdditionalData)
			{
				view.ShowLoading(headerPresenter);
			}
			else
			{
				ShowEmptyInView();
			}

			view.SetSearchData(searchData);
			view.SetTreeTraceDataProvider(this);

			RefreshSecondaryData();
		}

		protected abstract MainGalleryTablePresenter<DATA, PRESENTER> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource);

		/// <summary>
		/// With no search, the empty view shows no message. A subfolder search gets a plain "no
		/// matches" message. A search limited to the current folder suggests searching subfolders
		/// and names the folder.
		/// </summary>
		private void ShowEmptyInView()
		{
			if (searchData == null)
			{
				view.ShowEmpty(headerPresenter, null);
			}
			else if (searchData.includeSubfolders)
			{
				view.ShowEmpty(headerPresenter, UserText.NoMatchesFound);
			}
			else
			{
				view.ShowEmpty(headerPresenter, string.Format(UserText.NoMatchesFoundTrySearchSubfoldersFormat, GetCurrentFolderName()));
			}
		}

		private void RefreshSecondaryData()
		{
			if (view != null)
			{
				view.SetOffline(isOffline);
				view.SetSecondaryContextData(GetCurrentFolderName(), IsWaitingForAdditionalData, SearchDescription);
			}
		}

		/// <summary>
		/// While loading continues, only the folder name and waiting flag are refreshed. Once
		/// loading has stopped, a full Refresh shows the rows or the empty state.
		/// </summary>
		protected void TryRefreshByAdditionalDataError()
		{
			if (IsWaitingForAdditionalData)
			{
				RefreshSecondaryData();
			}
			else
			{
				Refresh();
			}
		}

		protected void TryAddItems(List<DATA> additionalItems)
		{
			// Each batch is filtered by name against the wildcard regex whenever the search value
			// is non-empty.
			if (searchData != null && !string.IsNullOrEmpty(searchData.ValueStr))
				additionalItems = additionalItems.FindAll(x => searchData.WildcardRegex.IsMatch(x.Name));

			// Both flags read the count before AddRange. Example: an empty list and 3 matching new
			// items give showItems true and wasEmpty false. An empty list, no new items and no
			// pending loading give wasEmpty true.
			bool showItems = items.Count == 0 && additionalItems.Count > 0;
			bool wasEmpty = items.Count == 0 && additionalItems.Count == 0 && !IsWaitingForAdditionalData;

			items.AddRange(additionalItems);

			// Before ShowIn, or after Dispose, items are only stored in the list. The event is
			// raised either way.
			if (tablePresenter != null && view != null)
			{
				if (showItems)
				{
					view.ShowItems(headerPresenter, tablePresenter);
				}
				else if (wasEmpty)
				{
					ShowEmptyInView();
				}

				tablePresenter.AddItems(additionalItems);
				RefreshSecondaryData();

				TryShowSelectedItem(view);
			}

			OnReceivedAdditionalData?.Invoke();
		}

		protected void SetOffline(bool isOffline)
		{
			this.isOffline = isOffline;
		}

		private void TryShowSelectedItem(MainGalleryModeView view)
		{
			NN<IMainGalleryItemId>? newIdToSelect = NN<IMainGalleryItemId>.TryCreate(itemToSelect);
			// Selection is tried only when newIdToSelect has a value and the view has nothing
			// selected, so an existing selection is kept.
			if (newIdToSelect.HasValue && view.SelectedItem == null)
			{
				view.TrySelectItemById(newIdToSelect.Value);
			}
		}

		/// <summary>
		/// Drops the presenter and view, after which TryAddItems only stores items and raises the
		/// event.
		/// </summary>
		public virtual void Dispose()
		{
			tablePresenter = null;
			view = null;
		}

		protected virtual bool IsWaitingForAdditionalData => false;
		protected virtual string SearchDescription => UserText.GenericCDESearchDescription;
	}
}
