/*
 * Loads a Procore folder, the root one when folderId is null, through ProcoreHelper and reports an
 * items context or an error context. A single callback serves both requests and accepts data only
 * when the folder is non-null and the response belongs to the loaded project. When subfolder
 * search is requested, the folder is wrapped in a recursive search context; otherwise it becomes a
 * plain listing.
 */
using System;
using amazon.lib;
using aux;
using cde.util;

namespace cde.maingallery
{
    public class ProcoreItemsLoader : IItemsLoader
    {
        public event Action<IItemsContext> OnSuccess;
        public event Action<BaseErrorContext> OnError;

        private IMainGalleryItemId itemToSelect;
        private readonly string _searchDescription = UserText.GenericCDESearchDescription;
        private SearchParams searchData;
        /// <summary>
        /// Null means the root folder; any other value is passed as-is to RequestFolder.
        /// </summary>
        private long? folderId;
        private PathSource pathSource;

        public ProcoreItemsLoader(long? folderId, BaseOpenData baseOpenData)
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
            if (folderId == null)
            {
                ProcoreHelper.RequestRootFolder(OnProcoreFolderRequestDone);
            }
            else
            {
                ProcoreHelper.RequestFolder(folderId, OnProcoreFolderRequestDone);
            }
        }

        private void OnProcoreFolderRequestDone(ralveto.Project project, ResultInfo result, amazon.lib.Procore.Folder loadedFolder)
        {
            // A project mismatch or a null folder goes to OnError.
            if (LoadedProject.Instance == project && loadedFolder != null)
            {
                OnSuccess?.Invoke(GetItemsContext(result, loadedFolder));
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private IItemsContext GetItemsContext(ResultInfo result, amazon.lib.Procore.Folder loadedFolder)
        {
            // includeSubfolders alone selects recursive search; the search string is not checked
            // here.
            if (searchData != null && searchData.includeSubfolders)
            {
                return new ProcoreRecursiveSearchContext(
                    loadedFolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    searchData,
                    pathSource,
                    itemToSelect);
            }
            else
            {
                return new ProcoreItemsContext(
                    loadedFolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    pathSource,
                    searchData,
                    itemToSelect);
            }
        }

        /// <summary>
        /// Results that mean no login offer the Procore login action; other failures get the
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
                SingletonShared<IIntegrationLoginUI>.Instance.LoginToProcore,
                ProcoreHelper.NotLoggedInText,
                pathSource, 
                _searchDescription);
        }

        private TableHeaderPresenter CreateTableHeaderPresenter()
        {
            // Only the modification-date column is shown, as in the Asite loader, and items are
            // compared with ProcoreItemComparer.
            return new TableHeaderPresenter(PropTypeFlags.ModificationDate, ProcoreItemComparer.Instance);
        }
    }
}
