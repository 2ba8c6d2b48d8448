/*
 * Controls which context the main gallery shows. Each LoadFrom creates a service-specific loader,
 * shows that loader's loading context and starts it. Success or failure replaces the loading
 * context with an items or error context, and the loader is then dropped. Every context switch
 * disposes the previous context, shows the new one if a view is attached, notifies the
 * multi-operation connection and clears the error handler. The path-source and file-opener
 * handlers are updated to match. Retry requests from error contexts are forwarded as
 * OnRefreshRequested.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using cde.multioperations;
using cde.util;
using UnityEngine;
using UnityEngine.UI;
using ralveto;

namespace cde.maingallery
{
	public class MainGalleryContextController : IMainGalleryItemsLoader
	{
		List<IPathSourceProviderChangeHandler> pathSourceProviderHandlers;
		List<IFileOpenerFacadeChangeHandler> fileOpenerFacadeHandlers;

		readonly string _searchDescription = aux.UserText.GenericCDESearchDescription;

		MainGalleryModeView view;
		IMainGalleryContext currentContext;
		IItemsLoader currentLoader;
		IActionHandler errorHandler;
		MultiOperationItemsContextConnection multiOperationHandler;
		SearchConnection searchConnection;

		public event Action OnRefreshRequested;

		/// <summary>
		/// currentContext starts as a HiddenContext and is only ever replaced, so it is never null
		/// here.
		/// </summary>
		public bool IsWhitelistState => currentContext.IsWhitelistState;

		public MainGalleryContextController(MultiOperationsController multiOperations, List<IPathSourceProviderChangeHandler> pathSourceProviderHandlers, List<IFileOpenerFacadeChangeHandler> fileOpenerFacadeHandlers)
		{
			currentContext = new HiddenContext(_searchDescription);
			searchConnection = new SearchConnection();
			multiOperationHandler = new MultiOperationItemsContextConnection(multiOperations);
			this.pathSourceProviderHandlers = pathSourceProviderHandlers;
			this.fileOpenerFacadeHandlers = fileOpenerFacadeHandlers;
		}

		public void TryHandleErrorActionRequest()
		{
			// Only an error context from a failed load sets errorHandler, and every context switch
			// clears it. Otherwise this call does nothing.
			errorHandler?.HandleActionRequested();
		}

		public void TryHandleMultiOperationChanges()
		{
			multiOperationHandler.HandleMultiOperationChanges();
		}

		void IMainGalleryItemsLoader.LoadFrom(BoxOpenData openData)
		{
			SetCurrentLoader(loader: new BoxItemsLoader(openData.FolderId, openData), searchData: openData.SearchData);
		}

		void IMainGalleryItemsLoader.LoadFrom(ProcoreOpenData openData)
		{
			SetCurrentLoader(new ProcoreItemsLoader(openData.FolderId, openData), openData.SearchData);
		}

		void IMainGalleryItemsLoader.LoadFrom(ForgeOpenData openData)
		{
			SetCurrentLoader(new ForgeItemsLoader(openData.FolderId, openData.FolderTitle, openData), openData.SearchData);
		}

		void IMainGalleryItemsLoader.LoadFrom(SharepointOpenData openData)
		{
			SetCurrentLoader(loader: new SharepointItemsLoader(openData.FolderId, openData), searchData: openData.SearchData);
		}
		
		void IMainGalleryItemsLoader.LoadFrom(AsiteOpenData asiteOpenData)
		{
			SetCurrentLoader(new AsiteItemsLoader(asiteOpenData.FolderId, asiteOpenData), asiteOpenData.SearchData);
		}

		public void SetView(MainGalleryModeView view)
		{
			// Detaching unhooks the pending loader so a late result cannot switch contexts. It
			// also shows a hidden context in the old view before that view reference is dropped.
			if (view == null)
			{
				if (currentLoader != null)
				{
					currentLoader.OnSuccess -= HandleLoadSuccess;
					currentLoader.OnError -= HandleLoadError;
				}
				currentLoader = null;
				SetContext(new HiddenContext(_searchDescription));
			}
			
			this.view = view;
			multiOperationHandler.SetView(view);
			searchConnection.SetView(view);
		}

		private void SetContext(IMainGalleryContext context)
		{
			currentContext?.Dispose();
			currentContext = context;
			if (view != null)
			{
				currentContext.ShowIn(view);
			}

			multiOperationHandler.HandleContextActivated(context);
			errorHandler = null;
		}

		private void SetCurrentLoader(IItemsLoader loader, SearchParams searchData)
		{
			// The previous loader is unsubscribed first, so only the latest loader's result can
			// change the context. Passing null, as HandleLoadFinish does, also clears the search
			// data.
			if (currentLoader != null)
			{
				currentLoader.OnSuccess -= HandleLoadSuccess;
				currentLoader.OnError -= HandleLoadError;
			}

			currentLoader = loader;
			searchConnection.SetSearchData(searchData);
			
			if (loader != null)
			{
				LoadingContext newContext = loader.GetContext();
				SetContext(newContext);
				PassPathSourceProviderToHandlers(newContext);
				// Handlers are attached before Load is called, so a result reported during Load is
				// still received.
				loader.OnSuccess += HandleLoadSuccess;
				loader.OnError += HandleLoadError;
				loader.Load();
			}
		}

		void PassPathSourceProviderToHandlers(IPathSourceProvider provider)
		{
			if (pathSourceProviderHandlers != null)
			{
				foreach (var handler in pathSourceProviderHandlers)
				{
					handler.SetPathSourceProvider(provider);
				}
			}
		}

		void PassFileOpenerFacadeToHandlers(IFileOpenerFacade facade)
		{
			if (fileOpenerFacadeHandlers != null)
			{
				foreach (var handler in fileOpenerFacadeHandlers)
				{
					handler.SetFileOpenerFacade(facade);
				}
			}
		}

		private void HandleLoadSuccess(IItemsContext context)
		{
			// The items context serves as the shown context, the path-source provider and the file
			// opener.
			HandleLoadFinish(context, context);
			multiOperationHandler.SetCurrentItemsContext(context);
			PassFileOpenerFacadeToHandlers(context);
		}

		private void HandleLoadError(BaseErrorContext context)
		{
			HandleLoadFinish(context, context);
			context.OnRetryRequested += DispatchRefreshRequested;
			// errorHandler is assigned after HandleLoadFinish because SetContext clears it.
			// Assigning it earlier would lose the handler.
			errorHandler = context;
		}

		private void HandleLoadFinish(IMainGalleryContext context, IPathSourceProvider psProvider)
		{
			// Dropping the loader before SetContext means the finished loader cannot fire again
			// while its loading context is disposed.
			SetCurrentLoader(null, null);
			SetContext(context);
			PassPathSourceProviderToHandlers(psProvider);
		}

		private void DispatchRefreshRequested()
		{
			OnRefreshRequested?.Invoke();
		}
	}
}
