using aux;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using Evvirel;

/// <summary>
/// Manages visual effects and camera behaviors like FOV, SSAO, and dynamic updates based on area changes.
/// </summary>
[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(SSAOEffect))]
[RequireComponent(typeof(ToneMapping))]
[RequireComponent(typeof(EdgeDetectEffectNormals))]
public class EffectsService : MonoBehaviour
{
    /// <summary>
    /// Both controllers get the same height in CameraHeightChangedHandler, which dereferences them,
    /// so they have to be assigned in the inspector.
    /// </summary>
    [SerializeField] private CharacterController charController = null;
    [SerializeField] private KinematicController kinematicController = null;

    [SerializeField] private Transform cameraHead = null;

    private Camera cameraComponent;

    /// <summary>
    /// AmbientOcclusionComponent.
    /// </summary>
    private SSAOEffect SSAOEffectComponent;
    public EdgeDetectEffectNormals EdgeDetectEffectNormalsComponent;

    /// <summary>
    /// Portrait views widen the landscape FOV by at most this factor, and the result never exceeds
    /// MAX_FOV degrees.
    /// </summary>
    private const float MAX_FOV_MULTIPLIER = 1.6f;
    private const float MAX_FOV = 140f;


    /// <summary>
    /// Initializes the component by fetching necessary components attached to the GameObject.
    /// </summary>
    private void Awake()
    {
        // Fetched in Awake so the handlers called from Start already have their components.
        cameraComponent = GetComponent<Camera>();
        SSAOEffectComponent = GetComponent<SSAOEffect>();
        EdgeDetectEffectNormalsComponent = GetComponent<EdgeDetectEffectNormals>();
    }

    /// <summary>
    /// Registers event handlers and initializes the FOV.
    /// </summary>
    private void Start()
	{
        // Handlers are subscribed first, then invoked once below with the current values so the
        // camera starts out matching the settings.
        SettingsServiceBase.Instance.CurrentSettings.SSAOChanged += SSAOChangedHandler;
        SettingsServiceBase.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += RealTimeShadowsFlagWasChangedHandler;
        SettingsServiceBase.Instance.CurrentSettings.FOVChanged     += _ => RefreshFOV();
        CameraArea.Instance.OnChanged                               += RefreshFOV;
        SettingsServiceBase.Instance.CurrentSettings.VisibilityDistanceChanged += VisibilityDistanceChangedHandler;
        SettingsServiceBase.Instance.CurrentSettings.CameraHeightChanged       += CameraHeightChangedHandler;

        var toneMapping = GetComponent<ToneMapping>();

        // The ToneMappingController is only added when ToneMapping is found; otherwise an error is
        // logged and setup goes on.
        if (toneMapping != null)
        {
            gameObject.AddComponent<ToneMappingController>()
                .Init(toneMapping);
        }
        else
        {
            Debug.LogError("toneMapping == null");
        }           
        
        SSAOChangedHandler(SettingsServiceBase.Instance.CurrentSettings.SSAO);
        RefreshFOV();
        VisibilityDistanceChangedHandler(SettingsServiceBase.Instance.CurrentSettings.VisibilityDistance);
        CameraHeightChangedHandler(SettingsServiceBase.Instance.CurrentSettings.CameraHeight);
    }
    

    /// <summary>
    /// Toggles the SSAO effect enable state.
    /// </summary>
    /// <param name="value">Flag whether SSAO is enabled or not.</param>
    private void SSAOChangedHandler(bool value)
    {
        if (SSAOEffectComponent != null)
        {
            SSAOEffectComponent.enabled = value;
        }
    }

    /// <summary>
    /// Manage the state of Unity's sun shadows based on the RealtimeShadows setting.
    /// </summary>
    /// <param name="enabled">Flag whether the shadows should be enabled or not.</param>
    private void RealTimeShadowsFlagWasChangedHandler(bool enabled)
    {
        // Without a sun light there is nothing to switch.
        var sun = UnityHelpersShared.Sun;
        if (sun == null)
        {
            return;
        }
        sun.shadows = enabled
            ? LightShadows.Soft
            : LightShadows.None;
    }

    /// <summary>
    /// Trigger FOV refresh based on the current camera area.
    /// </summary>
    private void RefreshFOV()
    {
        var currentCameraAreaScreenRect = CameraArea.Instance.GetCurrentRectInScreen_TopY0();
        var fovForLandscape = SettingsServiceBase.Instance.CurrentSettings.FOV;

        RefreshFOV(cameraComponent, fovForLandscape, currentCameraAreaScreenRect.width, currentCameraAreaScreenRect.height);
    }


    /// <summary>
    /// Adjusts the camera's FOV based on the aspect ratio of the current camera area.
    /// </summary>
    private static void RefreshFOV(Camera camera, float fovForLandscape, int cameraAreaWidth, int cameraAreaHeight)
    {
        // While VR is active the field of view is left as it is.
        if (VRManagerShared.Active)
        {
            return;
        }

        float fovOut;

        const float MIN_MULTIPLIER = 1f;

        float multiplier = MIN_MULTIPLIER;
        // Only areas taller than wide are widened; a zero width is excluded so the ratio never
        // divides by zero.
        if (cameraAreaWidth != 0 && cameraAreaHeight > cameraAreaWidth)
        {
            // Example: 900x1600 gives sqrt(1.78) ≈ 1.33, so 60° becomes 80°. Ratios above 2.56 hit
            // the 1.6 cap, and 90° × 1.6 = 144° is cut to 140°.
            multiplier = Mathf.Clamp(Mathf.Sqrt((float)cameraAreaHeight / (float)cameraAreaWidth), MIN_MULTIPLIER, MAX_FOV_MULTIPLIER);
            fovOut = fovForLandscape * multiplier;
            fovOut = Mathf.Min(fovOut, MAX_FOV);
        }
        else
        {
            fovOut = fovForLandscape;
        }

        // The camera is written only when the value actually differs.
        if (fovOut != camera.fieldOfView)
        {
            camera.fieldOfView = fovOut;
        }
    }

    private void VisibilityDistanceChangedHandler(float value)
    {
        cameraComponent.farClipPlane = value;
    }

    public void CameraHeightChangedHandler(float value)
    {
        var temp = value;

        {
            charController.height = temp;
            kinematicController.height = temp;

            // Example: height 2 and radius 0.5 give a delta of 0.75 before the camera offset below
            // is subtracted.
            var delta = (temp - kinematicController.radius) / 2;
            // A height below the capsule's diameter is only logged; the height and head position
            // are still applied.
            if (kinematicController.height < 2 * kinematicController.radius)
            {
                Debug.LogError("this height is not supported:" + value);
            }
        
            // thanks to this, the "cameraHead.localPosition" works correctly(aligned with top of the player) for the VR as well.
            delta -= ((3.28084f /*Feet in meter*/) * UnityHelpersShared.Camera3d.transform.localPosition.y);
            cameraHead.localPosition = new Vector3(cameraHead.localPosition.x, delta, cameraHead.localPosition.z);
        }
    }
}
