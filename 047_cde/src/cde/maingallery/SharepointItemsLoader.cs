/*
 * Loads SharePoint libraries, folders or search results for the gallery through SharepointHelper
 * callbacks. Load splits on whether a non-empty subfolder search is requested and whether a folder
 * id was given. A folder search also needs the SPFolder object, which comes from the open data or,
 * when that is missing, from an extra folder request that then starts the search. Each callback
 * checks that the response belongs to the loaded project and that its data is non-null before
 * building one of four contexts: root search, folder search, root libraries or folder listing.
 * Failures become a generic or logged-out error context.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using cde.util;
using ralveto;
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
    public sealed class SharepointItemsLoader : IItemsLoader
    {
        public event Action<IItemsContext> OnSuccess;
        public event Action<BaseErrorContext> OnError;

        private  string folderId;
        /// <summary>
        /// True when opening a library, or a folder whose IsRoot is true; its negation is the last
        /// argument of every RequestFolder call here.
        /// </summary>
        private  bool isLibraryRoot;
        /// <summary>
        /// Starts from the open data and is replaced when a folder is fetched for a search;
        /// HandleSearchRequestDone reads this field.
        /// </summary>
        private  SPFolder folder;
        private  SearchParams searchData;
        private  PathSource pathSource;
        private  IMainGalleryItemId itemToSelect;
        private readonly string searchDescription = UserText.SharepointSearchDescription;

        public SharepointItemsLoader(string folderId, SharepointOpenData openData)
        {
            this.folderId = folderId;
            this.folder = openData.Folder;
            this.searchData = openData.SearchData;
            this.pathSource = openData.PathSource;
            this.itemToSelect = openData.ItemToSelect;
            isLibraryRoot = openData.Library != null || (folder?.IsRoot == true);
        }

        public LoadingContext GetContext() => new LoadingContext(
            CreateTableHeaderPresenter(),
            searchDescription,
            pathSource);

        public void Load()
        {
            // A search needs search data, a non-empty value and includeSubfolders; otherwise the
            // browsing path below runs.
            if (searchData != null
                && !string.IsNullOrEmpty(searchData.ValueStr)
                && searchData.includeSubfolders)
            {
                if (string.IsNullOrEmpty(folderId))
                {
                    // A root search starts from the library list, like the root listing below but
                    // with a different callback.
                    SharepointHelper.RequestRootFolders(HandleRootSearchRequestDone);
                    return;
                }
                
                // With the folder object at hand the search starts at once; otherwise the folder
                // is first fetched by id. For example, a folder id with no Folder in the open data
                // takes two requests: the folder, then the search.
                if (folder != null)
                {
                    SharepointHelper.RequestSearchInSubfolders(folder, searchData.ValueStr, HandleSearchRequestDone);
                }
                else 
                {
                    SharepointHelper.RequestFolder(folderId, HandleLoadFolderForSearchRequestDone, !isLibraryRoot);
                }
                return;
            }

            if (string.IsNullOrEmpty(folderId))
            {
                SharepointHelper.RequestRootFolders(HandleRequestRootFoldersResponse);
                return;
            }
            
            SharepointHelper.RequestFolder(folderId, HandleRequestFolderResponse, !isLibraryRoot);
        }

        private void HandleRootSearchRequestDone(ralveto.Project project, ResultInfo result, List<SPLibrary> libraries)
        {
            if (LoadedProject.Instance == project && libraries != null)
            {
                SharepointRootSearchContext context = new SharepointRootSearchContext(
                    libraries,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    pathSource,
                    searchData,
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(in result, project));
            }
        }
        
        private void HandleLoadFolderForSearchRequestDone(ralveto.Project project, ResultInfo result, SPFolder folder)
        {
            if (LoadedProject.Instance == project && folder != null)
            {
                // Stored because HandleSearchRequestDone receives only the matching folders and
                // files, yet its context needs the searched folder.
                this.folder = folder;
                SharepointHelper.RequestSearchInSubfolders(folder, searchData.ValueStr, HandleSearchRequestDone);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(in result, project));
            }
        }

        /// <summary>
        /// Both collections must be non-null; empty ones are accepted and give a context with no
        /// items.
        /// </summary>
        private void HandleSearchRequestDone(ralveto.Project project, ResultInfo result, IReadOnlyCollection<SPFolder> folders, IReadOnlyCollection<SPFile> files)
        {
            if (LoadedProject.Instance == project && folders != null && files != null)
            {
                SharepointFolderSearchContext context = new SharepointFolderSearchContext(
                    folder,
                    folders,
                    files,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    pathSource,
                    searchData,
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(in result, project));
            }
        }
        
        private void HandleRequestRootFoldersResponse(ralveto.Project project, ResultInfo result, List<SPLibrary> libraries)
        {
            if (LoadedProject.Instance == project && libraries != null)
            {
                ResultInfo resultInfo;
                // Root libraries get the date-only header; every other SharePoint context,
                // including error contexts, shows all columns.
                SharepointRootFoldersItemsContext context = new SharepointRootFoldersItemsContext(
                    libraries,
                    SPSite.FromProject(project,  out resultInfo),
                    pathSource,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(dateOnly: true), 
                    searchData,
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(in result, project));
            }
        }

        private void HandleRequestFolderResponse(ralveto.Project project, ResultInfo result, SPFolder folder)
        {
            if (LoadedProject.Instance == project && folder != null)
            {
                SharepointFolderItemsContext context = new SharepointFolderItemsContext(
                    folder,
                    pathSource,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    searchData, 
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(in result, project));
            }
        }
        
        /// <summary>
        /// Results that mean no login use the Login action reached through
        /// SharepointHelper.GetCde(); other failures use the generic context with the SharePoint
        /// search description.
        /// </summary>
        private BaseErrorContext GetErrorContext(in ResultInfo result, ralveto.Project project)
        {
            if (!loader.Helper.IsNoLoginResult(result.res))
            {
                return BaseErrorContext.GetGenericContextByResult(CreateTableHeaderPresenter(dateOnly: false), project, result, searchDescription, pathSource);
            }

            return new LoggedOutErrorContext(
                CreateTableHeaderPresenter(dateOnly: false), 
                SharepointHelper.GetCde().nn.Login,
                SharepointHelper.NotLoggedInText,
                pathSource,
                searchDescription);
        }

        /// <summary>
        /// dateOnly chooses between only the modification date and all properties; only the
        /// root-libraries listing passes true.
        /// </summary>
        private TableHeaderPresenter CreateTableHeaderPresenter(bool dateOnly = false)
        {
            return new TableHeaderPresenter(dateOnly ? PropTypeFlags.ModificationDate : PropTypeFlags.ALL, SharepointItemComparer.Instance);
        }
    }
}
