/*
 * Drives the account area of the toolbar: a combo box menu, a user name label, a region label and
 * a connection indicator. Start either shuts the component down for a consolidated binary, or
 * wires the menu's click, collapse and expand handlers and subscribes Refresh to language,
 * connection, login and logout events. Refresh reads the current user and the connection monitor's
 * static flags and rewrites every display present, so each of these events leads to the same full
 * redraw.
 */
using application.logic;
using aux;
using UnityEngine;
using ui.screens;
using amazon.lib;
using Localization;
using vim;

namespace ui.common
{
    [RequireComponent(typeof(ComboBox))]
    public sealed class AccountToolbar : MonoBehaviour
    {
        [SerializeField]
        private Element userTitleElement = default;
        [SerializeField]
        private Element regionNameElement = default;
        [SerializeField]
        private MultistateButton onlineIndicatorElement = default;
        
        private ComboBox comboBox;
        /// <summary>
        /// Mirrors ComboBox.Expanded so the visibility observer registered in Start can follow
        /// whether the menu is open; it holds false until Start copies the real value.
        /// </summary>
        private EventedProperty<bool> expandedComboBoxProp = new EventedProperty<bool>(false);

        private void Awake()
        {
            comboBox = GetComponent<ComboBox>();
        }

        void Start()
        {
            // In a consolidated binary the menu, name label and indicator are hidden, and the
            // component disables itself before any handler is subscribed, so Refresh never runs
            // there. The region label is left as it is.
            bool isConsolidated = config.StartupSettings.IsBinaryConsolidated;
            if (isConsolidated)
            {
                this.comboBox.gameObject.SetActive(false);
                if (userTitleElement != null)
                {
                    userTitleElement.setEnabled(false);
                }

                if (onlineIndicatorElement != null)
                {
                    onlineIndicatorElement.setEnabled(false);
                }
            }

            this.enabled = !isConsolidated;
            if (!this.enabled)
            {
                return;
            }
            
            comboBox.Items.OnItemWasClicked += (id) =>
            {
                // Item 0 opens the profile screen; any other item id starts the logout flow, whose
                // task is not awaited and whose exceptions go to HandleExceptions.
                if (id == 0)
                {
                    FeaturesController.Instance.CurrentState = ScreensEnum.PROFILE_SCREEN;
                }
                else
                {

                    RevisionControl.LogoutWithSyncQuestionAsync().HandleExceptions();
                }
            };


            comboBox.Items.Holder.clickCallback += () => {
                comboBox.Expanded = false;
            };

            comboBox.OnExpandedChanged += (expanded) => {
                expandedComboBoxProp.Value = expanded;
                // Opening the menu with no signed-in user is undone at once, and the sign-in page
                // of the login screen is shown instead.
                if (expanded && UserInfo.CurrentUser == null)
                {
                    comboBox.Expanded = false;

                    LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
                }
            };
            
            expandedComboBoxProp.Value = comboBox.Expanded;
            IGUIMsg_VisibilityObserver.RegisterS(expandedComboBoxProp);
            
            LocalizationImpl.Instance.OnLanguageWasChanged += Refresh;
            ConnectionStatusMonitor.Instance.OnConnectionChanged += Refresh;
            amazon.lib.RevisionControl.OnCurrentUserLogin += Refresh;
            // The logout error flag is ignored, so the display is rebuilt the same way either way.
            amazon.lib.RevisionControl.OnCurrentUserLogout += (errorHappened) => { Refresh(); };

            Refresh();
        }

        NetworkControl net => Singleton<NetworkControl>.Instance;
        private void Refresh()
        {
            var user = UserInfo.CurrentUser;

            if (userTitleElement != null)
            {
                // Shows the first name plus the last name's initial: FirstName "Ann" with LastName
                // "Lee" gives "Ann L", an empty last name gives "Ann", and no user gives the
                // log-in text. The tooltip carries the full name.
                userTitleElement.Title = user != null ? (!string.IsNullOrEmpty(user.LastName) ?
                    user.FirstName + " " + user.LastName[0] : user.FirstName) : aux.UserText.LogInTitle;
                userTitleElement.Tooltip = user?.FullName ?? aux.UserText.LogInTitle;
            }
            
            if (regionNameElement != null)
            {
                vim.ServerNode serverRegion = UserInfo.CurrentUser?.ServerRegion;
                regionNameElement.Title = LoginHelper.RegionName(serverRegion);
            }

            if (onlineIndicatorElement != null)
            {
                bool isUserOnlineStatus = ConnectionStatusMonitor.sIsUserConnected;
                bool isInternetConnected = ConnectionStatusMonitor.sIsInternetConnected;
                // Both flags true means server and WAN, internet only means WAN, and neither means
                // offline. The remaining case, user connected without internet, is logged as an
                // error and shown as offline.
                if (isUserOnlineStatus && isInternetConnected)
                {
                    onlineIndicatorElement.CurrentState = (int)MultistateButton.State.ServerAndWAN;
                }
                else if (!isUserOnlineStatus && isInternetConnected)
                {
                    onlineIndicatorElement.CurrentState = (int) MultistateButton.State.WAN;
                }
                else if (!isUserOnlineStatus && !isInternetConnected)
                {
                    onlineIndicatorElement.CurrentState = (int) MultistateButton.State.OfflineMode;
                }
                else
                {
                    Debug.LogError("unexpected connection state");
                    onlineIndicatorElement.CurrentState = (int) MultistateButton.State.OfflineMode;
                }
            }
        }
    }
}
