/*
 * Drives scene rendering for the camera it sits on. Before culling it asks SceneBuilder to render
 * the scene for this camera. After the image is produced it blits the frame, optionally through a
 * depth or normals debug material. It then issues the native StreamVIM render event. Changes to
 * many display settings call DisableScreenshot, and Ctrl+Shift+V cycles the debug view.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Policy;
using aux;
using UnityEngine;
using settings;

public sealed class ObjectsRenderer : MonoBehaviour
{
    /// <summary>
    /// Cached id of the shader float that selects what the debug material shows.
    /// </summary>
    private static readonly int ModePropertyId = Shader.PropertyToID("_visualizationMode");

    /// <summary>
    /// Depth, Normals and DepthNormals set that float to 0, 1 and 2; Color bypasses the material.
    /// </summary>
    private enum VisualizationMode
    {
        Color,
        Depth,
        Normals,
        DepthNormals
    }
        
    private Camera renderCamera;

    [SerializeField] private VisualizationMode visualizationMode = 0;
    [SerializeField] private Material _depthNormalVisualizerMaterial;

    /// <summary>
    /// Returns the native callback that GL.IssuePluginEvent runs on the render thread.
    /// </summary>
    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_GetRenderEventFunc")]
    private static extern IntPtr SceneBuilder_GetRenderEventFunc();

    private void Awake()
    {
        // Turns off Unity's GUILayout pass for OnGUI, which only reads key events here.
        useGUILayout = false;
    }

    private void Start()
    {
        // Any of these setting changes calls DisableScreenshot, since each can change the rendered
        // image.
        SettingsServiceBase.Instance.CurrentSettings.OverallQualityChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.SSAOChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.IsToneMappingActivated.OnChanged  += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.FOVChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.VisibilityDistanceChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.CameraHeightChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.OnPointCloudSizeWasChanged += DisableScreenShortRequest;
        SettingsServiceBase.Instance.CurrentSettings.BackgroundType.OnChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.BackgroundColor.OnChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.BackgroundDayTime.OnChanged += (value) => DisableScreenShortRequest();
        SettingsServiceBase.Instance.CurrentSettings.SelectionColor.OnChanged += (value) => DisableScreenShortRequest();
        
        // OnPreCull is only delivered to scripts on a camera's GameObject, so this component lives
        // beside the Camera it fetches here.
        renderCamera = GetComponent<Camera>();
    }

    private void OnPreCull()
    {
        // Rendering is skipped when no SceneBuilder exists or when the runtime flag temporarily
        // turns this renderer off.
        if (SceneBuilder.Instance == null)
            return;
        
        if (RuntimePropertiesShared.Instance.ObjectsRendererTemporarilyDisabled.Value)
            return;
        
        SceneBuilder.Instance.renderScene(renderCamera, null);
    }
    
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // With no debug material assigned, every debug mode falls back to a plain copy of the
        // frame.
        switch (visualizationMode)
        {
            case VisualizationMode.Depth:
                if (_depthNormalVisualizerMaterial != null)
                {
                    _depthNormalVisualizerMaterial.SetFloat(ModePropertyId, 0);
                    Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
                }
                else
                {
                    Graphics.Blit(source, destination);
                }
                break;
            case VisualizationMode.Normals:
                if (_depthNormalVisualizerMaterial != null)
                {
                    _depthNormalVisualizerMaterial.SetFloat(ModePropertyId, 1);
                    Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
                }
                else
                {
                    Graphics.Blit(source, destination);
                }
                break;
            case VisualizationMode.DepthNormals:
                if (_depthNormalVisualizerMaterial != null)
                {
                    _depthNormalVisualizerMaterial.SetFloat(ModePropertyId, 2);
                    Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
                }
                else
                {
                    Graphics.Blit(source, destination);
                }
                break;
            default:
                Graphics.Blit(source, destination);
                break;
        }

        //This btw will dispatch GL commands, including the custom render event
        GL.IssuePluginEvent(SceneBuilder_GetRenderEventFunc(), 0);
    }

    private void DisableScreenShortRequest()
    {
        DisableScreenshot.Call();
    }
    
    /// <summary>
    /// Each Ctrl+Shift+V press steps Color, Depth, Normals, DepthNormals and back to Color.
    /// </summary>
    void OnGUI() {
        if (Event.current == null)
            return;
        
        if (Event.current.type == EventType.KeyDown && 
            Event.current.keyCode == KeyCode.V &&
                Event.current.modifiers.HasInt(EventModifiers.Shift) &&
                    Event.current.modifiers.HasInt(EventModifiers.Control))
        {
            if (visualizationMode == VisualizationMode.Color)
            {
                visualizationMode = VisualizationMode.Depth;
            }
            else if (visualizationMode == VisualizationMode.Depth)
            {
                visualizationMode = VisualizationMode.Normals;
            }
            else if (visualizationMode == VisualizationMode.Normals)
            {
                visualizationMode = VisualizationMode.DepthNormals;
            }
            else if (visualizationMode == VisualizationMode.DepthNormals)
            {
                visualizationMode = VisualizationMode.Color;
            }
        }
    }
}
