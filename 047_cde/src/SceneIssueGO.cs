/*
 * Plain issue pin built on the scene-issue base. It picks a 2D or 3D material by where the marker
 * was created and shows status through three shader colors set via a property block. On selection
 * it adds an outline, swaps colors and pulses. In VR or CAVE it needs one unit of distance from
 * the camera; otherwise it must lie ahead of the camera.
 */
using System.Runtime.CompilerServices;
using aux;
using UnityEngine;
using ralveto;
using Object = UnityEngine.Object;

public class SceneIssueGO : SceneIssueBase
{
    [SerializeField] Material materialFor2dIssue;
    [SerializeField] Material materialFor3dIssue;
    [SerializeField] float backgroundAlpha = .5f;

    [SerializeField]
    MarkerPulseAnimation pulseAnimation;

    
    bool isSelected;

    Color statusColor;

    Material originalSharedMaterial;
    
    MaterialPropertyBlock propBlock;

    /// <summary>
    /// Created on first use and then reused, so color refreshes don't allocate a new block each
    /// time.
    /// </summary>
    MaterialPropertyBlock PropertyBlock => propBlock ?? (propBlock = new MaterialPropertyBlock());

    static readonly int BackgroundColorId = Shader.PropertyToID("_BlueChanColor");
    static readonly int StrokeColorId = Shader.PropertyToID("_RedChanColor");
    static readonly int ItemColorId = Shader.PropertyToID("_GreenChanColor");

    public override void SetIssue(MarkerComponent issue)
    {
        base.SetIssue(issue);
        mRenderer.material = MarkersHelperShared.IsMarkerCreatedOn3d(issue.data)
            ? materialFor3dIssue
            : materialFor2dIssue;
        mRenderer.sortingLayerID = (int) SortingLayersHelper.IssuePinsLayer;
    }

    public override void SetStatusColor(Color color)
    {
        statusColor = color;
        RefreshColor();
    }

    void RefreshColor()
    {
        // A selected pin shows only the selection stroke, with item and background clear. An
        // unselected pin shows a white item and stroke over the status color at backgroundAlpha.
        var itemColor = isSelected ? Color.clear : Color.white;
        var strokeColor = isSelected ? ColorsDef.selectedIssueStroke : Color.white;
        var backgroundColor = isSelected ? Color.clear : statusColor.WithAlpha(backgroundAlpha);

        // Reading the current block first keeps other properties already set on the renderer.
        mRenderer.GetPropertyBlock(PropertyBlock);
        PropertyBlock.SetColor(BackgroundColorId, backgroundColor);
        PropertyBlock.SetColor(StrokeColorId, strokeColor);
        PropertyBlock.SetColor(ItemColorId, itemColor);
        mRenderer.SetPropertyBlock(PropertyBlock);
    }

    public override bool IsClash()
    {
        return false;
    }

    protected override void HandleSelected()
    {
        base.HandleSelected();
        isSelected = true;
        SetOutlineVisible(mRenderer, true, ref originalSharedMaterial);
        RefreshColor();
        pulseAnimation.StartScaleAnimation();
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        isSelected = false;
        SetOutlineVisible(mRenderer, false, ref originalSharedMaterial);
        RefreshColor();
        pulseAnimation.StopScaleAnimation();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected override bool IsDynamicVisible(bool isVR, bool isCave)
    {
        var issueCameraDiff = cachedTransform.position - cameraTransform.position;
        if (isVR | isCave)
        {
            // Issue visible always in VR or in CAVE if camera is outside of a cube
            return issueCameraDiff.sqrMagnitude >= 1f;
        }

        // A positive dot product with the camera forward means the pin lies ahead of the camera; a
        // pin directly behind gives a negative value and is hidden.
        return Vector3.Dot(issueCameraDiff, cameraTransform.forward) > 0f;
    }

    public override Color GetColor()
    {
        return statusColor;
    }
}
