/*
 * Positioning bubble drawn as a stamp. Drawing, text and collider sizing are delegated to a
 * SceneStampGO.Render built in Awake, so methods that use stampRender must run after Awake. The
 * bubble can be placed from a screen point by casting a ray from the 3D camera. Its abbreviation
 * and colour are refreshed either directly or through StampBubbleData.
 */
using UnityEngine;
using info;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class SceneStampPositioningGO : MonoBehaviour, I3DIssueBubble, IRefreshableBy<StampsHelperShared.StampBubbleData>
{
    [SerializeField] private Transform root;

    [SerializeField] private new Renderer renderer;

    [SerializeField] private TextMesh text;

    [SerializeField] private BoxCollider collider;

    [SerializeField] private MarkerPulseAnimation scaleAnimation;

    [SerializeField] private float boundsXPadding = 0.65f;
    
    private SceneStampGO.Render stampRender;

    /// <summary>
    /// Here visible means the renderer is enabled, not that the GameObject is active.
    /// </summary>
    public bool IsVisible => renderer.enabled;

    public Vector3 Position => root.position;

    private void Awake()
    {
        stampRender = new SceneStampGO.Render(this.renderer, this.text, this.collider);
        // The padding is copied once here, so later changes to the serialized field do not reach
        // the renderer.
        stampRender.BoundsXPadding = boundsXPadding;
    }

    public void SetVisible(bool active)
    {
        this.stampRender.SetVisible(active);
    }

    public void SetPosition(Vector3 pos)
    {
        this.root.position = pos;
    }

    public void Refresh(string abr, Color stampColor)
    {
        var whiteBg = ColorsDef.stampWhiteBG;
        // The stamp colour fills both colour slots, and the white background fills both background
        // slots.
        this.stampRender.Refresh(abr, (Color)stampColor, (Color)stampColor, whiteBg, whiteBg);
    }

    public void RotateOnCamera()
    {
        SceneIssueBase.RotateIssueToCamera(root);
    }

    public void StartScaleAnimation()
    {
        scaleAnimation.StartScaleAnimation();
    }

    public void StopScaleAnimation()
    {
        scaleAnimation.StopScaleAnimation();
    }

    public void DestroySelf()
    {
        GameObject.Destroy(this.gameObject);
    }

    public void SetColliderMultiplier(float mult)
    {
        // RefreshColliderSize is called after the multiplier is set so that the collider is
        // resized with it.
        this.stampRender.ColliderSizeMult = mult;
        this.stampRender.RefreshColliderSize();
    }

    public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane)
    {
        return collider.Raycast(ray, out hit, farClipPlane);
    }

    public void SetPositionScreenPos(Vector2 screenPos, float minDist)
    {
        Vector3 Adopt(Vector3 uiPos) => aux.UnityHelpersShared.AdoptUIToCamera(uiPos);

        // A hidden bubble keeps its current position.
        if (!IsVisible)
        {
            return;
        }

        // The screen point is converted by AdoptUIToCamera and then turned into a ray from the 3D
        // camera. minDist is passed on to the helper that picks the point along that ray.
        Ray ray = aux.UnityHelpersShared.Camera3d.ScreenPointToRay(Adopt(screenPos));
        Vector3 pos = MarkersHelperShared.GetIssuePositionByRay(ray, minDist);

        SetPosition(pos);
        RotateOnCamera();
        DisableScreenshot.Call();
    }

    /// <summary>
    /// The explicit interface route unpacks StampBubbleData into its abbreviation and colour.
    /// </summary>
    void IRefreshableBy<StampsHelperShared.StampBubbleData>.Refresh(StampsHelperShared.StampBubbleData data) => 
        this.Refresh(data.ABR, data.color);
}
