/*
 * Loads the list of Asite regions, lets the user pick one and signs in with it, either for a plain
 * login or before connecting a project. Two evented properties drive the UI: isVisible enables the
 * canvas, and visualState switches between the loading, error and region pages. TryLogIn or
 * TryConnectProject sets the mode and title, enters the matching FeaturesController state and
 * starts a cancelable region load. The load result either fills the dropdown or shows the error
 * page. After a successful sign-in, the mode decides whether the screen reverts the state or shows
 * the project connection screen. Keyboard input is routed through the screen to the dropdown and
 * to hotkey triggers for its buttons.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using application.logic;
using static amazon.lib.CDE.Asite;
using loader;
using aux;
using static aux.TypeHelperShared;

namespace integration.asite
{
    /// <summary>
    /// A screen for selecting an Asite region before proceeding with the next action.
    /// </summary>
    public class SelectAsiteRegionScreen : MonoBehaviour, ISelectAsiteRegionScreen, input2.IToggleConsumer
    {
        [HeaderAttribute("Core")]
        [SerializeField] private Canvas canvas;
        [HeaderAttribute("Header Bar")]
        [SerializeField] private ZText titleLabel;
        [SerializeField] private Button cancelBtn;
        [HeaderAttribute("Components")]
        [SerializeField] private GameObject loadingHolder;
        [SerializeField] private ui5.RawImageAnimation loadingAnim;
        [SpaceAttribute]
        [SerializeField] private GameObject errorHolder;
        [SerializeField] private ZText errorLabel;
        [SerializeField] private Button retryBtn;
        [SpaceAttribute]
        [SerializeField] private GameObject regionHolder;
        [SerializeField] private ui6.ToggleButton6 regionDropdownToggle;
        [SerializeField] private ZText regionDropdownValueLabel;
        [SerializeField] private AsiteRegionDropdown regionDropdown;
        [SerializeField] private Button signInBtn;



        public IGetEventedProperty<bool> IsVisible
        {
            get => isVisible;
        }



        public event System.Action OnCancel;



        private EventedProperty<bool> isVisible = new();
        private EventedProperty<State> visualState = new(State.Default);
        /// <summary>
        /// Set by TryLogIn or TryConnectProject before loading, and read when sign-in completes.
        /// </summary>
        private Mode mode;
        private List<input2.TriggerData> triggers;

        // state
        private ICancelable currentRequestHandler;



        private void Awake()
        {
            isVisible.SetHandlerAndCall(IsThisVisible_OnChanged);
            visualState.SetHandlerAndCall(VisualState_OnChanged);

            cancelBtn.onClick.AddListener(Cancel_OnClick);
            regionDropdownToggle.OnClick.AddListener(ToggleRegionDropdown_OnClick);
            regionDropdown.OnExpandedChanged += RegionDropdown_OnExpandedChanged;
            regionDropdown.OnUserSelectedItem += RegionDropdown_OnUserSelectedItem;
            signInBtn.onClick.AddListener(SignIn_OnClick);
            retryBtn.onClick.AddListener(Retry_OnClick);

            // Registers the screen as an input consumer; whether it takes input is decided by the
            // IsActive implementation below.
            LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
            // Escape maps to Cancel, and Return is bound to both Sign in and Retry.
            triggers = new List<input2.TriggerData>()
            {
                UIHelperShared.Generate(cancelBtn,
                    new input2.HotKeyConfig(KeyCode.Escape)
                    ),
                UIHelperShared.Generate(signInBtn,
                    new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)
                    ),
                UIHelperShared.Generate(retryBtn,
                    new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)
                    ),
            };
        }


        #region [Implements ISelectAsiteRegionScreen]

        public void TryLogIn()
        {
            mode = Mode.Login;
            string cdeProv = AsiteHelper.GetCde().nn.ProviderReadable();
            titleLabel.text = string.Format(UserText.LoginToX, cdeProv);
            Enter(ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN);
            StartLoadingRegions();
        }

        public void TryConnectProject()
        {
            mode = Mode.ConnectProject;
            // A missing loaded project leaves projectTitle null, which string.Format writes as
            // empty.
            string projectTitle = LoadedProject.Instance?.Title;
            titleLabel.text = string.Format(UserText.Asite_ConnectProjectFormat, projectTitle);
            Enter(ScreensEnum.SELECT_ASITE_REGION_SCREEN_CONNECT);
            StartLoadingRegions();
        }

        public void Enter(ScreensEnum state)
        {
            // Visibility is set before the state change. If the logic class's state handler runs
            // for this state, it sees the screen already visible and does not enter again.
            isVisible.Value = true;
            Singleton<FeaturesController>.Instance.CurrentState = state;
        }

        public void Exit()
        {
            isVisible.Value = false;
            // Resetting to Default hides the loading, error and region pages, so a later entry
            // shows none of them until a load begins.
            visualState.Value = State.Default;

            // cancel running request
            if (currentRequestHandler != null)
            {
                // Cancels any region load still running when the screen closes.
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }
        }

        #endregion


        #region [View: Region]

        private void StartLoadingRegions()
        {
            // cancel old
            if (currentRequestHandler != null)
            {
                // Only one load is kept at a time: a restart or a Retry cancels the previous
                // loader before creating a new one.
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            visualState.Value = State.Loading;

            // The loader is wrapped so it can be cancelled through the ICancelable handle stored
            // below.
            var loader = new CancelableLoaderWrapper<LoadResult<IReadOnlyList<Region>>>(new AsiteRegionsLoader());
            this.currentRequestHandler = loader;
            loader.Load(HandleRegionsLoadDone);
        }

        private void HandleRegionsLoadDone(LoadResult<IReadOnlyList<Region>> loadResult)
        {
            if (loadResult.Result.IsOk)
            {
                visualState.Value = State.Select;

                // prepare
                List<AsiteRegionWrapper> regions = new List<AsiteRegionWrapper>();
                // A successful result with null data still shows the select page, with an empty
                // dropdown.
                if (loadResult.Data != null)
                {
                    foreach (Region region in loadResult.Data)
                    {
                        regions.Add(new AsiteRegionWrapper(region));
                    }
                }

                // feed regions
                regionDropdown.Refresh(regions);

                // After the refresh, the label shows the dropdown's selected item or the
                // select-region prompt, and Sign in is enabled only when an item is selected.
                RefreshRegionDropdownValueLabel();
                RefreshSignInInteractable();
            }
            else
            {
                visualState.Value = State.Error;
                // The error page stays until Retry restarts the load or the screen exits.
                errorLabel.text = UserText.Asite_FailedToLoadRegions;
            }
        }

        #endregion


        #region [View: Select]

        private void ToggleRegionDropdown_OnClick()
        {
            // The toggle only opens the list. Closing happens in the dropdown, and the toggle's
            // look follows through OnExpandedChanged.
            if (regionDropdown.Expanded == false)
            {
                regionDropdown.Expanded = true;
            }
        }

        private void RegionDropdown_OnExpandedChanged()
        {
            RefreshRegionDropdownToggle();
        }

        private void RegionDropdown_OnUserSelectedItem(AsiteRegionWrapper region)
        {
            RefreshSignInInteractable();
            RefreshRegionDropdownValueLabel();
        }

        private void Cancel_OnClick()
        {
            // The state revert is requested before OnCancel is raised.
            CloseByInternalUserActions();
            OnCancel?.Invoke();
        }

        private void Retry_OnClick()
        {
            StartLoadingRegions();
        }

        private void SignIn_OnClick()
        {
            // Relies on SelectedItem being set; RefreshSignInInteractable makes the button
            // interactable only in that case.
            Region selectedRegion = regionDropdown.SelectedItem.region;
            IntegrationLoginWindow.Instance.LoginToAsiteWithCustomRegion(selectedRegion.Key, SignInRequest_OnDone, false);
        }

        private void SignInRequest_OnDone(bool isLoggedIn)
        {
            if (isLoggedIn)
            {
                switch (mode)
                {
                    case Mode.Login:
                        // A plain login only needs the screen state reverted.
                        CloseByInternalUserActions();
                        break;

                    case Mode.ConnectProject:
                        // For a project connection the connection screen is shown next; the state
                        // is not reverted here.
                        CloseAndProceedConnectProject();
                        break;

                    default:
                        UnityEngine.Debug.LogWarningFormat("Select Asite region: Unknown mode {0} - Possibly not implemented properly", mode);
                        CloseByInternalUserActions();
                        break;
                }
            }
            else
            {
                // only error happens if sign-in failed
                aux.Trace.Warning(AsiteHelper.NotLoggedInText);
            }
        }

        private void RefreshSignInInteractable()
        {
            signInBtn.interactable = regionDropdown.SelectedItem != null;
        }

        private void RefreshRegionDropdownToggle()
        {
            regionDropdownToggle.SetState(regionDropdown.Expanded);
        }

        private void RefreshRegionDropdownValueLabel()
        {
            string regionName = regionDropdown.SelectedItem?.nameStr ?? UserText.Asite_SelectRegion;
            regionDropdownValueLabel.text = regionName;
        }

        #endregion


        #region [Changed: UI] -------------------------------- UI --------------------------------

        /// <summary>callback - visible changed</summary>
        private void IsThisVisible_OnChanged(bool isVisible)
        {
            canvas.enabled = isVisible;
        }

        /// <summary>callback - state changed</summary>
        private void VisualState_OnChanged(State state)
        {
            // pages
            loadingHolder.SetActive(state == State.Loading);
            loadingAnim.IsActive = state == State.Loading; // do not animate, if not used
            errorHolder.SetActive(state == State.Error);
            regionHolder.SetActive(state == State.Select);
        }

        private void CloseAndProceedConnectProject()
        {
            AsiteHelper.connectIntegrationScreen.Show();
        }

        #endregion


        private void CloseByInternalUserActions()
        {
            FeaturesController featuresController = Singleton<FeaturesController>.Instance;
            // Reverts only while one of this screen's own states is current, so a state entered by
            // another screen in the meantime is left alone.
            bool isLogin = featuresController.CurrentState == ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN;
            bool isConnect = featuresController.CurrentState == ScreensEnum.SELECT_ASITE_REGION_SCREEN_CONNECT;
            if (isLogin || isConnect)
            {
                featuresController.RevertState(true);
            }
        }

        /// <summary>
        /// The dropdown seen through its IToggleConsumer interface, for the input routing below.
        /// </summary>
        private input2.IToggleConsumer regionDropdownConsumer
        {
            get => regionDropdown;
        }



        #region [Implements] IToggleConsumer

        /// <summary>
        /// The screen takes input only while it is visible.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => IsVisible.Value;

        public void Consume(input2.IReusableData inputData)
        {
            // Input goes to the expanded dropdown first and then, in all cases, to the hotkey
            // triggers.
            if (regionDropdownConsumer.IsActive)
            {
                regionDropdownConsumer.Consume(inputData);
            }

            input2.Strategy.Consume(inputData, triggers);
        }

        public void Fill(input2.Input2Log log)
        {
            // The dropdown's entries and the triggers are logged under this screen's heading.
            log.Add("Select Asite Region Screen");
            {
                regionDropdownConsumer.Fill(log);
            }
            UIHelperShared.Fill(log, triggers, true);
        }

        #endregion




        private enum State
        {
            /// <summary>
            /// Default shows none of the three pages.
            /// </summary>
            Default,
            Loading,
            Error,
            Select,
        }

        private enum Mode // the purpose of the screen is a sort of sub-context
        {
            Login,
            ConnectProject,
        }
    }
}
