/*
 * Loads a Box folder, the root one when no folder id is given, through BoxHelper callbacks and
 * turns the response into an items context or an error context. OnBoxFolderRequestDone is the
 * single callback for both requests. It accepts the response only when the folder is non-null and
 * belongs to the currently loaded project. When the search data asks for subfolders, the loaded
 * folder is wrapped in a recursive search context instead of a plain listing.
 */
using static amazon.lib.Box;
using System;
using amazon.lib;
using aux;
using cde.util;

namespace cde.maingallery
{
    public class BoxItemsLoader : IItemsLoader
    {
        public event Action<IItemsContext> OnSuccess;
        public event Action<BaseErrorContext> OnError;

        private string folderId;
        private readonly string _searchDescription = UserText.GenericCDESearchDescription;
        private SearchParams searchData;
        private PathSource pathSource;
        private IMainGalleryItemId itemToSelect;

        public BoxItemsLoader(string folderId, BaseOpenData baseOpenData)
        {
            this.folderId = folderId;
            this.searchData = baseOpenData.SearchData;
            this.pathSource = baseOpenData.PathSource;
            this.itemToSelect = baseOpenData.ItemToSelect;
        }

        public LoadingContext GetContext() => new LoadingContext(
            CreateTableHeaderPresenter(), 
            _searchDescription,
            pathSource);

        public void Load()
        {
            // A null id and an empty string both select the root folder.
            if (string.IsNullOrEmpty(folderId))
            {
                BoxHelper.RequestRootFolder(OnBoxFolderRequestDone);
            }
            else
            {
                BoxHelper.RequestFolder(folderId, OnBoxFolderRequestDone);
            }
        }

        private void OnBoxFolderRequestDone(ralveto.Project project, ResultInfo result, Folder loadedFolder)
        {
            // A project mismatch or a null folder goes to OnError, whatever the result code says.
            if (LoadedProject.Instance == project && loadedFolder != null)
            {
                OnSuccess?.Invoke(GetItemsContext(result, loadedFolder));
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private IItemsContext GetItemsContext(ResultInfo result, Folder loadedFolder)
        {
            // Only includeSubfolders decides this; the search string is not checked, so an empty
            // one still gives the recursive search context.
            if (searchData != null && searchData.includeSubfolders)
            {
                return new BoxRecursiveSearchContext(
                    loadedFolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    searchData,
                    pathSource,
                    itemToSelect);
            }
            else
            {
                return new BoxItemsContext(
                    loadedFolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(), 
                    pathSource,
                    searchData,
                    itemToSelect);
            }
        }

        /// <summary>
        /// Results that mean no login offer the Box login action; any other failure gets the
        /// generic context built from the result.
        /// </summary>
        private BaseErrorContext GetErrorContext(ralveto.Project project, ResultInfo resultInfo)
        {
            if (!loader.Helper.IsNoLoginResult(resultInfo.res))
            {
                return BaseErrorContext.GetGenericContextByResult(CreateTableHeaderPresenter(), project, resultInfo, _searchDescription, pathSource);
            }
            
            return new LoggedOutErrorContext(
                CreateTableHeaderPresenter(),   
                SingletonShared<IIntegrationLoginUI>.Instance.LoginToBox,
                BoxHelper.NotLoggedInText,
                pathSource, 
                _searchDescription);
        }

        private TableHeaderPresenter CreateTableHeaderPresenter()
        {
            // Box views show every property column, while the Asite and Procore loaders show only
            // the modification date.
            return new TableHeaderPresenter(PropTypeFlags.ALL, BoxItemComparer.Instance);
        }
    }
}
