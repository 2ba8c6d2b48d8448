/*
 * Turns VR on only when the process was started with the Oculus or HTC Vive command-line flag; in
 * that case it enables head tracking, the VR pointer, the VR cameras and controller input, then
 * starts the XR loader in a coroutine. Each frame it polls controller presence and property-panel
 * visibility. On a change, it re-picks the raycast source (GUI cursor, controller ray or
 * center-screen reticle), the camera that draws the controllers and the right-pad function. Awake
 * also hooks GUI and issue-tracker visibility events to trigger the same refresh. RayCast and the
 * screen-point helpers let callers aim from whichever source is current.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using UnityEngine.InputSystem.XR;
using Time = UnityEngine.Time;
using System.Text.Json.Nodes;
using XR;
using aux;

public class VRManager : MonoBehaviour, IVRManager
{
    /// <summary>
    /// Where RayCast aims from; RefreshRaycastMode picks one of these from GUI visibility and
    /// controller presence.
    /// </summary>
    private enum RaycastMode : int
    {
        VRGUI_CURSOR = 1,
        CENTER_SCREEN_RETICLE = 2,
        OPEN_XR_CONTROLLER = 3,
    }

    [SerializeField]
    private Canvas reticleCanvas;

    [SerializeField]
    private ViewerVRGUI vrGUI;

    [SerializeField]
    private Camera vriGUICamera;

    [SerializeField]
    private Camera overlayControllersCamera;

    [SerializeField]
    private Camera vrUI5Camera;

    [SerializeField]
    private OpenXRControllerInput controllersInput;

    [SerializeField]
    private VRPointer vrPointer;

    [SerializeField]
    private GameObject uiHolder;

    [SerializeField]
    private bool forceOculusInEditor;

    [SerializeField]
    private bool forceViveInEditor;

    [SerializeField]
    private TrackedPoseDriver cameraTracking;

    /// <summary>
    /// Read by RayCast and RefreshRaycastMode; only RefreshRaycastMode changes it.
    /// </summary>
    private RaycastMode currentRaycastMode = RaycastMode.VRGUI_CURSOR;

    [System.NonSerialized] private OVRInputModule _OVRInputModule;

    /// <summary>
    /// Camera whose culling mask carries the VRControllers layer bit; only
    /// ChangeVRControllserCamera switches it, so the bit moves with it.
    /// </summary>
    [System.NonSerialized] private Camera currentVRControllserCamera;

    /// <summary>
    /// Read once each by OculusVRForced and SteamVRForced.
    /// </summary>
    private const string oculusFlag = "-force-oculus";
    private const string viveFlag = "-force-htcvive";

    /// <summary>
    /// Controller state from the previous frame, so CheckIfControllersStateChanged reacts only when
    /// it flips.
    /// </summary>
    private bool devicesWereFound;

    /// <summary>
    /// Previous-frame value, so the right-pad function is updated only when panel visibility flips.
    /// </summary>
    private bool wasAnyPropsVisible;

    private static bool thisRemoved;

    /// <summary>
    /// Static caches, so the command line is scanned once per process; the Set flag marks the
    /// ForcePassed value as valid.
    /// </summary>
    private static bool _steamVRSet;
    private static bool _steamVRForcePassed;

    private static bool _oculusSet;
    private static bool _oculusForcePassed;

    private void Awake()
    {
        currentVRControllserCamera = overlayControllersCamera;
        _OVRInputModule = Singleton<OVRInputModule>.Instance;
        // Outside VR the input module, head tracking and pointer are switched off; inside VR they
        // stay on for the whole session.
        _OVRInputModule.enabled = VRForced;
        _OVRInputModule.useOnlyOVRInput = true;
        cameraTracking.enabled = VRForced;
        vrPointer.gameObject.SetActive(VRForced);

        if (VRForced)
        {
            // The gaze starts at the head camera; CheckIfControllersStateChanged moves it to the
            // controllers once both are active.
            vrPointer.SetGazeTransform(UnityHelpersShared.CameraTransform);
            uiHolder.SetActive(true);
            Singleton<RoomsInScene5>.Instance.gameObject.SetActive(true);
            (Singleton<IssueTrackerScreen>.Instance).OnVisibilityChanged += _ => UpdateControllersRightPadFunction();
            vrGUI.OnVRGUIVisibilityChanged += _ => RefreshControllersAndRaycast();
        }
    }

    private void Start()
    {
        if (VRForced)
        {
            //optimization hack, we do not support CELESTIAL mode in VR so set FIRST_PERSON on every launch in VR
            //without this there is a chance that CELESTIAL is set because of not perfectly robust saved project settings
            //and we pay with abysmal performance because of CELESTIAL
            SetGameNavMode();

            // Picks the controllers camera and raycast mode from the GUI visibility at launch,
            // since no visibility event may fire before the first interaction.
            RefreshControllersAndRaycast();
        }

        if (VRForced)
        {
            SetRenderScalyByQuality();
            // Re-applies the eye-texture scale on every later quality change.
            Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += obj => { SetRenderScalyByQuality(); };

            if (OculusVRForced)
            {
                Statistics.AddStat(vim.StatActionType.VREnableOculus);
            }
            else if (SteamVRForced)
            {
                Statistics.AddStat(vim.StatActionType.VREnableSteam);
            }

            // If both flags are passed, Oculus wins here, as it does in the statistics branch
            // above.
            controllersInput.Activate(OculusVRForced);

            StartCoroutine(TryActivateVR());
        }

        // These three cameras run only in VR.
        overlayControllersCamera.gameObject.SetActive(VRForced);
        vrUI5Camera.gameObject.SetActive(VRForced);
        vriGUICamera.gameObject.SetActive(VRForced);
    }

    /// <summary>
    /// True when either flag was passed.
    /// </summary>
    public bool VRForced => OculusVRForced || SteamVRForced;

    public static bool SteamVRForced
    {
        get
        {
            if (!_steamVRSet)
            {
                _steamVRForcePassed = TypeHelper.HasCommandLineArg(viveFlag);
                _steamVRSet = true;
            }

            return _steamVRForcePassed;
        }
    }

    public static bool OculusVRForced
    {
        get
        {
            if (!_oculusSet)
            {
                _oculusForcePassed = TypeHelper.HasCommandLineArg(oculusFlag);
                _oculusSet = true;
            }

            return _oculusForcePassed;
        }
    }

    /// <summary>
    /// Null outside VR, so callers must check, as UpdateControllersRightPadFunction does.
    /// </summary>
    public BaseVRControllersInput Controllers
    {
        get
        {
            if (!VRForced)
            {
                return null;
            }

            return controllersInput;
        }
    }

    /// <summary>
    /// Priority: a visible VR GUI beats a controller, and a controller beats the reticle. For
    /// example, with the GUI hidden, VR on and no raycast controller, the reticle canvas is shown
    /// and the controller ray is switched off.
    /// </summary>
    public void RefreshRaycastMode()
    {
        if (VRGUI.IsGUIVisible())
        {
            currentRaycastMode = RaycastMode.VRGUI_CURSOR;
        }
        else if (VRForced && controllersInput.IsRaycastControllerPresent())
        {
            currentRaycastMode = RaycastMode.OPEN_XR_CONTROLLER;
        }
        else
        {
            currentRaycastMode = RaycastMode.CENTER_SCREEN_RETICLE;
        }

        reticleCanvas.gameObject.SetActive(currentRaycastMode == RaycastMode.CENTER_SCREEN_RETICLE);
        controllersInput.ToggleRaycast(currentRaycastMode == RaycastMode.OPEN_XR_CONTROLLER);
    }

    /// <summary>
    /// Zero unless VRManagerShared.Active; otherwise it shifts Y down by 33 scaled by ui3Scale,
    /// e.g. ui3Scale 2 gives (0, -66).
    /// </summary>
    public Vector2Int mouseOffset
    {
        get 
        {
            if (!VRManagerShared.Active)
            {
                return Vector2Int.zero;
            }

            return new Vector2Int(0, -DropdownHelper.Float2Int(33f * UnityHelpersShared.ui3Scale));
        }
    }

    private static void SetGameNavMode()
    {
        if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.Game)
        {
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Game;
        }
    }

    /// <summary>
    /// Returns a default Ray when there is no 3D camera.
    /// </summary>
    public Ray RayCast()
    {
        var activeCamera = UnityHelpersShared.Camera3d;
        if (activeCamera == null)
        {
            return new Ray();
        }

        var activeCameraTransform = activeCamera.transform;
        if (currentRaycastMode == RaycastMode.VRGUI_CURSOR)
        {
            var cursorPosition = vrGUI.GetCursorPosition();
            // Points from the camera through the GUI cursor's world position.
            return new Ray(activeCamera.transform.position, cursorPosition - activeCameraTransform.position);
        }
        else if (currentRaycastMode == RaycastMode.OPEN_XR_CONTROLLER)
        {
            return controllersInput.GetRayFromController();
        }
        else
        {
            return new Ray(activeCameraTransform.position, activeCameraTransform.forward);
        }
    }

    public Camera GetUI5Camera()
    {
        return vrUI5Camera;
    }

    /// <summary>
    /// Called with false before a capture, to hide the UI and controllers, and with true afterwards
    /// to show them again.
    /// </summary>
    public void HandleScreenshot(bool finishedScreenshot)
    {
        uiHolder.SetActive(finishedScreenshot);
        ToggleControllersOnScreenshot(finishedScreenshot);
    }

    public void ToggleControllersOnScreenshot(bool visible)
    {
        ToggleControllersVisible(visible);
    }

    /// <summary>
    /// Moves the controllers layer bit to another camera and keeps its visible or hidden state. The
    /// call does nothing if the camera is the same; if either camera is null, it logs an error and
    /// leaves the state unchanged.
    /// </summary>
    private void ChangeVRControllserCamera(Camera camera)
    {
        if (currentVRControllserCamera == camera)
        {
            return;
        }

        if (currentVRControllserCamera == null || camera == null)
        {
            Debug.LogError("controllers camera should not be null");
            return;
        }

        // One-bit mask for the layer, e.g. layer 9 gives 512.
        var vrControllersLayer = 1 << LayerMask.NameToLayer("VRControllers");
        bool wasVisible = (currentVRControllserCamera.cullingMask & vrControllersLayer) != 0;
        // Clears the bit on the old camera before switching, so the controllers are not drawn by
        // both cameras.
        ToggleControllersVisible(false);
        currentVRControllserCamera = camera;
        ToggleControllersVisible(wasVisible);
    }

    private void ToggleControllersVisible(bool visible)
    {
        if (currentVRControllserCamera != null)
        {
            var vrControllersLayer = 1 << LayerMask.NameToLayer("VRControllers");
            if (visible)
            {
                currentVRControllserCamera.cullingMask |= vrControllersLayer; //SHOW CONTROLLERS
            }
            else
            {
                currentVRControllserCamera.cullingMask &= ~vrControllersLayer; //HIDE CONTROLLERS
            }
        }
    }

    public void ShowVRGUIIfItsHidden()
    {
        if (VRForced)
        {
            Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(false);
        }
    }

    private void UpdateControllersRightPadFunction()
    {
        // The right pad gets its menu function only while the VR GUI is visible and a property
        // panel or the issue tracker is shown.
        var menuIsOpen = VRGUI.IsGUIVisible() && (GetAnyPropsVisible() || Singleton<IssueTrackerScreen>.Instance.Visible);

        if (Controllers != null)
        {
            Controllers.UpdateRightPadFunction(menuIsOpen);
        }
    }

    private void Update()
    {
        // Polling runs only in VR, where Controllers is non-null.
        if (VRForced)
        {
            CheckIfProperiesVisibilityChanged();
            CheckIfControllersStateChanged();
        }
    }

    public bool RectangleContainsScreenPoint(RectTransform rtr, Vector2 screenPoint)
    {
        // The screen point is first remapped through the VR UI surface, so the standard rect test
        // works against the 3D camera.
        return RectTransformUtility.RectangleContainsScreenPoint(rtr, TransformScreenPos2d(screenPoint), UnityHelpersShared.Camera3d);
    }

    public bool ScreenPointToLocalPointInRectangle(RectTransform rtr, Vector2 screenPoint, out Vector2 localPoint)
    {
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(rtr, TransformScreenPos2d(screenPoint), UnityHelpersShared.Camera3d, out localPoint);
    }

    /// <summary>
    /// Maps a flat UI screen position to a world point on the VR UI surface, then projects that
    /// point back into the 3D camera's screen space.
    /// </summary>
    private static Vector2 TransformScreenPos2d(Vector2 screenPos)
    {
        var worldPos = Singleton<VR_UI5Transform>.Instance.TransformScreenPos3d(screenPos);

        return UnityHelpersShared.Camera3d.WorldToScreenPoint(worldPos);
    }

    private void CheckIfControllersStateChanged()
    {
        var devicesNowFound = Controllers.IsBothControllersActive();
        // On a flip, it re-picks the raycast mode and moves the gaze pointer to the controllers
        // when both are active, or back to the head camera.
        if (devicesWereFound != devicesNowFound)
        {
            RefreshRaycastMode();
            
            var gazeTransform = devicesNowFound ? Controllers.GazeTransform : UnityHelpersShared.CameraTransform;
            vrPointer.SetGazeTransform(gazeTransform);
        }

        // Stored every frame, so the next frame compares against this one.
        devicesWereFound = devicesNowFound;
    }

    private void CheckIfProperiesVisibilityChanged()
    {
        var isAnyPropsVisible = GetAnyPropsVisible();
        if (wasAnyPropsVisible != isAnyPropsVisible)
        {
            wasAnyPropsVisible = isAnyPropsVisible;
            UpdateControllersRightPadFunction();
        }
    }

    private static bool GetAnyPropsVisible()
    {
        return LSingleton<Properties.PropertiesController>.Instance.IsAnyFacadeActive;
    }

    private void RefreshControllersAndRaycast()
    {
        // Uses the overlay camera for the controllers while the VR GUI is visible and the 3D
        // camera otherwise, then updates the raycast and right-pad state to match.
        ChangeVRControllserCamera(VRGUI.IsGUIVisible() ? overlayControllersCamera : UnityHelpersShared.Camera3d);
        RefreshRaycastMode();
        UpdateControllersRightPadFunction();
    }

    /// <summary>
    /// Fastest and Fast give 0.8, Beautiful and Fantastic give 1.5, and any other level gives 1.0.
    /// </summary>
    private static void SetRenderScalyByQuality()
    {
        switch (Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality)
        {
            case settings.QualityLevel.Fastest:
            case settings.QualityLevel.Fast:
                XRSettings.eyeTextureResolutionScale = 0.8f;
                break;
            case settings.QualityLevel.Beautiful:
            case settings.QualityLevel.Fantastic:
                XRSettings.eyeTextureResolutionScale = 1.5f;
                break;
            default:
                XRSettings.eyeTextureResolutionScale = 1f;
                break;
        }
    }

    /// <summary>
    /// Sequence: wait 1 s, initialize the XR loader, wait for completion, start subsystems if a
    /// loader became active, wait 1.5 s for devices, then ask the VR GUI to reposition.
    /// </summary>
    private IEnumerator TryActivateVR()
    {
        //to wait for some devices initialisation
        yield return new WaitForSeconds(1);

        LogActiveLoaders();
        Debug.Log("XR InitializeLoader start");
        LogDevices();
        yield return XRGeneralSettings.Instance.Manager.InitializeLoader();

        //wait until initialisation completed
        var timeStartedWaiting = Time.time;
        var logged = 0;
        Debug.Log("XR waiting for initialisation");
        while (!XRGeneralSettings.Instance.Manager.isInitializationComplete)
        {
            // The counter makes each milestone log once and in order, e.g. an initialization
            // taking 7 s logs at 1 s and 5 s only.
            if (logged == 0 && Time.time - timeStartedWaiting > 1)
            {
                Debug.Log("XR waiting for initialisation 1 seconds");
                logged++;
            }
            else if (logged == 1 && Time.time - timeStartedWaiting > 5)
            {
                Debug.Log("XR waiting for initialisation 5 seconds");
                logged++;
            }
            else if (logged == 2 && Time.time - timeStartedWaiting > 60)
            {
                Debug.Log("XR waiting for initialisation 60 seconds");
                logged++;
            }

            // Yields one frame per check, so waiting does not block the main thread.
            yield return null;
        }

        Debug.Log("XR InitializationComplete");

        // On failure no subsystems start, but the coroutine still logs devices and repositions the
        // GUI.
        if (XRGeneralSettings.Instance.Manager.activeLoader == null)
        {
            Debug.LogError("Initializing XR failed, activeLoader == null");
        }
        else
        {
            Debug.Log("XR StartSubsystems for " + XRGeneralSettings.Instance.Manager.activeLoader.name);
            XRGeneralSettings.Instance.Manager.StartSubsystems();
        }

        //wait for devices
        yield return new WaitForSeconds(1.5f);
        Debug.Log($"XRSettings.loadedDeviceName {XRSettings.loadedDeviceName ?? "None"}");
        LogDevices();
        // Requests GUI repositioning twice, with arguments 1 and 3.
        Singleton<VRGUI>.Instance.RefreshGUIPositionIn(1);
        Singleton<VRGUI>.Instance.RefreshGUIPositionIn(3);
    }

    private static void LogActiveLoaders()
    {
        if (XRGeneralSettings.Instance.Manager.activeLoaders == null)
        {
            Debug.Log("XR activeLoaders are null");
        }
        else if (XRGeneralSettings.Instance.Manager.activeLoaders.Count == 0)
        {
            Debug.Log("XR activeLoaders count == 0");
        }
        else
        {
            foreach (var activeLoader in XRGeneralSettings.Instance.Manager.activeLoaders)
            {
                Debug.Log("XR activeLoader " + activeLoader.name);
            }
        }
    }

    private static void LogDevices()
    {
        // The list is borrowed from a pool and returned when the using block ends.
        using (UnityEngine.Pool.CollectionPool<System.Collections.Generic.List<InputDevice>, InputDevice>.Get(out var inputDevices))
        {
            InputDevices.GetDevices(inputDevices);
            if (inputDevices != null && inputDevices.Count > 0)
            {
                Debug.LogWarning("XR devices:");
                foreach (var inputDevice in inputDevices)
                {
                    XR.Helper.LogDevice(inputDevice);
                }
            }
            else
            {
                Debug.LogWarning("no XR devices found");
            }
        }
    }

    private void OnDisable()
    {
        // Static, so the flag outlives this instance.
        thisRemoved = true;
    }
}
