/*
 * Presenter for a failed folder connection. Its label puts the folder name and a reason into one
 * format string, and its source text names project integrations. The reason is picked by testing
 * the result in a fixed order: no access, not logged in, offline, then a curl or server_dropped
 * result. The first test that matches wins. Network results wrap the result's UserInfo in a
 * network-error format; any other result shows UserInfo as it is.
 */
using amazon.lib;
using aux;
using loader;
using ui6;
using UnityEngine.Pool;

namespace messagesqueue
{
    public class BoxFolderConnectErrorMessagePresenter<VIEW> : BaseMessagePresenter<BoxFolderConnectErrorMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        public BoxFolderConnectErrorMessagePresenter(BoxFolderConnectErrorMessage data, VIEW prefab) : base(data, prefab)
        {

        }

        protected override string GetLabelText()
        {
            return string.Format(UserText.FailedToConnectBoxFolderFormat, data.FolderName, GetErrorReasonText(data.ResultInfo));
        }
        protected override string GetSourceText()
        {
            return UserText.ProjectIntegrations;
        }


        private string GetErrorReasonText(ResultInfo resultInfo)
        {
            Result result = resultInfo.res;

            if (Helper.IsNoAccessResult(result))
            {
                // A no-access result is shown as the folder not being found.
                return UserText.CDEFolderNotFound;
            }
            else if (Helper.IsNoLoginResult(result))
            {
                return BoxHelper.NotLoggedInText;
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
