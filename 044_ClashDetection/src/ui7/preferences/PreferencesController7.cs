/*
 * Runs the preferences window. Tabs switch between preference screens, and the last chosen tab is
 * saved in PlayerPrefs. A reset button opens a menu to restore all preferences or only the current
 * page, and the exit button or Escape leaves the screen. The window is visible only in the
 * settings state of the features controller, and message or modal boxes leave that unchanged. The
 * camera preview is enabled only when the selected screen asks for it, the window is visible, a
 * project is open and a 3D scene is loaded. Those four flags feed one combined property whose
 * changes connect or disconnect the click handler and the camera area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using application.logic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.preferences
{
    public sealed class PreferencesController7 :
        MonoBehaviour,
        IToggleConsumer
    {
        /// <summary>
        /// Under this PlayerPrefs key the last selected screen is saved as its enum's integer
        /// value.
        /// </summary>
        private const String CurrentPreferenceScreenKey     = "ActiveSettingsTabKey";
        private const PreferencesScreenEnum DefaultScreen   = PreferencesScreenEnum.General;

        /// <summary>
        /// Viewport offsets in scaled screen space. They are handed to CameraArea and refreshed in
        /// LateUpdate after a resize.
        /// </summary>
        private readonly EventedProperty<RectOffsetStruct> _cameraConnection    = new EventedProperty<RectOffsetStruct>();
        /// <summary>
        /// Set from the selected screen's NeedPreview. It is one of the four inputs to _needCamera.
        /// </summary>
        private readonly EventedProperty<bool>             _needCameraByView    = new EventedProperty<bool>(false);
        private readonly EventedProperty<bool>             _needCamera          = new EventedProperty<bool>(false);
        private readonly EventedProperty<bool>             _hasProject          = new EventedProperty<bool>(false);
        private readonly EventedProperty<bool>             _isVisible           = new EventedProperty<bool>(false);
        private readonly EventedProperty<bool>             _is3dLoaded          = new EventedProperty<bool>(false);
        private readonly IClicks3DConnection               _clicks3DHandler     = new CameraPreviewClickConnection();
        /// <summary>
        /// Connected to the bottom toolbar only while the window is visible, and it carries visible
        /// = false.
        /// </summary>
        private readonly BottomToolbar.IConnection         _bottomToolbarConnection = new BottomToolbar.Connection() { visible = false };

        private static Boolean IsIglooActive =>
            ViewerIglooControllerBridge.IsActive;

        /// <summary>
        /// The Switchback tab is offered only in the Windows editor or a Windows player.
        /// </summary>
        private static Boolean IsSwitchbackActive =>
            Application.platform == RuntimePlatform.WindowsEditor ||
            Application.platform == RuntimePlatform.WindowsPlayer;

        [SerializeField] private Canvas                  canvas;
        [SerializeField] private PreferencesTabView7[]   tabs;
        [SerializeField] private ToggleButton7Group      tabsGroup;
        [SerializeField] private Button                  exitButton;
        [SerializeField] private Button                  resetButton;
        [SerializeField] private RectTransform           resetButtonRect;
        [SerializeField] private ContextMenuDropdownList7 resetDropdown;
        [SerializeField] private RectTransform           cameraViewport;
        [SerializeField] private Image                   cameraViewportFill;
        [SerializeField] private RectTransformChangeNotifier cameraViewportChangeNotifier;

        private readonly List<TriggerData> triggers = new List<TriggerData>();

        private LinkedProps<bool> _needCameraLink;
        private ContextMenuDropdown7<(String title, Action action)> _contextMenu;
        private Action _currentScreenRestoreAction;

        private Boolean _cameraViewportIsDirty;
        
        public IGetEventedProperty<Boolean> NeedCamera => _needCamera;

        /// <summary>
        /// Tabs are subscribed before InitCurrentScreen, so the initial toggle reaches the tab
        /// handlers. Those handlers show the screen, set the restore action and set the camera
        /// need. Hidden tabs are also resolved before a screen is chosen.
        /// </summary>
        private void Start() {
            InitContextMenu();
            InitAdditionalTabs();
            SubscribeToTabs();
            InitCurrentScreen();
            
            _hasProject.Value = LoadedProject.Instance != null;
            _is3dLoaded.Value = SceneLoader.IsLoaded;
            
            _isVisible.SetHandlerAndCall(OnVisibilityChanged);
            // _needCamera is true only while all four inputs are true. For example, with no scene
            // loaded the preview stays off even on the background page.
            _needCameraLink = new LinkedProps<Boolean>(new AllTrueProps(_needCameraByView, _isVisible, _hasProject, _is3dLoaded), _needCamera, false);
            _needCamera.SetHandlerAndCall(OnCameraEnabled);

            cameraViewportChangeNotifier.OnDimensionsChanged += OnCameraViewportSizeChanges;
            LoadedProject.OnProjectWasChanged += OnCurrentProjectChanged;
            
            exitButton.onClick.AddListener(OnClickExit);
            // Escape is turned into a trigger for the exit button. It fires only through Consume,
            // which runs while IsActive is true.
            triggers.Add(UIHelperShared.Generate(exitButton, KeyCode.Escape));
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            SceneLoader.Instance.SceneLoaded += OnSceneLoaded;
            SceneLoader.Instance.SceneClosed += OnSceneClosed;
            Input2.Instance.RegisterMainLogic(this);
        }
        
        private void OnSceneLoaded() =>
            _is3dLoaded.Value = SceneLoader.IsLoaded;
        
        private void OnSceneClosed() =>
            _is3dLoaded.Value = SceneLoader.IsLoaded;
        
        private void SubscribeToTabs() {
            foreach (PreferencesTabView7 tab in tabs) {
                // Each tab's toggle changes its screen's visibility. Only turning a tab on records
                // its restore action, its preview need and the saved tab.
                tab.toggle.OnIsToggledChanged += _ => {
                    PreferencesScreen7Base screen = GetScreenView(tab.ScreenType);
                    Boolean isToggled             = tab.toggle.IsToggled;
                    screen.IsVisible              = isToggled;

                    if (isToggled) {
                        PreferencesScreenEnum screenType = tab.ScreenType;
                        _currentScreenRestoreAction = screen.ResetToDefaults;
                        _needCameraByView.Value     = screen.NeedPreview;
                        
                        PlayerPrefs.SetInt(CurrentPreferenceScreenKey, (Int32)screenType);
                    }
                };
            }
        }
        
        /// <summary>
        /// A size notice only sets a flag, so several notices in one frame lead to a single
        /// recalculation in LateUpdate.
        /// </summary>
        private void OnCameraViewportSizeChanges() =>
            _cameraViewportIsDirty = true;

        private void LateUpdate() {            
            if (_cameraViewportIsDirty) {
                _cameraConnection.Value = cameraViewport.GetOffsetsForScreenScaled();
                _cameraViewportIsDirty  = false;
            }
        }

        private void InitAdditionalTabs() {
            // First throws if the tabs array has no Switchback or Igloo entry, so both tabs must
            // exist even when hidden.
            PreferencesTabView7 switchbackTab = tabs.First(t => t.ScreenType == PreferencesScreenEnum.Switchback);
            PreferencesTabView7 iglooTab      = tabs.First(t => t.ScreenType == PreferencesScreenEnum.Igloo);
            
            switchbackTab.gameObject.SetActive(IsSwitchbackActive);
            iglooTab.gameObject.SetActive(IsIglooActive);
        }

        private void InitCurrentScreen() {
            // Igloo always opens its own tab. Otherwise the saved tab is used, and GetInt returns
            // 0 when the key is missing. FromInt falls back to General for values outside the
            // enum.
            Int32 lastScreen = IsIglooActive ? (Int32)PreferencesScreenEnum.Igloo : PlayerPrefs.GetInt(CurrentPreferenceScreenKey);
            PreferencesScreenEnum currentScreen = EnumUtil.FromInt(lastScreen, DefaultScreen);
            
            // A saved choice of a tab that is now hidden falls back to General.
            if (currentScreen == PreferencesScreenEnum.Switchback && !IsSwitchbackActive) { currentScreen = DefaultScreen; }
            if (currentScreen == PreferencesScreenEnum.Igloo && !IsIglooActive)           { currentScreen = DefaultScreen; }

            PreferencesTabView7 tabToActivate = tabs.First(t => t.ScreenType == currentScreen);
            tabsGroup.Toggle(tabToActivate.toggle);
        }

        private void InitContextMenu() {

            IContextMenu7Button buttonUi = ContextMenu7ButtonFactory.ToContextMenuButton(resetButton, resetButtonRect, resetButtonRect);

            _contextMenu = new ContextMenuDropdown7<(String title, Action action)>(buttonUi, resetDropdown, true, -1);
            // The page-restore entry reads _currentScreenRestoreAction at click time, so it
            // follows whichever tab is current. If no tab has been turned on yet, it does nothing.
            _contextMenu.Initialize(new List<(String title, Action action)> {
                (StringExtensions.LocalizeString("Full.Preferences.Common.RestoreAllPreferences"), ResetAllToDefaults),
                (StringExtensions.LocalizeString("Full.Preferences.Common.RestorePreferencesOnPage"), () => _currentScreenRestoreAction?.Invoke()),
            }, tuple => new ContextMenuDropdownListElement7Options {
                Action          = tuple.action,
                Caption         = tuple.title,
                IsInteractible  = true,
            }, false);
        }

        /// <summary>
        /// Switching to a message box, modal box or modal screen leaves visibility as it was, so
        /// the window stays shown beneath it.
        /// </summary>
        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            if (to == ScreensEnum.MEASSAGE_BOX ||
                to == ScreensEnum.MODAL_BOX ||
                to == ScreensEnum.MODAL_SCREEN
            ) {
                return;
            }
            
            // Any other target state hides the window unless that state is the settings screen.
            _isVisible.Value = to == ScreensEnum.SETTINGS_SCREEN;
        }

        private void OnClickExit() =>
            Singleton<FeaturesController>.Instance.RevertState(true);

        /// <summary>
        /// The fill image covers the viewport only while the camera preview is off.
        /// </summary>
        private void OnCameraEnabled(Boolean isCameraEnabled) {
            cameraViewportFill.enabled = !isCameraEnabled;
            
            if (isCameraEnabled) {
                Clicks3D.Instance.ConnectHandler(_clicks3DHandler);
            }
            else {
                Clicks3D.Instance.DisconnectHandler(_clicks3DHandler);
            }
            
            // Passes the offset property so that the camera area can track the viewport's later
            // size changes.
            CameraArea.ToggleHandler(_cameraConnection, isCameraEnabled);
        }

        private void OnVisibilityChanged(Boolean isVisible) {
            if (isVisible) {
                BottomToolbar_ui7.Instance.ConnectHandler(_bottomToolbarConnection);
            }
            else {
                BottomToolbar_ui7.Instance.DisconnectHandler(_bottomToolbarConnection);
            }
            
            canvas.enabled = isVisible;

            if (isVisible) {
                // The canvas refresh runs only when the window becomes visible, after the canvas
                // is enabled.
                HelperV5.HackRefreshCanvasPixelPerfect(canvas);
            }
        }

        private void OnCurrentProjectChanged(ralveto.Project oldProject, ralveto.Project newProject) => 
            _hasProject.Value = newProject != null;

        /// <summary>
        /// Maps each screen type to its singleton view. Any enum value not listed here gives null.
        /// </summary>
        private static PreferencesScreen7Base GetScreenView(PreferencesScreenEnum screenType) {
            switch (screenType) {
                case PreferencesScreenEnum.General:      return Singleton<GeneralPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Navigation:   return Singleton<NavigationPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Graphics:     return Singleton<GraphicsPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Camera:       return Singleton<CameraPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Igloo:        return Singleton<IglooPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Cache:        return Singleton<CachePreferencesScreen7>.Instance;
                case PreferencesScreenEnum.DisplayUnits: return Singleton<DisplayUnitsPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Switchback:   return Singleton<SwitchbackPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Common3D:     return Singleton<Common3DPreferencesScreen7>.Instance;
                case PreferencesScreenEnum.Background:   return Singleton<BackgroundPreferencesScreen7>.Instance;
            }

            return null;
        }
        
        private static void ResetAllToDefaults() {
            SettingsService.Instance.ResetAll();            
        }

        #region Implementation of IToggleConsumer

        /// <summary>
        /// Input, including Escape, is handled only while the window is visible.
        /// </summary>
        Boolean IToggleConsumer.IsActive => _isVisible.Value;
        void IConsumer.Consume(IReusableData inputData) => Strategy.Consume(inputData, triggers);
        void IConsumer.Fill(Input2Log log) {
            log.Add(nameof(PreferencesController7));
            UIHelperShared.Fill(log, triggers);
        }

        #endregion Implementation of IToggleConsumer
    }
}
