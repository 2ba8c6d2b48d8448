/*
 * Renders depth and normals into a custom render texture through a second camera with a
 * replacement shader, and offers it under Unity's global _CameraDepthNormalsTexture name. Awake
 * finds the render camera and shader, and OnEnable turns the component off if either is missing.
 * Start creates the texture and points depthNormalsCamera at it. Before each render the main
 * camera's DepthNormals request is cleared unless the internal texture is flagged for use.
 * UpdateCameraDepthNormalsTexture binds the custom texture globally, and the resolution handler
 * and OnDestroy release it.
 */
using aux;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class DepthNormalsTextureCreator : MonoBehaviour
{
    public bool DoesUseInternalDepthNormalsTexture { get; set; }
    public bool IsActive { get; set; }
    [SerializeField] private Camera _renderCamera;
    /// <summary>
    /// Colour that the depth-normals camera clears to, so pixels no object covers keep this value.
    /// </summary>
    [SerializeField] private Color _depthNormalDefaultColor = new Color32(127, 127, 255, 255);
    private Shader _depthNormalsShader;
    [SerializeField] public Camera depthNormalsCamera;
    private RenderTexture depthNormalsTexture;

    private void Awake()
    {
        if (_renderCamera == null)
        {
            _renderCamera = GetComponent<Camera>();
        }
        
        if (_depthNormalsShader == null)
        {
            _depthNormalsShader = Shader.Find("Evvirel/DepthNormalsTexture");
        }
        
        // This is reset on every Awake, so the custom texture is used by default; setting it true
        // leaves Unity's own DepthNormals texture in place.
        DoesUseInternalDepthNormalsTexture = false;
    }

    private void OnEnable()
    {
        if (_renderCamera == null || _depthNormalsShader == null)
        {
            Debug.LogErrorFormat($"____________________________ deactivate DepthNormalsTextureCreator, shader: {_depthNormalsShader}, camera: {_renderCamera}");
            // Turning the component off here stops Start and the render callbacks from running
            // without a camera or shader.
            enabled = false;
        }
    }

    private void Start()
    {
        InitDepthNormalsTexture();
        // This must run after InitDepthNormalsTexture, or the camera would target a null texture.
        depthNormalsCamera.targetTexture = depthNormalsTexture;
        depthNormalsCamera.clearFlags = CameraClearFlags.Color;
        depthNormalsCamera.backgroundColor = _depthNormalDefaultColor;
        depthNormalsCamera.depthTextureMode = DepthTextureMode.Depth;
        // Each object is drawn with the replacement subshader whose RenderType tag matches its
        // own, and objects with no match are skipped.
        depthNormalsCamera.SetReplacementShader(_depthNormalsShader, "RenderType");
        Debug.LogWarningFormat($"_____ {_renderCamera.FullName()}:\n_CameraDepthNormalsTexture will be replaced on custom");
    }

    private void InitDepthNormalsTexture()
    {
        var width = UnityHelpersShared.Width3d;
        var height = UnityHelpersShared.Height3d;
        
        depthNormalsTexture = TextureHelper.GetRenderTexture("DepthNormalsTexture",
                                                             true,
                                                             width,
                                                             height,
                                                             0,
                                                             RenderTextureFormat.ARGB32,
                                                             RenderTextureReadWrite.Default);
    }

    private void Release()
    {
        TextureHelper.ReleaseRenderTexture(depthNormalsTexture);
    }

    /// <summary>
    /// The camera still holds the old, released texture, so it must be pointed at the new one after
    /// reallocation.
    /// </summary>
    private void HandlerResolutionWasChanged(ResolutionChange e)
    {
        Release();
        InitDepthNormalsTexture();
        depthNormalsCamera.targetTexture = depthNormalsTexture;
    }

    private void OnDestroy()
    {
        Release();
    }

    private void OnPreRender()
    {
        // The flag is true only when the render camera asks for DepthNormals and the internal
        // texture is not chosen.
        IsActive = _renderCamera.depthTextureMode.HasInt(DepthTextureMode.DepthNormals) &&
                   !DoesUseInternalDepthNormalsTexture;
        
        if (IsActive == false)
        {
            return;
        }
        
        // Clearing the flag stops Unity building its own texture this frame. Because it stays
        // cleared, the next OnPreRender sees IsActive false unless something requests DepthNormals
        // again.
        _renderCamera.depthTextureMode &= ~DepthTextureMode.DepthNormals;
    }

    private void OnPostRender()
    {
    }

    /// <summary>
    /// Shaders that sample _CameraDepthNormalsTexture read the custom texture once this has run.
    /// </summary>
    public void UpdateCameraDepthNormalsTexture()
    {
        Shader.SetGlobalTexture("_CameraDepthNormalsTexture", depthNormalsTexture);
    }

    private void OnValidate()
    {
        if (_renderCamera == null)
        {
            _renderCamera = GetComponent<Camera>();
        }
    }
}
