/*
 * Scene object for a clash issue. It hides itself while selected and shows again when unselected.
 * It tints its renderer with the status colour at a fixed alpha, and it is drawn only inside a
 * distance band from the camera whose far limit IssueFadeDistanceController sets.
 */
using aux;
using services;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClashGameObject : SceneIssueBase
{
    [SerializeField] private float backgroundAlpha = 0.5f;

    /// <summary>
    /// Squared far limit shared by every clash; it is compared against the squared distance, so no
    /// square root is needed.
    /// </summary>
    public static float ThresholdVisibilitySqr;
    private static readonly int BackgroundColorId = Shader.PropertyToID("_BlueChanColor");

    private Color statusColor;
    private MaterialPropertyBlock propBlock;

    private MaterialPropertyBlock PropertyBlock => propBlock ?? (propBlock = new MaterialPropertyBlock());

    private void Start()
    {
        if (issue == null)
            Debug.LogError("issue should be assigned to clash before start");
        mRenderer.sortingLayerID = (int)SortingLayersHelper.ClashesLayer;
    }

    public override bool IsClash()
    {
        return true;
    }

    protected override void HandleSelected()
    {
        base.HandleSelected();
        gameObject.SetActive(false);
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        gameObject.SetActive(true);
    }

    public override void SetStatusColor(Color color)
    {
        statusColor = color;
        SetBackgroundColor(statusColor);
    }

    private void SetBackgroundColor(Color color)
    {
        // Reading the block first keeps any other properties already set on the renderer.
        mRenderer.GetPropertyBlock(PropertyBlock);
        // Only this copy gets backgroundAlpha; statusColor keeps its own alpha for GetColor.
        color.a = backgroundAlpha;
        PropertyBlock.SetColor(BackgroundColorId, color);
        mRenderer.SetPropertyBlock(PropertyBlock);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected override bool IsDynamicVisible(bool isVR, bool isCave)
    {
        // The clash is visible only between 1 and the threshold distance. With a threshold of 50
        // (2500 squared), both 0.9 m and 51 m hide it.
        var distSqr = (cameraTransform.position - cachedTransform.position).sqrMagnitude;
        var isTooClose = distSqr < 1.0f;
        if (distSqr > ThresholdVisibilitySqr || isTooClose)
        {
            return false;
        }

        return true;
    }

    public override Color GetColor()
    {
        return statusColor;
    }
}
