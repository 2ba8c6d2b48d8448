/*
 * Reports failures from searching in subfolders without repeating itself. Each failed result is
 * sorted into one of five error kinds, and only the first result of each kind is queued as a
 * message along with the search text, folder name and cde. The set of seen kinds lives as long as
 * the instance, so a new instance starts with no kinds seen.
 */
using System.Collections.Generic;
using amazon.lib;
using aux;

namespace cde.maingallery
{
    public class SearchErrorOutput
    {
        public enum SearchError
        {
            OFFLINE,
            NOT_LOGGED_IN,
            FOLDER_NOT_FOUND,
            SERVER_ERROR,
            UNKNOWN_ERROR
        }

        string searchRequest;
        string searchFolderName;
        NN<ICde> cde;
        HashSet<SearchError> processedErrors;

        public SearchErrorOutput(string searchRequest, string searchFolderName, NN<ICde> cde)
        {
            this.searchRequest = searchRequest;
            this.searchFolderName = searchFolderName;
            this.cde = cde;
            processedErrors = new HashSet<SearchError>();
        }

        public void Log(ResultInfo result)
        {
            SearchError searchError = GetSearchError(result.res);
            // For example, offline, offline, then a server error queue two messages, because the
            // second offline result is dropped.
            if (!processedErrors.Contains(searchError))
            {
                LogNewMessage(result);
                processedErrors.Add(searchError);
            }
        }

        void LogNewMessage(ResultInfo resultInfo)
        {
            LSingleton<messagesqueue.MessagesQueue>.Instance.AddCDESearchInSubfoldersErrorMessage(
                searchRequest,
                searchFolderName,
                resultInfo,
                cde);
        }

        SearchError GetSearchError(Result result)
        {
            // The order of these checks settles overlaps: a result accepted by more than one
            // helper gets the first matching kind.
            if (loader.Helper.IsNoAccessResult(result))
            {
                return SearchError.FOLDER_NOT_FOUND;
            }
            else if (loader.Helper.IsNoLoginResult(result))
            {
                return SearchError.NOT_LOGGED_IN;
            }
            else if (loader.Helper.IsOfflineResult(result))
            {
                return SearchError.OFFLINE;
            }
            else if (result == Result.AWS_NO_BOX_OBJECT || result == Result.AWS_EXCODE)
            {
                return SearchError.SERVER_ERROR;
            }
            else
            {
                return SearchError.UNKNOWN_ERROR;
            }
        }
    }
}
