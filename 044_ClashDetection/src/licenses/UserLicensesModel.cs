/*
 * Holds the user's selectable licenses, the chosen license, a status message and a retry flag, and
 * raises OnModelWasChanges after updates. A license id of -1 means nothing is chosen, which makes
 * IsValid false. RequestToUpdateAsync checks login and connection, marks the request as sent,
 * awaits the license fetch and returns to the UI context. It then filters the list and picks a
 * license, or stores an error message. The early-exit and failure paths set Message before calling
 * Dispose, which keeps the message but clears the license and list.
 */
using amazon.lib;
using aux;
using System;
using System.Collections.Generic;
using vim;
using AppOp = vim.AppOp;
using vim.AppOp;

namespace licenses
{
    public sealed class UserLicensesModel : IDisposable
    {   
        public bool IsValid => CurrentLicense.id != -1;
        
        public UserInfo.License CurrentLicense => _currentLicense;
        public IList<UserInfo.License> Licenses { get; private set; }
        public string Message { get; private set; }
        public bool DoesNeedShowRetryButton { get; private set; }

        private UserInfo.License _currentLicense;
        private bool _wasRequestSent;

        public UserLicensesModel()
        {
            // Starting at id -1 keeps IsValid false until a license is set.
            _currentLicense.id = -1;
        }

        public void SetCurrentLicense(UserInfo.License license)
        {
            _currentLicense = license;
            FireOnModelWasChanges();
        }

        public async void RequestToUpdateAsync()
        {
            if(!UserInfo.IsLogin)
            {
                Message = UserText.GetLocalizedString("Login in Evvirel first");
                DoesNeedShowRetryButton = false;
                
                Dispose();
                return;
            }

            // Both false and null count as no connection.
            bool? isConnected = Web.IsConnected;
            if(isConnected != true)
            {
                Message = UserText.GetLocalizedString("No internet connection");
                DoesNeedShowRetryButton = true;
                
                Dispose();
                return;
            }

            // The current user is captured here. If a different user is current after the await,
            // the result is dropped.
            var waitCacheOrUserWasChanged = UserInfo.CurrentUser;
            WasRequestSent = true;

            ResultInfo licensesRes = await AppOp.Exec.App(appOpName: "Request licenses",
                appOp: RevisionControl.UpdateUserLicensesAsync,
                defResultFunc: RevisionControl.ProcessAsyncExceptionInfo);

            await AppOp.AsyncUtil.SynchronizationContextUI;
            // Going back to false through the setter clears the message and retry flag and raises
            // a change.
            WasRequestSent = false;                         // to update property

            if(waitCacheOrUserWasChanged != UserInfo.CurrentUser)
                return;

            if (licensesRes.IsOk)
            {
                Licenses = new List<UserInfo.License>(UserInfo.CurrentUser.GetLicenses());
                // The list is walked backwards so RemoveAt does not skip the following item. A
                // kept license with the chosen id replaces the stored copy with the fetched data.
                for (int i = Licenses.Count - 1; i >= 0; i--)
                {
                    UserInfo.License license = Licenses[i];
                    // Only licences with a role of COLLABORATOR or above and not frozen stay selectable.
                    if (license.role < UserInfo.UserRole.COLLABORATOR || license.frozen)
                    {
                        Licenses.RemoveAt(i);
                    }
                    else if (_currentLicense.id == license.id)
                    {
                        _currentLicense = license;
                    }
                }

                // Example: with nothing chosen and a fetched list of A below COLLABORATOR, B a
                // collaborator, and C a frozen collaborator, only B stays, and B becomes current.
                if (_currentLicense.id == -1 && Licenses.Count > 0)
                    _currentLicense = Licenses[0];

                // This happens when nothing was chosen and no license survived the filter.
                if (_currentLicense.id == -1)
                {
                    Message = UserText.YouDdontHaveAValidEvvirelLicense;
                    DoesNeedShowRetryButton = true;
                }

                FireOnModelWasChanges();
            }
            else
            {
                string message = $"{UserText.Error} {licensesRes}";

                // Connection errors and cancellations get a connection hint, and a missing license
                // gets the license message. Any other result shows the Error text followed by the
                // result.
                if (licensesRes.res == Result.CONNECTION_ERROR
                    || licensesRes.res == Result.WEB_CENCELED)
                {
                    message = UserText.GetLocalizedString("Failed to receive license list. Check your Internet connection.");
                }
                else if (licensesRes.res == Result.API_USER_HAS_NOT_ACTUAL_LICENSE)
                {
                    message = UserText.YouDdontHaveAValidEvvirelLicense;
                }

                Message = message;
                DoesNeedShowRetryButton = true;

                Dispose();
            }
        }

        public void ResetMessage()
        {
            // No change event is raised here, so the view shows the cleared message only after the
            // next change.
            Message = string.Empty;
            DoesNeedShowRetryButton = false;
        }

        public void Dispose()
        {
            // The field is set directly instead of through WasRequestSent, so Message and the
            // retry flag survive Dispose.
            _currentLicense.id = -1;
            _wasRequestSent = false;
            Licenses = null;
            FireOnModelWasChanges();
        }

        public event Action OnModelWasChanges;

        private void FireOnModelWasChanges()
        {
            OnModelWasChanges?.Invoke();
        }

        /// <summary>
        /// Reset <see cref="Message"/> too
        /// </summary>
        public bool WasRequestSent
        {
            get => _wasRequestSent;
            private set
            {
                // Only a real change clears the message and retry flag, raises OnRequestWasSend
                // when switching to true, and fires a model change.
                if(_wasRequestSent == value)
                    return;

                _wasRequestSent = value;

                Message = string.Empty;
                DoesNeedShowRetryButton = false;

                if(_wasRequestSent) OnRequestWasSend?.Invoke();

                FireOnModelWasChanges();
            }
        }

        public event Action OnRequestWasSend;
    }
}
