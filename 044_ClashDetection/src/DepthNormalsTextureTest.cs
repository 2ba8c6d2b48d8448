/*
 * Sends every rendered frame of the attached camera through a material, passing a 0 or 1 float
 * that tells the material whether to show normals. Start sets the camera's depth texture mode to
 * None.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class DepthNormalsTextureTest : MonoBehaviour
{
    private void Start()
    {
        _camera = GetComponent<Camera>();
        _camera.depthTextureMode = DepthTextureMode.None;
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // The bool becomes a float because the value goes to the shader through SetFloat: 1 shows
        // normals, 0 does not.
        _depthNormalVisualizerMaterial.SetFloat("_showNormal", doesShowNormals ? 1 : 0);
        Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
    }

    #region Private fields

    Camera _camera;

    [SerializeField] Material _depthNormalVisualizerMaterial = null;

    //bool var to switch between depth and normal visualisation
    [SerializeField] bool doesShowNormals = false;
    #endregion
}
