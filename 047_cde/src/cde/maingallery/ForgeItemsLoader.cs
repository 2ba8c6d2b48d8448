/*
 * Loads Forge data for the gallery along four paths, chosen in Load by two questions: is a
 * non-empty subfolder search requested, and was a folder id given. Each ForgeHelper request has
 * its own callback. The callback checks that the response belongs to the loaded project and that
 * its data holders are non-null, then wraps them in the matching context: root search, folder
 * search, root shortcuts or folder listing. A failed check produces an error context, or a
 * logged-out one that offers the Forge login.
 */
using System;
using amazon.lib;
using aux;
using cde.util;
using ralveto;
using static amazon.lib.Forge;

namespace cde.maingallery
{
    public class ForgeItemsLoader : IItemsLoader
    {
        public event Action<IItemsContext> OnSuccess;
        public event Action<BaseErrorContext> OnError;

        private string folderId;
        private string folderTitle;
        private readonly string _searchDescription = UserText.ForgeSearchDescription;
        private SearchParams searchData;
        private PathSource pathSource;
        private IMainGalleryItemId itemToSelect;

        public ForgeItemsLoader(string folderId, string folderTitle, BaseOpenData baseOpenData)
        {
            this.folderId = folderId;
            // A null title falls back to the Forge project title; the folder search context later
            // receives this value.
            this.folderTitle = folderTitle ?? ForgeHelper.ForgeProjectTitle;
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
            // A search needs all three conditions. If one fails, for example ValueStr is empty
            // while includeSubfolders is true, the browsing path runs and the search data is still
            // passed into that context.
            if (searchData != null 
                && !string.IsNullOrEmpty(searchData.ValueStr) 
                && searchData.includeSubfolders)
            {
                if (string.IsNullOrEmpty(folderId))
                {
                    // A search from the root first needs the top folders; the search context is
                    // built from them rather than from a search response.
                    ForgeHelper.RequestRootFolders(OnRootSearchRequestDone);
                }
                else
                {
                    ForgeHelper.RequestSearchInSubfolders(folderId, searchData.ValueStr, OnSearchRequestDone);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(folderId))
                {
                    ForgeHelper.RequestRootFolders(OnRootFoldersRequestDone);
                }
                else
                {
                    // One request returns both folder info and contents, and the callback requires
                    // both to be non-null.
                    ForgeHelper.RequestFolderInfoAndContents(folderId, OnFolderRequestDone);
                }
            }
        }

        private void OnRootSearchRequestDone(ralveto.Project project, ResultInfo result, AnswerTopFolders foldersHolder)
        {
            if (LoadedProject.Instance == project && foldersHolder != null)
            {
                ForgeRootSearchContext context = new ForgeRootSearchContext(
                    foldersHolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    pathSource,
                    searchData, 
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        /// <summary>
        /// The folder id and title given to the context come from this loader's fields, not from
        /// the response.
        /// </summary>
        private void OnSearchRequestDone(ralveto.Project project, ResultInfo result, AnswerFolderContents contentsHolder)
        {
            if (LoadedProject.Instance == project && contentsHolder != null)
            {
                ForgeFolderSearchContext context = new ForgeFolderSearchContext(
                    folderId,
                    folderTitle,
                    contentsHolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    pathSource,
                    searchData,
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        /// <summary>
        /// Same root-folders request as the root search, but the result is shown as a shortcut
        /// context.
        /// </summary>
        private void OnRootFoldersRequestDone(ralveto.Project project, ResultInfo result, AnswerTopFolders foldersHolder)
        {
            if (LoadedProject.Instance == project && foldersHolder != null)
            {
                ForgeShortcutContext context = new ForgeShortcutContext(
                    foldersHolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    pathSource,
                    searchData, 
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private void OnFolderRequestDone(ralveto.Project project, ResultInfo result, AnswerFolderInfo infoHolder, AnswerFolderContents contentsHolder)
        {
            if (LoadedProject.Instance == project && infoHolder != null && contentsHolder != null)
            {
                ForgeFolderContext context = new ForgeFolderContext(
                    infoHolder,
                    contentsHolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(),
                    pathSource,
                    searchData,
                    itemToSelect);
                OnSuccess?.Invoke(context);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        /// <summary>
        /// Results that mean no login offer the Forge login action; other failures get the generic
        /// context with the Forge search description.
        /// </summary>
        private BaseErrorContext GetErrorContext(ralveto.Project project, ResultInfo resultInfo)
        {
            if (!loader.Helper.IsNoLoginResult(resultInfo.res))
            {
                return BaseErrorContext.GetGenericContextByResult(CreateTableHeaderPresenter(), project, resultInfo, _searchDescription, pathSource);
            }
                
            return new LoggedOutErrorContext(
                CreateTableHeaderPresenter(),   
                SingletonShared<IIntegrationLoginUI>.Instance.LoginToForge,
                ForgeHelper.NotLoggedInText,
                pathSource, 
                _searchDescription);
        }

        private TableHeaderPresenter CreateTableHeaderPresenter()
        {
            // Forge views show all property columns, compared with ForgeItemComparer.
            return new TableHeaderPresenter(PropTypeFlags.ALL, ForgeItemComparer.Instance);
        }
    }
}
