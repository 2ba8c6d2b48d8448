/*
 * Presenter for a failed search in subfolders. Its label fills one format with the search string,
 * the folder name and a reason, in that order. The reason is picked like the folder-connect one:
 * no access, not logged in, offline, network, then raw UserInfo. The difference is that the
 * not-logged-in text is taken from the message's Cde. The source text names documents.
 */
using amazon.lib;
using aux;
using loader;
using ui6;

namespace messagesqueue
{
    public class CDESearchInSubfoldersErrorMessagePresenter<VIEW> : BaseMessagePresenter<CDESearchInSubfoldersErrorMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        public CDESearchInSubfoldersErrorMessagePresenter(CDESearchInSubfoldersErrorMessage data, VIEW prefab) : base(data, prefab)
        {

        }

        protected override string GetLabelText()
        {
            string errorReason = GetErrorReasonText(data.Result);
            string text = string.Format(UserText.CDESearchForXInFolderYFailedForSubfoldersReasonFormat, data.SearchStr, data.FolderName, errorReason);

            return text;
        }
        protected override string GetSourceText()
        {
            return UserText.Documents;
        }


        private string GetErrorReasonText(ResultInfo resultInfo)
        {
            Result result = resultInfo.res;

            if (Helper.IsNoAccessResult(result))
            {
                return UserText.CDEFolderNotFound;
            }
            else if (Helper.IsNoLoginResult(result))
            {
                // The login text depends on which Cde the search ran against, so it comes from
                // data.Cde and not from a fixed string.
                return CdeHelper.GetNotLoggedInText(data.Cde);
            }
            else if (Helper.IsOfflineResult(result))
            {
                return UserText.NoInternetConnection;
            }
            else if (result == Result.curl || result == Result.server_dropped)
            {
                return string.Format(UserText.NetworkErrorFormat, resultInfo.UserInfo);
            }

            return resultInfo.UserInfo;
        }
    }
}
