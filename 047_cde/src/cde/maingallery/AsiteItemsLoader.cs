/*
 * Loads an Asite folder listing or search result for the gallery and reports the outcome through
 * OnSuccess or OnError. Load takes the root-folder path when no folder id was given and the
 * folder-content path otherwise. Both paths await the shared AsiteFolderLoader, build a
 * folder-tree provider from the root folders, and can run a subfolder search before wrapping the
 * data in an AsiteItemsContext. Missing data, or a response for a project other than the one
 * currently loaded, becomes an error context; a result code meaning no login gives a logged-out
 * context instead.
 */
using System.Linq;
using amazon.lib;
using aux;
using cde.util;
using static ralveto.CDE.Asite;
using static amazon.lib.CDE.Asite;

namespace cde.maingallery
{
    public class AsiteItemsLoader : IItemsLoader
    {
        public event System.Action<IItemsContext> OnSuccess;
        public event System.Action<BaseErrorContext> OnError;
        private readonly Id     _folderId;
        private readonly PathSource _pathSource;
        private readonly SearchParams _searchData;
        /// <summary>
        /// Forwarded unchanged to every AsiteFolderLoader request made by this loader.
        /// </summary>
        private readonly bool _refreshData;
        private IMainGalleryItemId _itemToSelect;
        private string searchDescription => UserText.GenericCDESearchDescription;

        public AsiteItemsLoader(Id folderId, BaseOpenData openData) 
        {
            _folderId = folderId;
            _pathSource  = openData.PathSource;
            _searchData = openData.SearchData;
            _itemToSelect = openData.ItemToSelect;
            _refreshData = openData.RefreshData;
        }
        
        /// <summary>
        /// Describes the gallery while loading, using the same header setup, search description and
        /// path source as the finished and error contexts.
        /// </summary>
        public LoadingContext GetContext() => new LoadingContext(CreateTableHeaderPresenter(), searchDescription, _pathSource);
        
        private TableHeaderPresenter CreateTableHeaderPresenter()
        {
            return new TableHeaderPresenter(PropTypeFlags.ModificationDate, AsiteItemComparer.Instance);
        }

        /// <summary>
        /// Returns at once: both request methods are async void, so results arrive later through
        /// the events, and exceptions thrown inside them cannot be caught by the caller of Load.
        /// </summary>
        public void Load()
        {
            if (_folderId == null)
            {
                RequestRootFolders();
            } 
            else
            {
                RequestFolderContent(_folderId);
            }
            
        }

        private async void RequestRootFolders()
        {
            // rootFolder feeds the folder-tree provider and, when there is no search, is also the
            // listing that is shown.
            var (project, resultInfo, rootFolder) = await AsiteFolderLoader.Instance.GetRootFolders(_refreshData);
            // The loaded-project check turns a response for a project that is no longer open into
            // an error, even if data arrived.
            if (rootFolder!=null &&
                LoadedProject.Instance == project)
            {
                AsiteFoldersTreeInfoProvider folderInfoCollection = new AsiteFoldersTreeInfoProvider(rootFolder);
                // The search runs only when search data exists and asks for subfolders; otherwise
                // the root's child folders are listed with no files.
                if (_searchData != null && _searchData.includeSubfolders)
                {
                    var (project2, answerFile, files) = await AsiteHelper.RequestSearchAsync(_searchData.ValueStr, rootFolder.Folder);
                    if (files != null &&
                        LoadedProject.Instance == project2)
                    {
                        // Search hits become the files, and the root's child folders are still
                        // passed, replaced by an empty array when null.
                        OnSuccess?.Invoke(GetAsiteContext(answerFile, folderInfoCollection, files.ToList(), rootFolder.Folders ?? System.Array.Empty<Folder>()));    
                    } 
                    else
                    {   
                        OnError?.Invoke(GetErrorContext(project, answerFile));
                    }
                }
                else
                {
                    OnSuccess?.Invoke(GetAsiteContext(resultInfo, folderInfoCollection, folders: rootFolder.Folders ?? System.Array.Empty<Folder>()));
                }
            }
            else
            {    
                OnError?.Invoke(GetErrorContext(project, resultInfo));
            }
        }

        /// <summary>
        /// A subfolder search here needs three awaited requests in order: root folders, the
        /// folder's content, then the search. For example, a folder id with includeSubfolders true
        /// runs root, then content, then search; without a search it stops after content.
        /// </summary>
        private async void RequestFolderContent(Id folderId)
        {
            // The root tree is fetched even when a subfolder is requested, because the tree
            // provider below is built from it.
            var (rootFolderRequestProject, rootFolderRequestResultInfo, rootFolderRequestResultData) = await AsiteFolderLoader.Instance.GetRootFolders(_refreshData);
            // Only missing root data stops here; the project is checked on the later content
            // response.
            if (rootFolderRequestResultData == null)
            {
                OnError?.Invoke(GetErrorContext(rootFolderRequestProject, rootFolderRequestResultInfo));
                return;
            }            
            var (loadFolderRequestProject, loadFolderRequestResultInfo, loadFolderRequestResultData) = await AsiteFolderLoader.Instance.GetFolderContent(folderId, _refreshData);
            if (loadFolderRequestResultData!=null &&
                LoadedProject.Instance == loadFolderRequestProject)
            {
                AsiteFoldersTreeInfoProvider folderInfoCollection = new AsiteFoldersTreeInfoProvider(rootFolderRequestResultData);
                if (_searchData != null && _searchData.includeSubfolders)
                {
                    // The search is scoped to the requested folder, not to the root.
                    var (searchRequestProject, searchRequestResultInfo, searchRequestResultData) = await AsiteHelper.RequestSearchAsync(_searchData.ValueStr, loadFolderRequestResultData.Folder);
                    if (searchRequestResultData != null &&
                        LoadedProject.Instance == searchRequestProject)
                    {
                        // Unlike the root path, the current folder is passed so the context knows
                        // which folder it is showing.
                        OnSuccess?.Invoke(GetAsiteContext(searchRequestResultInfo, folderInfoCollection, searchRequestResultData.ToList(), loadFolderRequestResultData.Folders, loadFolderRequestResultData.Folder));    
                    } 
                    else 
                    {
                        OnError?.Invoke(GetErrorContext(loadFolderRequestProject, searchRequestResultInfo));
                    }
                }
                else 
                {
                    OnSuccess?.Invoke(GetAsiteContext(loadFolderRequestResultInfo, folderInfoCollection, 
                        loadFolderRequestResultData.Files, loadFolderRequestResultData.Folders, loadFolderRequestResultData.Folder));
                }
            } 
            else
            {
                OnError?.Invoke(GetErrorContext(loadFolderRequestProject, loadFolderRequestResultInfo));
            }
        }

        /// <summary>
        /// Called only after the data checks pass; the offline flag comes from the result code, and
        /// each call creates a new header presenter.
        /// </summary>
        private IItemsContext GetAsiteContext(ResultInfo resultInfo, AsiteFoldersTreeInfoProvider foldersTreeInfoProvider, 
            System.Collections.Generic.IReadOnlyList<File> files = null, System.Collections.Generic.IReadOnlyList<Folder> folders = null, Folder currentFolder = null)
        {
            return  new AsiteItemsContext(
                GalleryLoaderHelper.IsResultConsideredOffline(resultInfo.res), 
                CreateTableHeaderPresenter(),
                foldersTreeInfoProvider, 
                folders,
                files,
                currentFolder,
                _pathSource,
                _searchData,
                _itemToSelect);
        
        }

        /// <summary>
        /// Result codes that mean no login give a logged-out context whose action logs into Asite
        /// for the current project region; every other failure uses the generic context built from
        /// the result.
        /// </summary>
        private BaseErrorContext GetErrorContext(ralveto.Project project, ResultInfo resultInfo)
        {
            if (!loader.Helper.IsNoLoginResult(resultInfo.res))
            {
                return BaseErrorContext.GetGenericContextByResult(CreateTableHeaderPresenter(), project, resultInfo, searchDescription, _pathSource);
            }
            
            return new LoggedOutErrorContext(
                CreateTableHeaderPresenter(),  
                SingletonShared<IIntegrationLoginUI>.Instance.LoginToAsiteWithCurrentProjectRegion, 
                AsiteHelper.NotLoggedInText, 
                _pathSource, 
                searchDescription);
        }
    }
}
