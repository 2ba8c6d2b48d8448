/*
 * Runs the sign-in overlay, which switches between the credentials panel, second-factor, proxy
 * settings and SSO panels through VisibilityState. Each frame, Update toggles the panels in Tick
 * and applies any repaint queued by FireRepaintRequest, so state changes only set a flag. Errors
 * and confirmations arrive through the Trace receivers while the screen is shown and end up in
 * ErrorMessage, which drives the error area. A sign-in attempt runs asynchronously, and
 * IsBackgroundProcessActive keeps a second attempt from starting meanwhile. The nested Controller
 * minimizes the screen when the feature state leaves the modal-screen state.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using @async;
using aux;
using vim;
using sso;
using tfa;
using ui.common;
using ui.text;
using UnityEngine;


namespace ui.screens
{
    public sealed class LoginScreen : ui.common.Screen
    {
        #region Fields
        
        [Header( "Common" )]
        [SerializeField] private GUIProxySettings proxyContent;
        [SerializeField] private iGUI.iGUIContainer loginContent;
        [SerializeField] private TwoFactorAuthentificationController tfaController;
        
        [Space]
        [SerializeField] private Area tabHotkeyElement;
        [SerializeField] private Area screenBlockerElement;
        
        [Header( "Tool bar" )]
        [SerializeField] private Animatable progressIndicatorElement;
        [SerializeField] private Element proxyButton;
        [SerializeField] private Element quitButon;
        
        [Header( "Sign in" )]
        [SerializeField] private Element forgotPassword;
        [SerializeField] private Element signUp;
        
        [Space]
        [SerializeField] private TextControl login;
        [SerializeField] private TextControl password;
        [SerializeField] private RegionsDropdown regions;
        
        
        [Space]
        [SerializeField] private Element credentialsElement;
        
        [Header( "SSO" )]
        [SerializeField] private Area signInWithSSOElement;
        [SerializeField] private SSOSignInController ssoController;
        
        [Header( "Errors" )]
        [SerializeField] private Animatable transparencyAnimation;
        [SerializeField] private Element errorMessageElement;
        [SerializeField] private iGUI.iGUIElement errorButtons;
        [SerializeField] private Element errorOk;
        [SerializeField] private Element errorCancel;
        
        [Header( "Contact Us" )]
        [SerializeField] private Area contactUsGroup;

        private bool _isBackgroundProcessActive;
        /// <summary>
        /// Starts at None, and stays there until a Show call or a panel switch. While it is None,
        /// the Minimized setter ignores every change.
        /// </summary>
        private InternalVisibilityState _visibilityState = InternalVisibilityState.None;
        /// <summary>
        /// Repaint flag consumed once per frame in Update, so several requests in one frame cause a
        /// single repaint.
        /// </summary>
        private bool needToBeRepainted;
        private string _errorMessage;
        /// <summary>
        /// Set by a confirmation; cleared once the user answers it or a plain error replaces it.
        /// </summary>
        private Action<bool> confirmationAction;
        
        public enum InternalVisibilityState
        {
            None = -1,
            SignIn = 0,
            TFA = 1,
            Proxy = 2,
            SSO = 3
        }
        #endregion

        #region Properties

        public static LoginScreen Instance => Singleton<LoginScreen>.Instance;

        public InternalVisibilityState VisibilityState
        {
            get { return _visibilityState; }

            // Equal values return early. A real change reloads region data only while the screen
            // is open, and always queues a repaint.
            private set
            {
                if ( _visibilityState == value )
                {
                    return;
                }

                _visibilityState = value;

                if ( Minimized == false )
                {
                    UpdateData();
                }

                FireRepaintRequest();
            }
        }
        
        public override bool Minimized
        {
            get { return OriginalState; }
            // The order of calls matters: a state must be set before the screen can be
            // un-minimized. Example: Show(None) while the state is None keeps None, so Minimized =
            // false is ignored and the screen stays hidden.
            set
            {
                if ( OriginalState == value || VisibilityState == InternalVisibilityState.None )
                {
                    return;
                }

                OriginalState = value;
            }
        }
        #endregion

        #region Screen overriden
        
        protected override void ViewWillAppear()
        {
            // Subscriptions are paired with the unsubscriptions in ViewWillDisappear, so messages
            // reach this screen only while it is shown.
            Trace.ErrorReceiver += ReceiveError;
            Trace.WarningReceiver += ReceiveError;
            Trace.ConfirmationReceiver += ReceiveConfirmation;
            Trace.DecisionReceiver += ReceiveDecision;
            
            // Marks the modal-screen state; ViewWillDisappear reverts it only if no other screen
            // has replaced it since.
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;
            
            ErrorMessage = string.Empty;
            // Clears the password on every appearance, while the login keeps the last saved email.
            password.Title = string.Empty;
            UpdateData();
        }

        protected override void ViewWillDisappear()
        {
            Trace.ErrorReceiver -= ReceiveError;
            Trace.WarningReceiver -= ReceiveError;
            Trace.ConfirmationReceiver -= ReceiveConfirmation;
            Trace.DecisionReceiver -= ReceiveDecision;

            // Runs the handlers added by SubscribeToClose; each removes itself on its first run.
            onClose?.Invoke();
            
            tfaController.Model   = null;
            ssoController.Model   = null;
            // Setting None makes the Minimized setter ignore changes until Show picks a panel
            // again.
            VisibilityState       = InternalVisibilityState.None;

            
            if ( Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MODAL_SCREEN )
            {
                Singleton<FeaturesController>.Instance.RevertState();
            }
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
        }

        protected override void ViewDidAppear()
        {
            SetInitialFocus();
            regions.Repaint();
            FireRepaintRequest();
        }

        #endregion

        #region Work

        private void UpdateData()
        {
            // Clears the old message first, then refreshes the region list and shows whatever
            // message the region request result maps to. An empty mapped result leaves no error.
            ErrorMessage = string.Empty;
            regions.UpdateData();
            var result = regions.LastRequestResult;
            ErrorMessage = LoginHelper.ProcessResult(result.res);

            FireRepaintRequest();
        }

        private bool IsBackgroundProcessActive
        {
            get { return _isBackgroundProcessActive; }
            set
            {
                if ( _isBackgroundProcessActive == value )
                {
                    return;
                }

                _isBackgroundProcessActive = value;
                // The progress indicator and screen blocker depend on this value, so a change
                // needs a repaint.
                FireRepaintRequest();
            }
        }

        public void Show( InternalVisibilityState state )
        {
            // Goes through ChangeInternalState before un-minimizing, because Minimized ignores
            // changes while the state is None.
            VisibilityState = ChangeInternalState( state );
            Minimized       = false;
        }

        public void Show(UserInfo.License? license)
        {
            // The SSO model is built from the license before switching, so the SSO panel gets its
            // data when it opens.
            ssoController.Model = new SSOSignInModel(license);
            
            VisibilityState = InternalVisibilityState.SSO;
            Minimized       = false;
        }
        /// <summary>
        /// SSO and TFA requests open the credentials panel, because those panels need a model set
        /// elsewhere. None keeps the current panel. Example: Show(TFA) yields SignIn, while
        /// Show(Proxy) yields Proxy.
        /// </summary>
        private InternalVisibilityState ChangeInternalState(InternalVisibilityState state)
        {
            switch ( state )
            {
                case InternalVisibilityState.SSO: return InternalVisibilityState.SignIn;
                case InternalVisibilityState.TFA: return InternalVisibilityState.SignIn;
                case InternalVisibilityState.None: return VisibilityState;
            }

            return state;
        }

        /// <summary>
        /// Raised from ViewWillDisappear on every hide.
        /// </summary>
        public event Action onClose;

        protected override void Awake()
        {
            base.Awake();
            
            forgotPassword.clickCallback += () => UnityHelpersShared.OpenURL("https://ws.site.example/user/forgot");
            // Clicking signUp starts the sign-in with the typed credentials.
            signUp.clickCallback         += Login;
            login.enterKeyCallback       += (field) => { password.focus();};
            
            // Pressing Enter in the login field moves focus to the password field. Pressing Enter
            // in the password field signs in.
            password.enterKeyCallback += ( TextControl element ) => { Login(); };

            signInWithSSOElement.clickCallback += () =>
            {
                // The panel is switched first, and then given an SSO model built from the raw
                // region list.
                VisibilityState = InternalVisibilityState.SSO;
                ssoController.Model = new SSOSignInModel(regions.RawRegions);
            };
            contactUsGroup.clickCallback       += () => UnityHelpersShared.OpenURL("https://site.example/demo-request");

            transparencyAnimation.AnimationFinished += ( invisible ) =>
            {
                if ( invisible )
                {
                    errorButtons.setEnabled( false );
                }
            };

            // An empty handler. The element is enabled only while a background process runs (see
            // Repaint).
            screenBlockerElement.clickCallback += () => { };
                                                           
            errorOk.clickCallback     += () => UserDecisionHandler( true );
            errorCancel.clickCallback += () => UserDecisionHandler( false );

            proxyButton.clickCallback += () =>
            {
                VisibilityState = InternalVisibilityState.Proxy;
                proxyContent.Show();
            };
            
            // When proxy settings finish, the view returns to the credentials panel and stale
            // errors are cleared.
            proxyContent.finish += () =>
            {
                proxyContent.Hide();
                VisibilityState = InternalVisibilityState.SignIn;
                ErrorMessage = string.Empty;
                FireRepaintRequest();
            };

            // Runs on every edit: it rewrites the field through the partial credential check and
            // clears any error, so a message disappears as soon as the user types.
            void partialValidation( TextControl inputField )
            {
                inputField.Title = TypeHelperShared.ValidatePartialCredentialInput( inputField.Title );
                ErrorMessage = string.Empty;
                FireRepaintRequest();
            }

            // Runs when a field loses focus and applies the stricter final check to the text.
            void finalValidation( TextControl inputField )
            {
                inputField.Title = TypeHelperShared.ValidateFinalCredentialInput( inputField.Title );
            }

            login.keyPressedCallback             += KeyPressedHandler;
            password.keyPressedCallback          += KeyPressedHandler;
            tabHotkeyElement.clickCallbackWithDetails += KeyPressedHandler;
            
            login.valueChangeCallback    += partialValidation;
            password.valueChangeCallback += partialValidation;
            
            login.unFocusCallback    += finalValidation;
            password.unFocusCallback += finalValidation;

            // On iPhone the credentials element follows login focus (see RepaintLoginPanel), so
            // focus changes must queue a repaint.
            if ( Application.platform == RuntimePlatform.IPhonePlayer )
            {
                login.focusCallback   += ( control ) => FireRepaintRequest();
                login.unFocusCallback += ( control ) => FireRepaintRequest();
            }
            tfaController.OnBackToSignInPanel += () => { VisibilityState = InternalVisibilityState.SignIn; };
            ssoController.OnBackToPreviouse += () =>
            {
                // A null model gives null == false, which is false, so the else branch is taken.
                // Only a model that says it is not the primary authentication minimizes the
                // screen.
                if(ssoController.Model?.PrimaryAuthentication == false)
                {
                    Minimized = true;
                }
                else
                {
                    VisibilityState = InternalVisibilityState.SignIn;
                }
                
                FireRepaintRequest();
            };
        }

        protected override void Start()
        {
            base.Start();
            
            // Shared completion handler for second-factor and SSO sign-in. If authorization is
            // still needed, it stays on the credentials panel instead of closing.
            void OnSuccess( Result result )
            {
                if ( RevisionControl.NeedAuthorization )
                {
                    Debug.Log( "user tried to close login screen but we can't: authentication still needed" );
                    VisibilityState = InternalVisibilityState.SignIn;
                    return;
                }

                Minimized = true;
            }

            void CloseAction()
            {
                Application.Quit();
            }
            
            tfaController.Initialize( OnSuccess, CloseAction);
            ssoController.Initialize(OnSuccess);

            // Contact-us and quit are enabled only on the Windows player or in the Windows editor.
            bool isDesktop = Application.platform == RuntimePlatform.WindowsPlayer ||
                             Application.platform == RuntimePlatform.WindowsEditor;
            
            contactUsGroup.enabled = isDesktop;
            quitButon.enabled      = isDesktop;

            quitButon.clickCallback += CloseAction;
            
            // Region data is reloaded when a connection comes up, but only while the screen is
            // open.
            Web.OnConnectionEstablished += () =>
            {
                if ( Minimized == false )
                {
                    UpdateData();
                }
            };
            // Keeps the login field in sync with the saved last email, both now and on later
            // changes.
            LastLoginSaver.Instance.LastEmail.OnChanged += ( value ) => { login.Title = LastLoginSaver.Instance.LastEmail.Value; };
            
            login.Title = LastLoginSaver.Instance.LastEmail.Value;
            // The region selection is part of the check that blocks sign-in, so a selection change
            // needs a repaint.
            regions.OnSelectedItemChanged += FireRepaintRequest;
        }

        private void KeyPressedHandler( EventWrapper wrapper )
        {
            // Events that are already consumed or ignored are skipped, so one Tab press moves
            // focus only once.
            if ( wrapper.Type == EventType.Used || wrapper.Type == EventType.Ignore )
            {
                return;
            }

            if ( wrapper.KeyCode == KeyCode.Tab )
            {
                ProcessTab();
            }
        }

        /// <summary>
        /// Tab moves focus in a cycle: login, then password, then the expanded region list. Any
        /// other focus closes the list and returns to login.
        /// </summary>
        private void ProcessTab()
        {
            if ( login.Focused )
            {
                password.focus();
                return;
            }

            if ( password.Focused )
            {
                password.unFocus();
                regions.Expanded = true;
                return;
            }
            
            regions.Expanded = false;
            login.focus();
        }
        #endregion

        #region Update UI

        private void Update()
        {
            if ( Minimized )
            {
                return;
            }

            // Tick runs every visible frame; the heavier repaint runs only when it was requested.
            Tick();

            if ( needToBeRepainted )
            {
                // The flag is cleared before repainting, so a request raised during the repaint is
                // handled on the next frame.
                needToBeRepainted = false;
                Repaint();
                RepaintLoginPanel();
            }
        }

        private void FireRepaintRequest()
        {
            needToBeRepainted = true;
        }

        private void Tick()
        {
            loginContent.enabled   = VisibilityState == InternalVisibilityState.SignIn;
            proxyContent.enabled   = VisibilityState == InternalVisibilityState.Proxy;
            tfaController.Tick();
            ssoController.Tick();
        }

        private void Repaint()
        {
            // The indicator's state is the inverse of the activity flag, and the blocker is
            // enabled only while a sign-in is running.
            progressIndicatorElement.OriginalState = IsBackgroundProcessActive == false;
            
            
            screenBlockerElement.setEnabled(IsBackgroundProcessActive);
        }

        private void RepaintLoginPanel()
        {
            bool haveErrorMessage = !string.IsNullOrEmpty( ErrorMessage );
            // Decision mode needs both a message and a pending confirmation action. A plain error
            // shows text without OK or Cancel.
            bool decisionMode = haveErrorMessage && confirmationAction != null;
                        
            transparencyAnimation.OriginalState = !haveErrorMessage;
            errorButtons.enabled                = decisionMode;
            errorMessageElement.Title           = ErrorMessage;
            
            // Sign-in stays blocked until the login, the password and a region are all set. Its
            // button is hidden while a confirmation awaits an answer.
            bool notValidCredentials = string.IsNullOrEmpty( password.Title ) ||
                                       string.IsNullOrEmpty( login.Title )    ||
                                       regions.SelectedItem == null;

            signUp.Blocked        = notValidCredentials;
            signUp.enabled        = !decisionMode;
            // The password is cleared whenever another panel is shown, so going back to sign-in
            // means typing it again.
            if ( VisibilityState != InternalVisibilityState.SignIn )
            {
                password.Title = string.Empty;
            }

            bool isIPhone = Application.platform == RuntimePlatform.IPhonePlayer;
            credentialsElement.enabled = isIPhone && login.Focused;
        }

        private void SetInitialFocus()
        {
            // Focus goes to login when it is empty; otherwise it goes to the password field.
            if ( string.IsNullOrEmpty( login.Value ) )
            {
                login.focus();
                return;
            }
            password.focus();
        }
        
        #endregion

        #region Show next frame

        public void ShowNextFrame( Action authorizedAction )
        {
            ShowWithDelay( 0.0f, authorizedAction );
        }

        public void ShowWithDelay( float delay, Action authorizedAction )
        {
            var coroutine = ShowRoutine( delay, authorizedAction );
            StartCoroutine( coroutine );
        }
        
        /// <summary>
        /// With a positive delay, it waits that many seconds. Otherwise it waits for the end of the
        /// current frame, so ShowNextFrame never shows the screen at once.
        /// </summary>
        private System.Collections.IEnumerator ShowRoutine( float delay, Action authorizedAction )
        {
            if ( delay > 0.0f )
            {
                yield return new WaitForSeconds( delay );
            }
            else
            {
                yield return new WaitForEndOfFrame();
            }

            SubscribeToClose( authorizedAction );
        }

        private void SubscribeToClose( Action onAuthorized )
        {
            // act is captured by the lambda and then reassigned to the combined delegate, so
            // onClose -= act removes exactly what was added. Each call adds its own one-time
            // handler.
            Action act = () => { };
            act += () =>
            {
                onClose -= act;

                // The callback runs only if the hide happened after authorization succeeded.
                // Closing while still unauthorized drops it.
                if ( !RevisionControl.NeedAuthorization )
                {
                    onAuthorized?.Invoke();
                }
            };
            onClose += act;

            Show( InternalVisibilityState.SignIn );
        }
        #endregion
        
        #region Login
        
        private void Login()
        {
            // Fire-and-forget call: the task's errors are routed through HandleExceptions instead
            // of being awaited.
            Login( login.Value, password.Value, true ).HandleExceptions();
        }

        private async Task Login( string username, string password, bool showMsg = true )
        {
            // The parameters hide the fields of the same name. Empty input, or an attempt already
            // in progress, returns with no message and no change.
            if ( string.IsNullOrEmpty( username ) ||
                 string.IsNullOrEmpty( password ))
            {
                return;
            }

            if ( IsBackgroundProcessActive )
            {
                return;
            }

            ErrorMessage = string.Empty;
            ServerNode selectedRegion = regions.SelectedItem;
            string message = await LoginImpl( username, password, selectedRegion );
            // With showMsg false, the result message is discarded and the error area is left
            // empty.
            ErrorMessage = showMsg ? message : string.Empty;
            FireRepaintRequest();
        }

        private async Task<string> LoginImpl( string username, string password, ServerNode region )
        {
            // Set before any await and reset in finally, so an exception from the sign-in call
            // still unblocks the screen.
            IsBackgroundProcessActive = true;
            string message = string.Empty;
            try
            {
                username = TypeHelperShared.ValidateFinalCredentialInput( username );
                password = TypeHelperShared.ValidateFinalCredentialInput( password );
                var ( result, serverNode, token, tfaToken ) = await LoginHelper.LoginAsync( username, password, region );

                if ( result == Result.SUCCESS )
                {
                    // On success the screen only minimizes, and the message stays empty.
                    Minimized = true;
                }
                else
                {
                    string loginProcessMessage = LoginHelper.ProcessResult( result );

                    // An empty mapped message leaves the result empty, so that failure shows no
                    // text.
                    if ( string.IsNullOrEmpty( loginProcessMessage ) == false )
                    {
                        message = loginProcessMessage;
                    }

                    if ( result == Result.ERROR_USER_REQUIRE_SECOND_FACTOR_AUTH )
                    {
                        // Create can return null; then the second-factor panel is not opened and a
                        // localized fallback message is returned instead.
                        var tfaModel = TwoFactorAuthenticationModel.Create( tfaToken, token, username, password.ToCharArray(), serverNode, true );
                        tfaController.Model = tfaModel;
                        if ( tfaModel == null )
                        {
                            string fallbackErrorMessage = UserText.GetLocalizedString("Your account's second factor of authenticaton is not supported by this Evvirel version. Please update Evvirel or disable two-factor authentication for your account on Evvirel website.");
                            message                     = fallbackErrorMessage;
                        }
                        else
                        {
                            VisibilityState = InternalVisibilityState.TFA;
                        }
                    }
                }
            }
            finally
            {
                IsBackgroundProcessActive = false;
            }
            return message;
        }

        #endregion

        #region Credentials errors
        
        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set
            {
                // Same-value assignments are skipped, so repeated clears do not queue repaints.
                if ( _errorMessage == value )
                {
                    return;
                }
                _errorMessage = value;
                FireRepaintRequest();
            }
        }
        
        #endregion

        #region Handlers
        
        private void ReceiveError(string message, string title)
        {
            ErrorMessage = message;
            // A plain error drops any pending confirmation, which turns the OK and Cancel buttons
            // off on the next repaint.
            confirmationAction = null;
        }

        /// <summary>
        /// A non-empty message together with the stored action puts the panel into decision mode.
        /// The button titles are replaced for this prompt.
        /// </summary>
        private void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Action<bool> action)
        {
            ErrorMessage = message;
            errorOk.Title = okTitle;
            errorCancel.Title = cancelTitle;
            confirmationAction = action;
        }

        private void ReceiveDecision(UserDecisionEnum decision)
        {
            Debug.LogError("receive decision is not supported");
        }

        /// <summary>
        /// The message is cleared first, and the stored action is cleared before it runs.
        /// </summary>
        private void UserDecisionHandler( bool decision )
        {
            ErrorMessage = string.Empty;
            var action = confirmationAction;
            confirmationAction = null;
            action?.Invoke(decision);
        }
         #endregion

        #region Inner Classes

        /// <summary>
        /// Keeps the login screen in step with feature-state changes for the whole run. The
        /// constructor also creates the last-login store that Start reads.
        /// </summary>
        public sealed class Controller
        {
            public static Controller Instance => LSingleton<Controller>.Instance;

            public Controller()
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
                LSingleton<LastLoginSaver>.CreateInstance();
            }

            ~Controller()
            {
                // Unsubscribes only if the feature controller still exists.
                if ( Singleton<FeaturesController>.Instance != null )
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
                }
            }

            private void ProcessStateChanging( ScreensEnum from, ScreensEnum to )
            {
                // Message and modal boxes open over the login screen, so they leave it as it is.
                if ( to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX )
                {
                    return;
                }

                if ( Singleton<LoginScreen>.IsInstantiated() == false )
                {
                    return;
                }

                // When the state moves away from the modal screen, the login screen is minimized.
                // Other moves are ignored.
                if ( from == ScreensEnum.MODAL_SCREEN )
                {
                    Singleton<LoginScreen>.Instance.Minimized = true;
                }
            }
        }

        #endregion
    }
}
