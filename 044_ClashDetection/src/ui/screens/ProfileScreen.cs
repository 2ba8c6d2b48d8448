/*
 * Shows the profile screen with profile, password and integrations tabs. It repaints only the
 * active tab, and only when a repaint was requested and its holder is visible. Error and warning
 * messages go to the active tab while the screen is shown. Opening the screen while authorization
 * is still needed opens the login screen's sign-in panel instead. The nested Controller shows or
 * hides the screen as the feature state enters or leaves the profile state.
 */
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using @async;
using aux;
using vim;
using AppOp = vim.AppOp;
using tfa;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    public class ProfileScreen : ui.common.Screen
    {
        #region Fields
        
        [SerializeField] private ProfileAnimator animator;
        [SerializeField] private Element close;
        [SerializeField] private ProfileTabController profileTabController;
        [SerializeField] private PasswordTabController passwordTabController;
        [SerializeField] private IntegrationsTabController integrationsTabController;
        private bool _needToBeRepainted;
        
        #endregion
        
        
        #region Public and internal fields and properties
        
        
        /// <summary>
        /// Hiding is always allowed. A request to show while authorization is needed opens sign-in,
        /// and this screen stays minimized.
        /// </summary>
        public override bool Minimized
        {
            get { return OriginalState; }
            set
            {
                if ( OriginalState == value )
                {
                    return;
                }

                if ( RevisionControl.NeedAuthorization && value == false )
                {
                    LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
                    return;
                }
                
                OriginalState = value;
            }
        }

        #endregion

        #region Init
        
        protected override void Awake()
        {
            base.Awake();

            close.clickCallback += Close;
        }

        protected override void Start()
        {
            base.Start();

            // The profile and integrations tabs get the screen's holder, while the password tab
            // needs none.
            profileTabController.Initialize(Holder);
            passwordTabController.Initialize();
            integrationsTabController.Initialize(Holder);

            // Repaints follow tab switches, connection changes, user-data changes and user logins.
            animator.OnCurrentTabWasChanged += FireRepaintRequest;

            Web.OnConnectionChanged += (bool _) => { FireRepaintRequest(); };
            
            amazon.lib.RevisionControl.OnCurrentUserDataChanged += _ => { FireRepaintRequest(); };

            amazon.lib.RevisionControl.OnCurrentUserLogin += FireRepaintRequest;
        }
        
        protected override void ViewWillAppear()
        {
            Trace.ErrorReceiver += ReceiveError;
            Trace.WarningReceiver += ReceiveError;
            // User data is loaded asynchronously on every appearance. The password tab sees the
            // result only when the task completes.
            UpdateUserInfoAsync().HandleExceptions();
            FireRepaintRequest();
        }

        protected override void ViewDidAppear()
        {
            // The profile state is set only after the screen has appeared, and ViewWillDisappear
            // reverts it only if it is still current.
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROFILE_SCREEN;
        }

        protected override void ViewWillDisappear()
        {
            Trace.ErrorReceiver -= ReceiveError;
            Trace.WarningReceiver -= ReceiveError;

            ResetMessages();

            if ( FeaturesController.Instance.CurrentState == ScreensEnum.PROFILE_SCREEN )
            {
                FeaturesController.Instance.RevertState();
            }
        }

        #endregion

        #region Work
        
        /// <summary>
        /// Only the profile and password tabs show messages; a message that arrives on the
        /// integrations tab is not shown.
        /// </summary>
        private void ReceiveError(string message, string title)
        {
            if ( animator.CurrentTab == ProfileAnimator.Tabs.PROFILE )
            {
                profileTabController.SetProfileError(message);
            }
            else if ( animator.CurrentTab == ProfileAnimator.Tabs.PASSWORD )
            {
                passwordTabController.ErrorMessage = message;
            }
        }
        
        private void ReceiveConfirmation(string message, string okTitle, string cancelTitle, System.Action<bool> action)
        {
            Debug.LogError("confirmation is not supported");
        }

        private void ReceiveDecision(UserDecisionEnum decision)
        {
            Debug.LogError("receive decision is not supported");
        }

        #endregion

        #region Work with profile settings tab

        private void FireRepaintRequest()
        {
            _needToBeRepainted = true;
        }
        #endregion

        #region Update
        
        private void Update()
        {
            // While the holder is hidden, the flag stays set, so a pending repaint happens once
            // the screen is visible again.
            if ( !iGUIHelper.IsVisible(Holder) )
            {
                return;
            }

            if ( _needToBeRepainted )
            { 
                // The flag is cleared after Repaint, so a request raised during Repaint is
                // absorbed in this same pass.
                Repaint();
                _needToBeRepainted = false;
            }
        }
        
        private void Repaint()
        {
            // Only the current tab is refreshed, and the other tabs wait until they are selected.
            close.enabled = true;

            if ( animator.CurrentTab == ProfileAnimator.Tabs.PROFILE )
            {
                profileTabController.Refresh();
                return;
            }
            
            if ( animator.CurrentTab == ProfileAnimator.Tabs.PASSWORD )
            {
                passwordTabController.Repaint();
                return;
            }
            
            if (animator.CurrentTab == ProfileAnimator.Tabs.INTEGRATIONS)
            {
                integrationsTabController.Repaint();
            }
        }

        #endregion

        #region Events handlers
        
        private void ResetMessages()
        {
            // Messages are reset in the profile and password tabs.
            profileTabController.ResetMessage();
            passwordTabController.ResetMessage();
        }

        private void Close()
        {
            Minimized = true;
        }
        
        private async Task UpdateUserInfoAsync()
        {
            // The user info is cleared before the request, so the password tab has none while it
            // loads or after a failure.
            passwordTabController.UserInfo = null;
            
            // The awaited value's second item holds the result and user-data pair. On an
            // exception, the fallback gives the processed error info and no data.
            var result = ( await AppOp.Exec.AppForeground<( ResultInfo, amazon.lib.RevisionControl.UserDataInfo )>( "Get user data", amazon.lib.RevisionControl.GetUserDataAsync,
                ( ex ) => ( amazon.lib.RevisionControl.ProcessAsyncExceptionInfo( ex ), null ) ) ).Item2;
            var resultInfo = result.Item1;
            var res        = result.Item2;
            
            // Data is kept only when the result reports success.
            passwordTabController.UserInfo = resultInfo.IsOk ? res : null;
        }
        #endregion

        #region Inner Classes

        /// <summary>
        /// Lives for the whole run and shows or hides the profile screen as the feature state
        /// changes. It also reports which transitions should update history.
        /// </summary>
        public sealed class Controller
        {
            public static Controller Instance => LSingleton<Controller>.Instance;

            public Controller()
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
                Singleton<FeaturesController>.Instance.UpdateHistoryValidators += IsNeedUpdateHistory;

            }

            ~Controller()
            {
                if ( Singleton<FeaturesController>.Instance != null )
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
                    Singleton<FeaturesController>.Instance.UpdateHistoryValidators -= IsNeedUpdateHistory;
                }
            }

            /// <summary>
            /// Returns false when leaving any of the four region or SharePoint URL entry screens,
            /// and true for every other source state.
            /// </summary>
            private bool IsNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
            {
                switch ( from )
                {
                    case ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN:
                    case ScreensEnum.SELECT_ASITE_REGION_SCREEN_CONNECT:
                    case ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN:
                    case ScreensEnum.ENTER_SHAREPOINT_URL_CONNECT:
                        return false;
                }
                return true;
            }
            
            private void ProcessStateChanging( ScreensEnum from, ScreensEnum to )
            {
                // Boxes and modal screens open on top, so they do not change this screen's
                // visibility.
                if ( to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN )
                {
                    return;
                }

                bool isScreenVisible = Singleton<ProfileScreen>.IsInstantiated() &&
                                       !Singleton<ProfileScreen>.Instance.Minimized;

                // The screen must be visible only when the target is the profile state. Example:
                // going from the profile state to any other listed state makes it visible but not
                // required, so it gets minimized.
                bool mustBeVisible = to == ScreensEnum.PROFILE_SCREEN;
                
                if ( mustBeVisible != isScreenVisible )
                {
                    Singleton<ProfileScreen>.Instance.Minimized = !mustBeVisible;
                }
            }
        }

        #endregion
    }
}
