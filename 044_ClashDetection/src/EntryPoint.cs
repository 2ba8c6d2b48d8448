/*
 * Specializes a shared application bootstrap by overriding its lifecycle hooks. It deletes a
 * working folder left by an earlier run, turns command-line arguments into startup and stored
 * settings, connects a spell checker to input fields, and links screen visibility to pin modes.
 * When configured, it also starts the online mirror and waits for its state before startup
 * continues. The base class decides when each override runs. Several overrides call the base
 * version and then add their own steps, and the getters at the end supply the concrete singletons
 * the base works through.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using aux;
using config;
using integration.asite;
using integration.sharepoint;
using CyteMex;
using DorviLin;
using settings;
using ui;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

public sealed class EntryPoint : AppEntryPointBase {
    /// <summary>
    /// The instance comes from the generic Singleton holder, not from a field on this class.
    /// </summary>
    public static EntryPoint Instance => Singleton<EntryPoint>.Instance;

    protected override void Awake () {
	base.Awake ();
	// This runs on every start but only does work when an earlier run stored a folder path in
	// PlayerPrefs.
	RemovePreviousWorkingFolder ();
    }

    /// <summary>
    /// Remove working folder from previous instance (it we opened cooperative model in adr and just relaunched the app)
    /// </summary>
    private static void RemovePreviousWorkingFolder () {
	if (PlayerPrefs.HasKey ("PrevWorkingFolder")) {
	    string prevFolder = PlayerPrefs.GetString ("PrevWorkingFolder");
	    // The key is removed before deletion is attempted, so a folder that fails to delete is not
	    // tried again on the next launch.
	    PlayerPrefs.DeleteKey ("PrevWorkingFolder");
	    // The deletion is queued on vim.MainThreadActions instead of running inside Awake, and the
	    // lambda captures the path read above.
	    vim.MainThreadActions.Add (3, () => {
		try {
		    Debug.Log ("Remove prev working folder: " + prevFolder);
		    // The delete is recursive, so the folder's contents go too. Any exception, such as a
		    // missing or locked folder, is only logged.
		    Directory.Delete (prevFolder, true);
		} catch (Exception e) {
		    Debug.LogException (e);
		}
	    });
	}
    }


    protected override void InitializeBigScreenshot () {
	global::SceneBuilder.bigScreenshotCounter = 1;
	global::SceneBuilder.makeBigScreenshot = TypeHelper.HasCommandLineArgForBigScreenshot (ref global::SceneBuilder.bigScreenshotWidth, ref global::SceneBuilder.bigScreenshotHeight);
    }

    protected override void Initialize () {
	// The state is set before base.Initialize, so anything the base triggers already sees
	// INITIALIZATiON.
	global::aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = ScreensEnum.INITIALIZATiON;
	base.Initialize ();
    }

    protected override void ApplyStartupSettings () {
	base.ApplyStartupSettings ();
	// We have these startup settings, if user has no database settings in the device
	var dbSets = SettingsService.Instance.CurrentSettings;
	// Command-line scale is applied only when the stored setting is None, unless force2x is given,
	// which always overrides the stored value. For example, uiScale=1 gives Standard and any other
	// value gives Auto.
	if ((UIScaleEnum)dbSets.UIScale == UIScaleEnum.None || config.StartupSettings.IsRetinaForciblyActivated) {
	    // Because an unparsable uiScale argument is stored as 1.0f, a bad value such as "abc" also
	    // ends up as Standard when force2x is absent.
	    dbSets.UIScale.Value = config.StartupSettings.IsRetinaForciblyActivated ? UIScaleEnum.Large : Mathf.Approximately (config.StartupSettings.UIScale, 1.0f) ? UIScaleEnum.Standard : UIScaleEnum.Auto;
	}
    }

    protected override void InitializeSubmodules () {
	base.InitializeSubmodules ();
	InitializeSpellChecker ();
    }

    protected override void ApplicationSpecificInitialisation () {
	// The lambda defers the ViewerMaster.Instance lookup until shared code asks for it.
	ViewerMasterShared.SetInstanceGetter (() => { return ViewerMaster.Instance; });
	ViewerMaster.OnLockHostDB += EventsShared.Call_ViewerMaster_OnLockHostDB;

	// Shared singletons are set up only after the instance getter and the lock event are wired.
	base.SharedSingletonsInitialisation ();

	global::aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenChanged;

	// Issue pins in IssueTracker mode should be visible along with the issue tracker screen. When the mode is closed, they should be hided
	new global::aux.LinkedProps<bool> (
		global::aux.Singleton<IssueTrackerScreen>.Instance.VisibleProp, global::aux.Singleton<global::Markers2>.Instance.IsPinsIssueTrackerMode, false);

	// This gives the 3D stamps presenter the same pairing with its pin mode. Neither LinkedProps
	// object is kept in a field here.
	new global::aux.LinkedProps<bool> (
		LSingleton<StampsMode3DPresenter>.Instance.VisibleProp, global::aux.Singleton<global::Markers2>.Instance.IsPinsStamp3DMode, false);

	// Each change of the camera area pushes its current native margins to the gesture system,
	// keeping the two in step.
	global::CameraArea.Instance.OnChanged += () => {
	    global::aux.Singleton<global::GestureSystem3D>.Instance.SetCameraAreaMargins (global::CameraArea.Instance.GetCurrentNativeMargins ());
	};

	RetinaSupportFull.Initialize ();

	ProjectGalleryScreenLogic.Initialize ();
	VideoGalleryScreenLogic.Initialize ();
    }

    private static void InitializeSpellChecker () {
	// The start time is kept so the final log line can report how long initialization took.
	float time = Time.realtimeSinceStartup;

	LogAfterAppStarts.Log ($"spell checker is going to initialize... / realtimeSinceStartup: {Time.realtimeSinceStartup}");

	SpellChecker.Initialize ();

	// Handlers are added with +=, while the converter and highlighter delegates below are assigned
	// with =, which replaces any earlier value.
	InputField.SpellCheckerMenuVisualizer += SpellChecker.Instance.ShowContextMenu;
	InputField.ContextMenuHider += SpellChecker.Instance.HideContexMenu;
	InputField.IncorrectedWordDeterminer += SpellChecker.DetermineIncorrectedWords;
	InputField.IncorrectWordsHighlighter = SpellChecker.HighlightIncorrectWords;
	InputField.HighlightedText2PlaneTextConverter = SpellChecker.HighlightedText2PlaneText;
	InputField.CursorCorrector = SpellChecker.CursorCorrector;
	// Availability is read each time the delegate is called. It is false when the service, its
	// settings or the flag is missing.
	InputField.SpellCheckerAviabilityDeterminer = () => SettingsService.Instance != null && (SettingsService.Instance.CurrentSettings?.IsSpellCheckerActive.Value ?? false);

	LogAfterAppStarts.Log ($"spell checker initialized / realtimeSinceStartup: {Time.realtimeSinceStartup} / {Time.realtimeSinceStartup - time}");
    }

    protected override bool InitializeTextContextMenu () {
	bool result = base.InitializeTextContextMenu ();
	if (result) {
	    TextContextMenuTrigger.Instance.RegisterReceiver (new ui3TextContextMenuInputReceiver ());
	}
	return result;
    }

    /// <summary>
    /// The delegate is stored so the exact instance that was subscribed can be removed later.
    /// </summary>
    private Action<bool> onConnectionChangedEvent;
    /// <summary>
    /// This handler fires once: the first connection change unsubscribes it, clears the field and
    /// then records stats.
    /// </summary>
    private void OnConnectionChanged (bool tmp) {
	Web.OnConnectionChanged -= onConnectionChangedEvent;
	onConnectionChangedEvent = null;
	AddStat ();
    }

    /// <summary>
    /// The result is null when RunDorviLin is off and true when it is on. This method never returns
    /// false.
    /// </summary>
    protected override bool? InitializeShareOnlineMirror () {
	bool? result = null;
	if (config.StartupSettings.RunDorviLin) {
	    onConnectionChangedEvent = OnConnectionChanged;
	    Web.OnConnectionChanged += onConnectionChangedEvent;

	    ViewerMaster.Initialize ();
	    IsDorviLinRunning = true;
	    result = true;
	}
	return result;
    }

    protected override async Task<bool> CheckDorviLinAsync () {
	// The method returns true at once unless ShareOnlineMirror is exactly true.
	if (Web.ShareOnlineMirror != true) {
	    return true;
	}

	// The loop polls about every 100 ms, driving the network client's Update itself until the
	// shared online state arrives.
	while (!Web.SharedOnlineStateUpdated) {
	    if (ServiceClient.Singleton.IsErrorConnect) {
		Debug.LogError ("Can't connect to DorviLin: " + ServiceClient.Singleton.ErrorMessage);
		string txt = UserText.GetLocalizedString ("ServiceError.EvvirelStart");
		string err = UserText.GetLocalizedString (ServiceClient.Singleton.ErrorMessage);
		// The localized start-error template is filled with the localized error text and shown
		// before quitting.
		await global::aux.SingletonShared<IMessageBoxAsync>.Instance.ShowError (string.Format (txt, err), UserText.OK);
		// The silent-quit flag is set before Application.Quit. A false return tells the caller
		// that startup failed.
		global::aux.Singleton<ApplicationQuitter>.Instance.silentQuit = true;
		Application.Quit ();
		return false;
	    }

	    Singleton<NetworkControl>.Instance.Client.Update ();
	    await Task.Delay (100);
	}

	return true;
    }

    protected override void DeinitializePlatformSpecificModules () {
	// Each shutdown step has its own try, so a failing spell-checker dispose still lets
	// ViewerMaster.OnAppQuit run. Exceptions are discarded.
	try {
	    SpellChecker.Instance.Dispose ();
	} catch { }

	try {
	    if (IsDorviLinRunning) {
		ViewerMaster.OnAppQuit ();
	    }
	} catch { }
    }

    protected override void AnalizeSpecificStartupSettings () {
	// The project and bucket values are collected first and applied after parsing, so the
	// consolidated-binary check below can skip them.
	string projectToOpen = string.Empty;
	string bucketName = string.Empty;
	aux.PlatformHelper.ParseCommandLineArguments ((parameter, value) => {
	    // This try sits inside the callback, so one bad value is logged and the remaining
	    // arguments are still parsed.
	    try {
		if (parameter == "fileToOpenUrl") {
		    projectToOpen = value;
		} else if (parameter == "bucketName") {
		    bucketName = value;
		} else if (parameter == "navigationMode") {
		    // Enum.Parse ignores case here. An unknown name throws and lands in the catch below.
		    NavigationModeEnum navigationMode = (NavigationModeEnum)Enum.Parse (typeof (NavigationModeEnum), value, true);
		    SettingsService.Instance.CurrentSettings.NavigationMode = navigationMode;
		    StartupSettings.NavigationMode = navigationMode;
		} else if (parameter == "navigation3dConnexionMode") {
		    Navigation3dConnexionModeEnum navigationMode = (Navigation3dConnexionModeEnum)Enum.Parse (typeof (Navigation3dConnexionModeEnum), value, true);
		    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = navigationMode;
		} else if (parameter == "afterLoadingSceneMode") {
		    config.StartupSettings.AfterLoadingSceneMode = (StartupSettings.AfterLoadingSceneModeEnum)Enum.Parse (typeof (StartupSettings.AfterLoadingSceneModeEnum), value, true);
		} else if (parameter == "displayMode") {
		    // Any displayMode value other than force2x clears the flag, and a later displayMode
		    // argument overrides an earlier one.
		    StartupSettings.IsRetinaForciblyActivated = value == "force2x";
		} else if (parameter == "uiScale") {
		    StartupSettings.UIScale = float.TryParse (value, out float scale) ? scale : 1.0f;
		} else if (parameter == "interactivityMode") {
		    config.StartupSettings.InteractivityMode = (StartupSettings.InteractivityModeEnum)Enum.Parse (typeof (StartupSettings.InteractivityModeEnum), value, true);
		}
	    } catch (Exception e) {
		Debug.LogException (e);
	    }
	});

	// In a consolidated binary, fileToOpenUrl and bucketName are ignored. Empty values never
	// overwrite the configured ones.
	if (!config.StartupSettings.IsBinaryConsolidated) {
	    if (!string.IsNullOrEmpty (projectToOpen)) {
		config.StartupSettings.ProjectToOpen = projectToOpen;
	    }

	    if (!string.IsNullOrEmpty (bucketName)) {
		config.StartupSettings.BucketName = bucketName;
	    }
	}
    }

    protected override SettingsServiceBase GetSettingService => SettingsService.Instance;
    protected override IUserActivityMonitor GetUserActivityMonitor => Singleton<UserActivityMonitor>.Instance;
    protected override IPlatformSpecific GetPlatformSpecific => LSingleton<PlatformSpecific>.Instance;
    protected override IVRManager GetVRManager => Singleton<VRManager>.Instance;
    protected override IARManager GetARManager => LSingleton<com.evvirel.shared.Runtime.ARManagerEmpty>.Instance;
    protected override IRuntimePropertiesShared GetRuntimeProperties => Singleton<RuntimeProperties>.Instance;
    protected override IMessageBoxPopup GetMessageBoxPopup => Singleton<MessageBoxPopup>.Instance;
    /// <summary>
    /// The plain, async and remembered-choice message box interfaces are all served by the same
    /// MessageBoxPopup singleton.
    /// </summary>
    protected override IMessageBoxAsync GetMessageBoxAsync => Singleton<MessageBoxPopup>.Instance;
    protected override IMessageBoxWithRememberedChoiceAsync GetMessageBoxWithRememberedChoicePopup => Singleton<MessageBoxPopup>.Instance;
    protected override IMessageBoxWithCountDown GetMessageBoxWithCountDown => MessageBoxWithCountDownPopup.Instance;
    protected override ClashDetection.IClashTestsManager GetClashTestsManager => ClashDetection.ClashTestsManager.Instance;
    protected override IClashOperation GetClashOperation => LSingleton<ClashOperation>.Instance;
    protected override IWidget3DXYZ GetWidget3DXYZ => Singleton<Widget3DXYZ>.Instance;
    protected override IIntegrationLoginUI GetIntegrationLoginWindow => LSingleton<IntegrationLoginWindowLogic>.Instance;
    protected override IEnterSharepointURLScreen GetEnterSharepointURLScreen => LSingleton<EnterSharepointURLScreenLogic>.Instance;
    protected override IConnectSharepointLibrariesScreen GetConnectSharepointLibrariesScreen => LSingleton<ConnectSharepointLibrariesScreenLogic>.Instance;
    protected override ISelectAsiteRegionScreen GetSelectAsiteRegionScreen => LSingleton<SelectAsiteRegionScreenLogic>.Instance;
    protected override IConnectAsiteIntegrationScreen GetConnectAsiteIntegrationScreen  => LSingleton<AsiteIntegrationScreenLogic>.Instance;
    protected override ITextContextMenuView GetTextContextMenuView => Singleton<TextContextMenuFull>.Instance;
    protected override WhitelistStateBase GetWhiteListMonitor => Singleton<WhitelistState>.Instance;

    private void OnScreenChanged (ScreensEnum from, ScreensEnum to) {
	// The 3D-view flag is recomputed on every screen change, from the destination screen only.
	VectorDocumentProcessor.Instance.Is3DViewActive = FeaturesController.Has3DInUI (to);
	// The fade distance is refreshed only when entering or leaving the map screen, not on moves
	// between other screens.
	if(from == ScreensEnum.MAP_SCREEN 
	    || to == ScreensEnum.MAP_SCREEN) {
	    aux.LSingleton<IssueFadeDistanceController>.Instance.UpdateOnGoingInOrOurOfMap ();
	}
	}
    }
