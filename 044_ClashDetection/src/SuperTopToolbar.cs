/*
 * Drives the application's top toolbar: it maps button clicks and keyboard shortcuts to screen
 * switches, and recomputes each button's interactable and toggle state whenever the screen, loaded
 * project, issue tracker, markers or iPad link change. Visibility comes from IsVisible, which
 * combines a flag set of hide reasons, two separately handled override booleans and a list of
 * screen states; RefreshVisibility applies that result to the container. Awake builds the flag set
 * and hotkey triggers, Start subscribes to every event source and initialises the menu
 * controllers, and Update polls each frame for a missing login or project. A Connection object
 * supplied from outside can replace the buttons with a text message.
 */
using System;
using System.Collections.Generic;
using application.logic;
using aux;
using config;
using input2;
using iGUI;
using QRCoder;
using DorviLin;
using ui;
using ui.common;
using ui.screens;
using ui5;
using UnityEngine;
using ralveto;
using vim;
using Application = UnityEngine.Application;
using Trace = aux.Trace;

/// <summary>
/// Awake fetches this iGUIElement into container, so the attribute guarantees one exists on the
/// same GameObject.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public class SuperTopToolbar : MonoBehaviour, IToggleConsumer, IConsumer
{
    public const int height = 33;

    /// <summary>
    /// Holds the normal buttons; Refresh enables it or textModeElement, never both, and
    /// IToggleConsumer.IsActive requires it enabled.
    /// </summary>
    [SerializeField] private iGUIContainer defaultModeContainer;
    /// <summary>
    /// Shown instead of the buttons when the current Connection's message provider returns
    /// non-empty text.
    /// </summary>
    [SerializeField] private Element textModeElement;
    [SerializeField] private Area about;
    [SerializeField] private ProjectMenuController projectMenuController;
    [SerializeField] private EditProjectMenuController editProjectMenuController;
    [SerializeField] private ToggleButton shareProjectElement;
    [SerializeField] private MultistateButton syncButton;
    [SerializeField] private ToggleButton mode2d;
    [SerializeField] private ToggleButton mode3d;
    [SerializeField] private ToggleButton modeIssueTracker;
    /// <summary>
    /// Marker notification badge, enabled only for a positive count.
    /// </summary>
    [SerializeField] private Element notification;
    [SerializeField] private ToggleButton modeDocs;
    [SerializeField] private ToggleButton preferences;
    [SerializeField] private ViewerData.GUI_3.HelpMenuController helpMenuController;
    [SerializeField] public List<iGUIElement> gestureBlockers;

    /// <summary>
    /// One slot per ForceHideReasons value; the write-only forceHide setters below each set one
    /// slot, and Start subscribes so any change re-runs RefreshVisibility. When its Value is true,
    /// IsVisible reports hidden.
    /// </summary>
    public FlagsAnyTrue forceHideFlags;
    /// <summary>
    /// This and the next field sit outside the flag set: setting either true disables the container
    /// directly, and RefreshVisibility does nothing while either is set.
    /// </summary>
    private bool _forceHideOnScreenShot;
    private bool _forceHideOnNewIssue;
    private FeaturesController featuresController;
    private IGetEventedProperty<bool> issueTrackerToggled;
    private IGetEventedProperty<bool> cdeDocsToggled;
    /// <summary>
    /// Built in Awake and read by Consume and Fill.
    /// </summary>
    private List<TriggerData> triggers;
    /// <summary>
    /// Covers the toolbar while any registered UI5 popup is visible.
    /// </summary>
    [SerializeField] private Element blocker;
    /// <summary>
    /// Set by ConnectHandler and cleared by DisconnectHandler; Refresh reads its message provider.
    /// </summary>
    private Connection currentConnection;

    /// <summary>
    /// Static so RegisterUI5Popup can add properties before or without a toolbar instance;
    /// InitPopusBlocker later listens to its combined result.
    /// </summary>
    static DynamicAnyPropsObserver observerUI5PopupsVisibility = new();

    public static SuperTopToolbar Instance => Singleton<SuperTopToolbar>.Instance;

    public iGUIElement container { get; private set; }

    public event Action OnVisibilityCouldOfChanged;

    private void Awake()
    {
        container = GetComponent<iGUIElement>();

        // (int)COUNT is 9, giving slots 0 through 8 for the nine hide reasons.
        forceHideFlags = new((int)ForceHideReasons.COUNT);
        forceHideFlags.Set((int)ForceHideReasons.FULLSCREEN, false);
        forceHideFlags.Set((int)ForceHideReasons.SHEET_SUB_MODE, false);
        forceHideFlags.Set((int)ForceHideReasons.SHEET_SET_3D_POS, false);
        forceHideFlags.Set((int)ForceHideReasons.RULER_PROGRESS, false);
        forceHideFlags.Set((int)ForceHideReasons.SETTINGS_CONFIRMATION, false);
        forceHideFlags.Set((int)ForceHideReasons.PROPERTIES_SCREEN_MODE, false);
        forceHideFlags.Set((int)ForceHideReasons.SHOW_SELECTED_BY_ISSUE_MODE, false);

        // Runs in Awake, where Unity has already assigned the serialized button references that
        // the trigger builders read.
        InitHotkeys();
    }

    /// <summary>
    /// Hotkeys count as active only while the toolbar is visible and showing its buttons rather
    /// than a Connection message.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible && defaultModeContainer.enabled;

    void IConsumer.Consume(IReusableData inputData)
        => Strategy.Consume(inputData, triggers);

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Top Toolbar");
        UIHelperShared.Fill(log, triggers);
    }

    void InitHotkeys()
    {
        // Shortcuts: 2, 3, 4 (also Ctrl+I) and 5 switch modes through their buttons; Ctrl+Shift+O
        // imports, Ctrl+O opens the project gallery, Ctrl+E goes to sheets.
        triggers = new List<TriggerData>
        {
            GetTrigger_2D(),
            GetTrigger_3D(),
            GetTrigger_IssueTracker(),
            GetTrigger_Docs(),
            GetTrigger_Import(),
            GetTrigger_OpenProject(),
            GetTrigger_Sheets()
        };
    }

    TriggerData GetTrigger_2D()
    {
        var config = new HotKeyConfig(KeyCode.Alpha2);
        // The 2D, 3D and issue tracker triggers are generated from their buttons with a tooltip;
        // Docs below uses UIHelper.Generate instead.
        return UIHelper.TryGenerateWithTooltip(mode2d, new[] { config});
    }

    TriggerData GetTrigger_3D()
    {
        var config = new HotKeyConfig(KeyCode.Alpha3);
        return UIHelper.TryGenerateWithTooltip(mode3d, new[] { config});
    }

    TriggerData GetTrigger_IssueTracker()
    {
        var configs = new[]
        {
            new HotKeyConfig(KeyCode.Alpha4),
            new HotKeyConfig(KeyCode.I, KeyCode.LeftControl)
        };
        return UIHelper.TryGenerateWithTooltip(modeIssueTracker, configs);
    }

    TriggerData GetTrigger_Docs()
    {
        var config = new HotKeyConfig(KeyCode.Alpha5);
        return UIHelper.Generate(modeDocs, config);
    }

    private TriggerData GetTrigger_Import()
    {
        var config = new HotKeyConfig(KeyCode.O, KeyCode.LeftControl, KeyCode.LeftShift);
        // The interactability check is passed as a lambda, so the menu controller's current value
        // is read each time the shortcut is tested, not once here.
        return new TriggerData("Import Project", projectMenuController.Import, () => projectMenuController.IsImportHotkeyInteractable, config);
    }

    private TriggerData GetTrigger_OpenProject()
    {
        var config = new HotKeyConfig(KeyCode.O, KeyCode.LeftControl);
        return new TriggerData("Open Project", OpenProjectsGallery, config);
    }

    private TriggerData GetTrigger_Sheets()
    {
        var config = new HotKeyConfig(KeyCode.E, KeyCode.LeftControl);
        return new TriggerData("Go To Sheets", ShowSheetsGallery, config);
    }

    private void OpenProjectsGallery()
    {
        FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
    }
    
    private void ShowSheetsGallery()
    {
        // Does nothing while VR is active, matching the 2D button being disabled in VR by Start.
        if (!VRManagerShared.Active)
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
    }
    
    public static void RegisterUI5Popup(IGetEventedProperty<bool> visibilityProp)
    {
        // Each added property joins the shared observer; the blocker follows the combined value
        // once InitPopusBlocker has subscribed.
        observerUI5PopupsVisibility.AddToAnyFlags(visibilityProp);
    }

    void InitPopusBlocker()
    {
        // The blocker gets an empty click handler, so a click on it runs no toolbar action.
        blocker.clickCallback += () => { };
        observerUI5PopupsVisibility.OnChanged += anyPopupVisible =>
        {
            blocker.setEnabled(anyPopupVisible);
        };
    }

    private void Start()
    {
        InitPopusBlocker();

        // Any hide-reason change re-applies visibility; the passed state is ignored because
        // IsVisible reads the flags itself.
        forceHideFlags.OnChanged += state =>
        {
            RefreshVisibility();
        };

        // In VR the share and 2D buttons start disabled; the consolidated check below keeps them
        // disabled by AND-ing with their current enabled state.
        if (VRManagerShared.Active)
        {
            shareProjectElement.setEnabled(false);
            mode2d.setEnabled(false);
        }


        about.clickCallback += HandleAboutClick;
        shareProjectElement.clickCallback += HandleShareProjectClick;
        syncButton.clickCallback += ShowSyncPopup;
        mode2d.clickCallback += Handle2d;
        mode3d.clickCallback += Handle3d;
        modeIssueTracker.clickCallback += HandleIssueTracker;
        modeDocs.clickCallback += HandleDocs;
        preferences.clickCallback += HandlePreferencesClick;

        // Cached here; Update, ProcessStateChanging and the click handlers use this field, so they
        // depend on Start having run.
        featuresController = Singleton<FeaturesController>.Instance;

        featuresController.CurrentStateChanged += ProcessStateChanging;
        // Refresh returns early while the toolbar is hidden, so re-enabling the container
        // refreshes button states that may have gone stale.
        container.enableCallback += _ =>
        {
            Refresh();
        };

        Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += _ =>
        {
            Refresh();
        };

        LoadedProject.OnProjectPropertiesWereChanged += _ =>
        {
            Refresh();
        };
        LoadedProject.OnProjectSyncActiveWasChanged += Refresh;
        LoadedProject.OnProjectUpdateActiveWasChanged += Refresh;
        LoadedProject.OnProjectWasChanged += (prev, current) =>
        {
            Refresh();
        };
        Singleton<Markers2>.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;
        Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
        Singleton<ProjectManager>.Instance.Prj4_ChangedViewerScene += Refresh;

        // Only on this platform does Refresh use Ipad2WindowsLink.IsConnected, so only here does a
        // link change need a refresh.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            Ipad2WindowsLink.OnConnectChanged += Refresh;
        }

        // In a consolidated binary sync and share stay disabled regardless of other state.
        bool isConsolidated = StartupSettings.IsBinaryConsolidated;
        syncButton.setEnabled(!isConsolidated && syncButton.enabled);
        shareProjectElement.setEnabled(!isConsolidated && shareProjectElement.enabled);
        // The issue tracker button is ON when either the embedded viewer shows issue attachments
        // or the issue tracker screen is visible; SetHandlerAndCall applies the current value now
        // and again on each change.
        issueTrackerToggled = new AnyTrueProps(
            LSingleton<embedded_viewer.Controller>.Instance.IsViewingIssueAttachesProp,
            Singleton<IssueTrackerScreen>.Instance.VisibleProp
        );
        
        issueTrackerToggled.SetHandlerAndCall(val =>
        {
            modeIssueTracker.CurrentState = val ? ButtonActiveToggleState.ON : ButtonActiveToggleState.OFF;
        });
        
        // Same scheme for Docs: ON while the embedded viewer shows docs or the CDE gallery state
        // is active.
        cdeDocsToggled = new AnyTrueProps(
            LSingleton<embedded_viewer.Controller>.Instance.IsViewingDocsProp,
            new StateObserver(ScreensEnum.CDE_GALLERY)
        );
        
        cdeDocsToggled.SetHandlerAndCall(val =>
        {
            modeDocs.CurrentState = val ? ButtonActiveToggleState.ON : ButtonActiveToggleState.OFF;
        });
        
        // Initialised last, after all subscriptions; Refresh calls each controller's Refresh.
        projectMenuController.Initialize();
        editProjectMenuController.Initialize();
        helpMenuController.Initialize();
    }

    private void ShowSyncPopup()
    {
        ProjectHelperShared.ShowSyncMessageBox();
    }

    private void Update()
    {
        // Polled every frame instead of being driven by events.
        ShowProjectGalleryOrLoginScreenIfNeeded();
    }

    private void ShowProjectGalleryOrLoginScreenIfNeeded()
    {
        // Nothing is forced before the app entry point is initialised, in a consolidated binary,
        // or during a progress state.
        if (!AppEntryPointBase.Instance.Initialized.Value)
        {
            return;
        }

        if (StartupSettings.IsBinaryConsolidated)
        {
            return;
        }

        if (TypeHelper.IsProgressState(featuresController.CurrentState))
        {
            return;
        }

        var currentState = featuresController.CurrentState;
        Action showOnNextFrame;
        // The device-limit and modal screens take precedence even when no user is signed in.
        if (currentState == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN
            || currentState == ScreensEnum.MODAL_SCREEN)
        {
            showOnNextFrame = null;
        }
        else if (UserInfo.CurrentUser == null)
        {
            // Runs on every frame on which no user exists and the guards above pass.
            showOnNextFrame = ShowLoginWindow;
        }
        else
        {
            switch (currentState)
            {
                // Signed in but no real screen yet: go to the project gallery.
                case ScreensEnum.NONE:
                case ScreensEnum.INITIALIZATiON:
                    showOnNextFrame = OpenProjectsGallery;
                    break;
                // These screens can be shown without a loaded project, so nothing is forced.
                case ScreensEnum.SETTINGS_SCREEN:
                case ScreensEnum.PROFILE_SCREEN:
                case ScreensEnum.MODAL_BOX:
                case ScreensEnum.MEASSAGE_BOX:
                case ScreensEnum.PROJECTS_GALLERY_SCREEN:
                case ScreensEnum.PROJECT_REVISINS_SCREEN:
                case ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN:
                case ScreensEnum.ABOUT_SCREEN:
                case ScreensEnum.NEW_PROJECT_SCREEN:
                case ScreensEnum.SELECT_ASITE_REGION_SCREEN_LOGIN:
                    showOnNextFrame = null;
                    break;
                default:
                    // Any other screen needs a project; for example SCENE_SCREEN with
                    // LoadedProject.Instance null switches to the project gallery.
                    if (LoadedProject.Instance == null)
                    {
                        showOnNextFrame = OpenProjectsGallery;
                    }
                    else
                    {
                        showOnNextFrame = null;
                    }
                    break;
            }
        }

        // The chosen action runs immediately within this Update call.
        showOnNextFrame?.Invoke();
    }

    protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Switching to a modal or message box leaves the toolbar's visibility and button states as
        // they were beneath the box.
        if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
            return;

        RefreshVisibility();
        Refresh();
    }

    /// <summary>
    /// False when the hide flags' Value is true, either override boolean is set, or the screen is
    /// one of the listed states or a progress state.
    /// </summary>
    public bool IsVisible
    {
        get
        {
            var screenState = Singleton<FeaturesController>.Instance.CurrentState;
            return
                !(
                    forceHideFlags.Value ||
                    forceHideOnNewIssue ||
                    forceHideOnScreenShot ||
                    screenState == ScreensEnum.INITIALIZATiON ||
                    screenState == ScreensEnum.OBSERVER_SCREEN ||
                    screenState == ScreensEnum.ABOUT_SCREEN ||
                    screenState == ScreensEnum.MODAL_SCREEN ||
                    TypeHelper.IsProgressState(screenState) ||
                    screenState == ScreensEnum.SHEETS_IMPORT_SCREEN ||
                    screenState == ScreensEnum.NEW_PROJECT_SCREEN ||
                    screenState == ScreensEnum.DOCUMENT_REVISIONS_SCREEN ||
                    screenState == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN ||
                    screenState == ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D ||
                    screenState == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN
                );
        }
    }

    private void RefreshVisibility()
    {
        // While an override is set, the container stays disabled as its setter left it, and no
        // change event is raised.
        if (forceHideOnScreenShot || forceHideOnNewIssue)
        {
            return;
        }

        container.setEnabled(IsVisible);

        // Raised on every application, not only when the enabled state actually flips.
        OnVisibilityCouldOfChanged?.Invoke();
    }

    public bool forceHideOnSettingsConfirmation
    {
        // Write-only; each setter below changes one slot, and the flag set's change event then
        // calls RefreshVisibility.
        set => forceHideFlags.Set((int)ForceHideReasons.SETTINGS_CONFIRMATION, value);
    }

    public bool forceHideOnFullScreen
    {
        set => forceHideFlags.Set((int)ForceHideReasons.FULLSCREEN, value);
    }

    public bool forceHideOnSheetSubMode
    {
        set => forceHideFlags.Set((int)ForceHideReasons.SHEET_SUB_MODE, value);
    }

    public bool forceHideOnPositionSheetIn3D
    {
        set => forceHideFlags.Set((int)ForceHideReasons.SHEET_SET_3D_POS, value);
    }

    public bool forceHideOnRulerProgress
    {
        set => forceHideFlags.Set((int)ForceHideReasons.RULER_PROGRESS, value);
    }
    
    public bool forceHideOnPropertiesScreenMode
    {
        set => forceHideFlags.Set((int)ForceHideReasons.PROPERTIES_SCREEN_MODE, value);
    }

    public bool forceHideByShowSelectedByIssueMode
    {
        set => forceHideFlags.Set((int)ForceHideReasons.SHOW_SELECTED_BY_ISSUE_MODE, value);
    }

    public bool forceHideBySelectLinksBeforeLoad3D
    {
        set => forceHideFlags.Set((int)ForceHideReasons.SELECT_LINKS_BEFORE_LOAD_3D, value);
    }
    
    public bool forceHideByPositionPointIn3D
    {
        set => forceHideFlags.Set((int)ForceHideReasons.POSITION_POINT_IN_3D, value);
    }

    public bool forceHideOnScreenShot
    {
        get
        {
            return _forceHideOnScreenShot;
        }

        set
        {
            // Setting the same value again is ignored.
            if (_forceHideOnScreenShot == value)
            {
                return;
            }

            _forceHideOnScreenShot = value;

            if (_forceHideOnScreenShot)
            {
                // Disabled directly because RefreshVisibility returns early while this override is
                // set.
                container.enabled = false;
            }
            else
            {
                // Re-applied only when the toolbar should be visible; otherwise the container
                // simply stays disabled.
                if (IsVisible)
                {
                    RefreshVisibility();
                }
            }
        }
    }

    public bool forceHideOnNewIssue
    {
        get => _forceHideOnNewIssue;

        set
        {
            if (_forceHideOnNewIssue == value)
            {
                return;
            }

            _forceHideOnNewIssue = value;

            if (_forceHideOnNewIssue)
            {
                container.enabled = false;
            }
            else
            {
                // Unlike the screenshot setter this always re-applies, and RefreshVisibility still
                // returns early if the screenshot override remains set.
                RefreshVisibility();
            }
        }
    }

    void Refresh()
    {
        // Hidden toolbars skip all work; enableCallback in Start refreshes once the container is
        // shown again.
        if (!IsVisible)
        {
            return;
        }

        string textToShow = null;
        
        if (currentConnection != null && currentConnection.CustomMessageProvider != null)
            textToShow = currentConnection.CustomMessageProvider();
            
        // A non-empty message switches to text mode and skips every button update below.
        if (!string.IsNullOrEmpty(textToShow))
        {
            defaultModeContainer.setEnabled(false);
            textModeElement.setEnabled(true);
            
            textModeElement.Title = currentConnection.CustomMessageProvider();
            return;
        }
        
        defaultModeContainer.setEnabled(true);
        textModeElement.setEnabled(false);
        var project = LoadedProject.Instance;
        var isProjectExists = project != null;
        var isUpdatesEnabled = !LoadedProject.AllChangeOperationsDisabled();
        var screenState = Singleton<FeaturesController>.Instance.CurrentState;

        var isShareProjectButtonInteractable = isProjectExists;
        // On this platform a project in local storage can be shared only while the Windows link is
        // connected; this result also gates sync below.
        if (Application.platform == RuntimePlatform.IPhonePlayer
            && isShareProjectButtonInteractable
            && project.GetProjectReference().IsLocalStorage)
        {
            isShareProjectButtonInteractable = Ipad2WindowsLink.IsConnected;
        }

        var isProjectUpdateAvaliable = LoadedProject.GetIsProjectUpdateAvaliable();
        // Sync needs a project, enabled change operations and the share condition, plus sync
        // active or an update available. Example: project loaded, updates enabled, sync inactive
        // and no update gives a non-interactable button.
        var isSyncInteractable = isProjectExists && isUpdatesEnabled
            && isShareProjectButtonInteractable;
        syncButton.Interactable = isSyncInteractable && (LoadedProject.IsProjectSyncActive || isProjectUpdateAvaliable);
        // ON only when the button is active and the project is not local.
        syncButton.CurrentState = (syncButton.Active && project != null && !project.IsLocal) ? (int)ButtonActiveToggleState.ON : (int)ButtonActiveToggleState.OFF;
        shareProjectElement.CurrentState = screenState == ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN ? ButtonActiveToggleState.ON : ButtonActiveToggleState.OFF;
        // Local projects can always be shared when updates are enabled; others need the
        // PROJECT_EDIT permission.
        shareProjectElement.Interactable = isProjectExists && isUpdatesEnabled
            && (project.IsLocal || project.IsEnable(Marker.OP.PROJECT_EDIT, true));
        var hasOpenIssue = Singleton<IssueTrackerScreen>.Instance.Visible;

        modeDocs.Interactable = isProjectExists && !project.IsLocal;
        modeIssueTracker.Interactable = isProjectExists;

        mode2d.Interactable = isProjectExists;
        // In the sheets gallery or full sheet view the 2D button is ON with the issue tracker
        // open, otherwise OPENED; on any other screen it is OFF. Handle2d ignores clicks in
        // OPENED.
        mode2d.CurrentState = (screenState == ScreensEnum.SHEETS_GALLERY_SCREEN || screenState == ScreensEnum.SHEET_FULLVIEW_SCREEN) ? (hasOpenIssue ? ButtonActiveToggleState.ON : ButtonActiveToggleState.OPENED) : ButtonActiveToggleState.OFF;

        var builder = SceneBuilder.Instance;
        // 3D needs a valid scene description and an existing scene in the project.
        bool is3DInteractable = isProjectExists && ProjectHelperShared.IsSceneDescriptionValid && project.IsExistScene();
        mode3d.Interactable = is3DInteractable;
        // Same ON/OPENED/OFF scheme over the 3D-family screens, and only while a SceneBuilder
        // instance exists.
        mode3d.CurrentState = builder != null && (screenState == ScreensEnum.SCENE_SCREEN || screenState == ScreensEnum.RULER_SCREEN || screenState == ScreensEnum.TEST_FIT_SCREEN || screenState == ScreensEnum.MAP_SCREEN || screenState == ScreensEnum.SECTION_CUT || screenState == ScreensEnum.STAMPS_3D_SCREEN || screenState == ScreensEnum.TRACK_VIEWER_SCREEN || screenState == ScreensEnum.TRACK_RECORDER_SCREEN || screenState == ScreensEnum.TRACKS_GALLERY_SCREEN || screenState == ScreensEnum.TRACK_FULLVIEW_SCREEN || screenState == ScreensEnum.POSITION_3D_POINT)
            ? (hasOpenIssue ? ButtonActiveToggleState.ON : ButtonActiveToggleState.OPENED)
            : ButtonActiveToggleState.OFF;
        preferences.CurrentState = screenState == ScreensEnum.SETTINGS_SCREEN ? ButtonActiveToggleState.ON : ButtonActiveToggleState.OFF;

        // Uses the last stored count because the Markers2 event fires only on changes.
        UpdateMarkersNotifications(Singleton<Markers2>.Instance.lastNotificationsCount);

        projectMenuController.Refresh();
        editProjectMenuController.Refresh();
        helpMenuController.Refresh();
    }

    /// <summary>
    /// Reopens the current sheet with its compare data and focus, without adding a navigation
    /// history entry, when that option is on and a sheet UUID is set; otherwise opens the sheets
    /// gallery.
    /// </summary>
    void OpenLastSheetOrGallery()
    {
        Split.CurrentSheetGlobalContext currentSheetContextInstance = Split.CurrentSheetGlobalContext.Instance;
        string currentSheetUUID = currentSheetContextInstance.CurrentSheetUUID.Value;
        bool openCurrentSheetOn2DClick = currentSheetContextInstance.OpenCurrentSheetOn2DClick.Value;
        bool isCurrentSheetOpen = !String.IsNullOrEmpty(currentSheetUUID);

        if (openCurrentSheetOn2DClick && isCurrentSheetOpen)
        {
            SheetFullscreenLogic currentSheetFullscreen = LSingleton<SheetFullscreenLogic>.Instance;
            SheetOpenData sheetOpenData = new SheetOpenData(currentSheetUUID);
            
            sheetOpenData.compareData = currentSheetContextInstance.GetCompareData();
            sheetOpenData.focusCommand = currentSheetContextInstance.GetCurrentFocusCommand();
            sheetOpenData.pushToNavigationHistory = false;
            
            currentSheetFullscreen.Open(sheetOpenData);
        }
        else
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
        }
    }

    void UpdateMarkersNotifications(int num)
    {
        notification.setEnabled(num > 0);
        // Zero or negative hides the badge with empty text, 1 to 99 shows the digits, larger
        // counts show the infinity character; the tooltip always has the exact number, so 150
        // gives the infinity character and tooltip "150".
        notification.Title = num <= 0
            ? string.Empty
            : num > 99
                ? UserText.InfinityChar
                : num.ToString();
        notification.Tooltip = num.ToString();
    }

	void HandleNewProject()
	{
	    featuresController.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
	}
	
	void ShowLoginWindow()
	{
		LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
	}

	void HandleShareProjectClick()
	{
        var project = LoadedProject.Instance;
	    if (project == null)
			return;

        // A local project whose host database is locked cannot be uploaded, so an error is traced
        // and nothing else happens.
        if (project.IsLocal && ViewerMaster.Instance != null)
        {
			if (ViewerMaster.Instance.IsLockHostDB)
            {
				Trace.Error(UserText.ErrorProjectIsLocked);
				return;
			}
		}

        if (project.IsLocal)
		{
			// ProjectToUpload is assigned before the state switch to the new project screen.
			Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;

		} else {
			// Already shared projects go to share settings instead.
			featuresController.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
		}
	}

	void Handle2d()
	{
	    // OPENED means a 2D screen is open without the issue tracker, so the click does nothing.
	    if (mode2d.CurrentState == ButtonActiveToggleState.OPENED)
	    {
	        return;
	    }

	    // Closes the issue tracker first; in the ON state this alone returns to the plain sheet
	    // view, because the sheet fullscreen is then still visible and nothing else opens.
	    Singleton<IssueTrackerScreen>.Instance.CallCloseOnHandler();

        if (!LSingleton<SheetFullscreenLogic>.Instance.IsVisible)
        {
            OpenLastSheetOrGallery();
        }
	}

	void Handle3d()
	{
        // Only OPENED is ignored, so clicking while ON, with the issue tracker over a 3D screen,
        // still calls Load3d.
        if (mode3d.CurrentState == ButtonActiveToggleState.OPENED)
		{
			return;
		}
        
        Scene3DHelper.Load3d();
	}

    void HandleIssueTracker()
    {
        // Acts only when the button is not ON; when ON the click does nothing.
        if (modeIssueTracker.CurrentState != ButtonActiveToggleState.ON)
        {
            if (Singleton<Markers2>.Instance.IsMarkersEnabledForView())
            {
                // Markers are sorted before any branch opens the list.
                markersList.SortMarkers();
                if (featuresController.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN)
                {
                    LSingleton<SheetFullscreenLogic>.Instance.HandleIssueTrackerBtn();
                    return;
                }

                if (featuresController.CurrentState == ScreensEnum.SCENE_SCREEN)
                {
                    HandleIssueTrackerBtn();
                    return;
                }
                // Neither sheet view nor scene: an existing selection opens its markup, otherwise
                // the scene opens with all issues shown.
                if (markersList.selectedIssue != null)
                {
                    MarkersHelper.OpenSelectedIssueMarkup();
                    return;
                }

                issueModes.ToggleOn(eToggleIssueMode.ShowAll);
                LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
                return;
            }

            // Reached only when markers are not enabled for the current view.
            Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
        }
    }

    private static IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
    private static GUIMarkersList6 markersList => IssueTrackerScreen.markersList;
    private static ToggleIssueModes issueModes => IssueTrackerScreen.issueModes;
    
    /// <summary>
    /// Decides whether the selected issue survives opening the scene with the issue tracker. A
    /// sheet-created issue with a camera forces ShowSelected; an issue not created on a sheet turns
    /// on ShowAll if the mode was Off. In both cases the selection is kept; a sheet issue without a
    /// camera, or no selection, clears it.
    /// </summary>
    public static void HandleIssueTrackerBtn()
    {
        bool showAll = false;
        MarkerComponent selectedIssue = markersList.selectedIssue;
        if (selectedIssue != null)
        {
            if (selectedIssue.selectedData.Camera != null &&
                MarkersHelperShared.IsMarkerCreatedOnSheet(selectedIssue.data))
            {
                if (issueModes.current != eToggleIssueMode.ShowSelected)
                {
                    issueModes.ToggleOn(eToggleIssueMode.ShowSelected);
                }

                showAll = true;
            }
            else if (!MarkersHelperShared.IsMarkerCreatedOnSheet(selectedIssue.data))
            {
                if (issueModes.current==eToggleIssueMode.Off)
                {
                    issueModes.ToggleOn(eToggleIssueMode.ShowAll);
                }

                showAll = true;
            }
        }

        if (!showAll)
        {
            markersList.ClearSelectedMarker();
        }

        LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
    }

    void HandleDocs()
    {
        // Opens the CDE gallery history or default only when Docs is not already ON.
        if (modeDocs.CurrentState != ButtonActiveToggleState.ON)
            LSingleton<cde.Gallery>.Instance.ShowHistoryOrDefault();
    }

	void HandleAboutClick()
	{
        featuresController.CurrentState = ScreensEnum.ABOUT_SCREEN;
	}

	void HandlePreferencesClick()
	{
        // Uses ChangeCurrentState rather than assigning CurrentState as the other handlers do.
        featuresController.ChangeCurrentState(ScreensEnum.SETTINGS_SCREEN);
	}

    /// <summary>
    /// Values index slots in forceHideFlags; COUNT must stay last because Awake sizes the set with
    /// it.
    /// </summary>
    public enum ForceHideReasons
    {
        SETTINGS_CONFIRMATION,
        FULLSCREEN,
        SHEET_SUB_MODE,
        SHEET_SET_3D_POS,
        RULER_PROGRESS,
        PROPERTIES_SCREEN_MODE,
        SHOW_SELECTED_BY_ISSUE_MODE,
        SELECT_LINKS_BEFORE_LOAD_3D,
        POSITION_POINT_IN_3D,
        COUNT
    }

    /// <summary>
    /// Lets another component put a message into the toolbar: it supplies the message provider and
    /// calls CallChanged to make the toolbar refresh.
    /// </summary>
    public class Connection
    {
        public event Action OnChanged;

        public Func<string> CustomMessageProvider { get; }

        public Connection(Func<string> customMessageProvider = null)
        {
            CustomMessageProvider = customMessageProvider;
        }

        public void CallChanged()
        {
            OnChanged?.Invoke();
        }
    }
    
    /// <summary>
    /// Replaces any current connection and unsubscribes from the old one so its changes no longer
    /// refresh the toolbar; passing null just clears it.
    /// </summary>
    public void ConnectHandler(Connection connection)
    {
        if (currentConnection != null)
            currentConnection.OnChanged -= HandleCurrentConnectionChanged;

        currentConnection = connection;

        if (connection != null)
            connection.OnChanged += HandleCurrentConnectionChanged;
        
        RefreshVisibility();
        Refresh();
    }

    public void DisconnectHandler(Connection connection)
    {
        if (currentConnection != null)
        {
            // Only the currently connected object can disconnect, so an older owner cannot remove
            // a newer connection.
            if (currentConnection == connection)
            {
                currentConnection.OnChanged -= HandleCurrentConnectionChanged;
                currentConnection = null;

                RefreshVisibility();
                Refresh();
            }
        }
    }

    private void HandleCurrentConnectionChanged()
    {
        Refresh();
    }
}
