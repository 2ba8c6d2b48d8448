/*
 * Draws a textured marker quad for the player on the minimap camera. Awake builds a 2×2 quad in
 * the XZ plane and a material that uses the playerPointer texture. Unity calls OnPreCull for a
 * camera on the same GameObject. There, while the map screen is active and a SceneBuilder exists,
 * the code builds a transform from the interactive camera's position, the minimap controller's
 * isometric angle and last rotation, and the minimap's orthographic size. The marker fades as the
 * camera height moves away from the map clipping level.
 */
using application.logic;
using aux;
using UnityEngine;

public sealed class MapUserPositionRenderer : MonoBehaviour
{
    private const float Size = 1;

    [SerializeField] private Camera
        minimapCamera;

    [SerializeField] private Transform interactiveCamera;
    [SerializeField] private float offset = 10;
    [SerializeField] private float scale1AtOrtosize = 1;

    [SerializeField] private Texture
        playerPointer;

    private float angle = -5;
    private Transform minimapCameraTransform;

    private Material minimapMaterial;
    private Mesh minimapMesh;
    private int minimapLayer;

    private void Awake()
    {
        if (minimapCamera == null)
        {
            Debug.LogError("minimapCamera is null");
            minimapCamera = this.GetComponent<Camera>();
        }
        angle = Singleton<MinimapController>.Instance.IsometricAngle;
        // This overwrites the inspector value. For example, a 1080-pixel-high screen gives 1080 /
        // 64 = 16.875.
        scale1AtOrtosize = (float)Screen.height / 64;
        minimapCameraTransform = minimapCamera.transform;
        minimapMesh = new Mesh()
        {
            vertices = new Vector3[]
            {
                new(Size, 0, Size),
                new(Size, 0, -Size),
                new(-Size, 0, -Size),
                new(-Size, 0, Size)
            },
            uv = new Vector2[]
            {
                new(1, 1),
                new(1, 0),
                new(0, 0),
                new(0, 1)
            }
        };
        // Two triangles, 0-1-2 and 2-3-0, cover the quad; the UVs map the full texture onto it.
        minimapMesh.SetIndices(new[] { 0, 1, 2, 2, 3, 0 }, MeshTopology.Triangles, 0);
        // Unity's overlay queue starts at render queue 4000, so the marker is drawn after geometry
        // and transparent objects.
        minimapMaterial = new Material(Shader.Find("Evvirel/SimpleTexture"))
        {
            mainTexture = playerPointer,
            renderQueue = 4000
        };
        minimapLayer = LayerMask.NameToLayer("minimap");
    }

    void OnDestroy()
    {
        Destroy(minimapMaterial);
        Destroy(minimapMesh);
    }

    private void OnPreCull()
    {
        if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
        {
            return;
        }

        if (SceneBuilder.Instance == null)
        {
            return;
        }

        Color color = Color.white;
        color.a = GetPlayerAlpha();
        minimapMaterial.color = color;

        Graphics.DrawMesh(minimapMesh, GetPlayerDrawMatrix(), minimapMaterial, minimapLayer, minimapCamera);
    }

    private float distanceToMinAlpha = 20;
    private float minAlpha = 0.3f;

    private float GetPlayerAlpha()
    {
        // The height difference is capped at distanceToMinAlpha. A difference of 10 gives Lerp(1,
        // 0.3, 0.5) = 0.65; a difference of 20 or more gives 0.3.
        float d = Mathf.Min(Mathf.Abs(Singleton<MinimapController>.Instance.LastCameraHeight() - SceneBuilder.Instance.MapClippingLevel),
            distanceToMinAlpha);
        return Mathf.Lerp(1, minAlpha, d / distanceToMinAlpha);
    }

    private Matrix4x4 GetPlayerDrawMatrix()
    {
        //Position
        Vector3 position =
            interactiveCamera.position + (offset - aux.UnityHelpersShared.CameraHead.localPosition.y) *
            minimapCameraTransform.forward;
        //Rotation
        Quaternion lastRotation = 
            Quaternion.Euler(angle, 0, angle) *
            Singleton<MinimapController>.Instance.LastInteractiveCameraRotation;
        //Scale
        float ratio = minimapCamera.orthographicSize / scale1AtOrtosize;
        var uniformScale = new Vector3(ratio, ratio, ratio);

        return Matrix4x4.TRS(position, lastRotation, uniformScale);
    }
}
