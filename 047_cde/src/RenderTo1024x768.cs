/*
 * Renders the 3D camera into an offscreen texture scaled down from the native screen size, and
 * lets the camera on this object stretch that texture over its own output. The mode comes from the
 * render-resolution setting, or from keypad keys in debug builds and the editor. Every mode change
 * goes through InitializeResources, which sizes the texture in FindOutRT and hands it to the
 * Source setter. LateUpdate creates the texture lazily and enables the composition camera only
 * while a texture exists.
 */
using System;
using aux;
using JetBrains.Annotations;
using settings;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(Camera))]
public sealed class RenderTo1024x768 : MonoBehaviour {
    public static RenderTo1024x768 Instance => Singleton<RenderTo1024x768>.Instance;

    public static void Activate() {
        Instance.enabled = true;
    }

    public bool IsActive => enabled && IsSupported;

    public bool IsSupported => !VRManagerShared.Active;

    private RenderTexture _source;
    private RenderTexture Source {
        get => _source;
        // Assigning the current texture returns early, so FindOutRT can hand it back without it
        // being released. Any other value releases the old texture first, and null sends the 3D
        // camera back to rendering straight to the screen.
        set {
            if(_source == value) return;
            if(_source != null) {
                aux.TextureHelper.ReleaseRenderTexture(_source);
            }

            _source = value;
            UnityHelpersShared.Camera3d.targetTexture = _source;

            Debug.LogFormat($"___________________\ncamera3d changed render target: {(_source != null ? _source.ToString() : "null")}");
        }
    }

    private Camera composionCamera;

    private void Awake() {
        composionCamera = GetComponent<Camera>();
        composionCamera.enabled = false;
        LogAfterAppStarts.Log($"*********************************\n initialize RenderTo1024x768, enabled: {enabled}, IsSupported: {IsSupported} UI Screen: {UnityHelpersShared.ui3ScreenWidth}x{UnityHelpersShared.ui3ScreenHeight}");
    }

    private void TryToInitializeResources() {
        if(SettingsServiceBase.Instance != null) {
            // Skipped until the settings service exists; LateUpdate retries every frame while
            // Source is null.
            InitializeResources((RenderResolutionEnum)SettingsServiceBase.Instance.CurrentSettings.RenderResolution);
        }
    }

    private void InitializeResources(RenderResolutionEnum resolutionType) {
        ResolutionTypeInternal = resolutionType;
        Source = FindOutRT(ResolutionTypeInternal);
    }

    private RenderTexture FindOutRT(RenderResolutionEnum resolutionType) {
        // Native and None need no offscreen texture. The null Source restores direct rendering and
        // keeps the composition camera off.
        if(resolutionType == RenderResolutionEnum.Native || resolutionType == RenderResolutionEnum.None) {
            return null;
        }

        var resultWidth = UnityHelpersShared.NativeScreenWidth;
        var resultHeight = UnityHelpersShared.NativeScreenHeight;

        if(resultWidth == 0 || resultHeight == 0 ) {
            return null;
        }

        // Height follows the new width through the native aspect ratio. For 1920x1080 the ratio is
        // 0.5625: DownScale2x gives 960x540 and DownScale4x gives 480x270. Any other mode keeps
        // both sides native.
        var ratio = (float)resultHeight / resultWidth;
        resultWidth = resolutionType == RenderResolutionEnum.DownScale2x
            ? Mathf.RoundToInt(resultWidth * 0.5f)
            : resolutionType == RenderResolutionEnum.DownScale4x ? Mathf.RoundToInt(resultWidth *0.25f): resultWidth;
        if(resultWidth != UnityHelpersShared.NativeScreenWidth) {
            resultHeight = Mathf.RoundToInt(resultWidth * ratio);    
        }
        

        Debug.Log($"initialize RT ({resultWidth}x{resultHeight}) for '{resolutionType}' downscaling\r\n" +
                            $"                    native: {UnityHelpersShared.NativeScreenWidth} x {UnityHelpersShared.NativeScreenHeight}\r\n" +
                            $"                    resolution: {Screen.currentResolution}\r\n" +
                            $"                    screen: {Screen.width} x {Screen.height}\r\n" +
                            $"                    fullscreen: {Screen.fullScreen}\r\n" +
                            $"                    ");
        // Reuses the current texture while its size and antialiasing still match. Returning the
        // same object makes the Source setter skip its release.
        if (Source != null && Source.width == resultWidth && Source.height == resultHeight && Source.antiAliasing == QualitySettings.antiAliasing)
        {
            return Source;
        }

        // Max keeps the sample count at least 1, since QualitySettings reports 0 when antialiasing
        // is off.
        return aux.TextureHelper.GetRenderTexture("RenderTo1024x768", true, resultWidth,resultHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, Mathf.Max(1,QualitySettings.antiAliasing));
    }
    
    private void Release() {
        if(Source != null) {
            Source = null;
        }
        composionCamera.enabled = false;
    }

    private void OnEnable() {
        Events.Subscribe<ResolutionChange>(OnResolutionWasChangedHandler);
        if (SettingsServiceBase.Instance != null)
        {
            SettingsServiceBase.Instance.CurrentSettings.RenderResolution.OnChanged += OnRenderResolutionWasChangedHandler;
            SettingsServiceBase.Instance.CurrentSettings.AntiAliasingChanged += OnAntializasingWasChangedHandler;
        }

        // Under VR the component switches itself off right after subscribing; OnDisable removes
        // the same handlers.
        if(!IsSupported) {
            Debug.LogFormat("______________________ deactivate render to small RT, it isn't supported _____________________" );
            this.enabled = false;
        }
    }

    private void OnDisable() {
        Events.Unsubscribe<ResolutionChange>(OnResolutionWasChangedHandler);
        if (SettingsServiceBase.Instance != null)
        {
            SettingsServiceBase.Instance.CurrentSettings.RenderResolution.OnChanged -= OnRenderResolutionWasChangedHandler;
            SettingsServiceBase.Instance.CurrentSettings.AntiAliasingChanged -= OnAntializasingWasChangedHandler;
        }

        Release();
    }

    private void OnDestoy() {
        Release();
    }

    private void OnRenderImage(RenderTexture original, RenderTexture destination) {
        // The camera's own image is ignored and Source is stretched to the destination, so a
        // 960x540 texture fills a 1920x1080 output.
        Graphics.Blit(Source, destination);
    }

    private void LateUpdate() {
        if(Application.isPlaying && Source == null) {
            TryToInitializeResources();
        }
        if(UnityHelpersShared.Camera3d != null) {
            // The composition camera draws only while the 3D camera renders, the component is
            // active and a texture exists.
            composionCamera.enabled = UnityHelpersShared.Camera3d.enabled && IsActive && Source != null;
        }

        if(Debug.isDebugBuild || Application.isEditor) {
            ChangeResolution();
        }
    }

    private void ChangeResolution() {
        if(Input.GetKeyDown(KeyCode.KeypadPlus)) {
            IncreaseResolutionType();
        }

        if(Input.GetKeyDown(KeyCode.KeypadMinus)) {
            DecreaseResolutionType();
        }
    }

    private RenderResolutionEnum ResolutionTypeInternal { get; set; }
    /// <summary>
    /// Steps up: DownScale4x and None go to DownScale2x, DownScale2x goes to Native, and Native
    /// stays. The choice is not written back to settings.
    /// </summary>
    private void IncreaseResolutionType() {
        var type = ResolutionTypeInternal;
        switch(type) {
            case RenderResolutionEnum.DownScale2x:
                type = RenderResolutionEnum.Native;
                break;
            case RenderResolutionEnum.None:
            case RenderResolutionEnum.DownScale4x:
                type =  RenderResolutionEnum.DownScale2x;
                break;
        }
        InitializeResources(type);
    }
    /// <summary>
    /// Steps down: Native goes to DownScale2x and DownScale2x to DownScale4x; DownScale4x and None
    /// stay as they are.
    /// </summary>
    private void DecreaseResolutionType() {
        var type = ResolutionTypeInternal;
        type = type switch
        {
            RenderResolutionEnum.Native => RenderResolutionEnum.DownScale2x,
            RenderResolutionEnum.DownScale2x => RenderResolutionEnum.DownScale4x,
            _ => type
        };
        InitializeResources(type);
    }

    /// <summary>
    /// Re-reads the setting instead of using the argument. FindOutRT compares against
    /// QualitySettings.antiAliasing and builds a new texture when the count differs.
    /// </summary>
    private void OnAntializasingWasChangedHandler(int antialiasing) {
        if(!Application.isPlaying || !IsActive) return;
        TryToInitializeResources();
    }

    private void OnRenderResolutionWasChangedHandler(RenderResolutionEnum renderResolution) {
        if(!Application.isPlaying || !IsActive) return;
        Debug.LogFormat($" ****************** reinit render for: {renderResolution}");
        InitializeResources(renderResolution);
    }
    /// <summary>
    /// A screen size change alters the native size that FindOutRT scales from. Without a settings
    /// service, the last mode in use is reapplied.
    /// </summary>
    private void OnResolutionWasChangedHandler(ResolutionChange e) {
        if(!Application.isPlaying || !IsActive) return;
        var renderQuality = SettingsServiceBase.Instance != null ? (RenderResolutionEnum)SettingsServiceBase.Instance.CurrentSettings.RenderResolution : ResolutionTypeInternal;
        Debug.LogFormat($" ****************** reinit render for: {renderQuality}");
        InitializeResources(renderQuality);
    }
}
