/*
 * Stamp pin drawn as a text label on a back plate, built on the scene-issue base. The nested
 * Render class owns the back renderer, text mesh and collider. On each Refresh it writes the
 * label, sets shader colors, and stretches the back bounds and box collider to the text width. The
 * outer class picks colors from selection and status, puts clash stamps on their own sorting
 * layer, and on selection either outlines and pulses a normal stamp or hides a clash stamp.
 */
using aux;
using System.Runtime.CompilerServices;
using UnityEngine;
using ralveto;

public class SceneStampGO : SceneIssueBase
{
    [SerializeField] GameObject elementsOnlyContainer;
    [SerializeField] TextMesh text;
    [SerializeField] float boundsXPadding = 0.65f;

    bool isClash;
    bool isSelected;
    Color lastStatusColor;

    /// <summary>
    /// Created in Awake, so SetIssue and SetStatusColor depend on Awake having run.
    /// </summary>
    Render stampRender;

    public class Render
    {
        /// <summary>
        /// Set from outside but not read there. BoundsXPadding is added to the text width, and
        /// ColliderSizeMult scales the box collider, starting at 1.
        /// </summary>
        public float BoundsXPadding { private get; set; }
        public float ColliderSizeMult { private get; set; }

        readonly Renderer backRenderer;
        readonly TextMesh text;
        readonly Collider collider;

        readonly Renderer textRenderer;
        Vector3 totalSize;

        Material originalSharedMaterial;

        static readonly int BackgroundColorId = Shader.PropertyToID("_BlueChanColor");
        static readonly int StrokeColorId = Shader.PropertyToID("_RedChanColor");
        static readonly int StatusColorId = Shader.PropertyToID("_GreenChanColor");
        static readonly int InternalWidthId = Shader.PropertyToID("_InternalWidth");

        MaterialPropertyBlock propBlock;
        MaterialPropertyBlock PropertyBlock => propBlock ?? (propBlock = new MaterialPropertyBlock());

        public Render(Renderer backRenderer, TextMesh text, Collider collider)
        {
            this.backRenderer = backRenderer;
            this.text = text;
            this.collider = collider;

            textRenderer = this.text.GetComponent<Renderer>();

            // Sorting order -1 draws the back plate behind the text within one sorting layer.
            this.backRenderer.sortingOrder = -1;
            ColliderSizeMult = 1f;
        }

        public void SetRenderLayer(int value)
        {
            backRenderer.sortingLayerID = value;
            textRenderer.sortingLayerID = value;
        }

        public void SetVisible(bool visible)
        {
            backRenderer.forceRenderingOff = !visible;
            textRenderer.forceRenderingOff = !visible;
        }

        public void SetColliderEnabled(bool enabled)
        {
            collider.enabled = enabled;
        }

        public void SetBackOutlineVisible(bool isVisible)
        {
            SetOutlineVisible(backRenderer, isVisible, ref originalSharedMaterial);
        }

        /// <summary>
        /// The text is assigned before RefreshWidth, because the width is measured from the text
        /// renderer's bounds.
        /// </summary>
        public void Refresh(string abr, Color stampColor, Color textColor, Color statusColor, Color backgroundColor)
        {
            text.text = abr;
            text.color = textColor;

            backRenderer.GetPropertyBlock(PropertyBlock);
            PropertyBlock.SetColor(BackgroundColorId, backgroundColor);
            PropertyBlock.SetColor(StatusColorId, statusColor);
            PropertyBlock.SetColor(StrokeColorId, stampColor);
            RefreshWidth(PropertyBlock);

            backRenderer.SetPropertyBlock(PropertyBlock);
        }

        void RefreshWidth(MaterialPropertyBlock propertyBlock)
        {
            // Dividing by the back renderer's x scale expresses the text width in back-plate local
            // units; for example, text 1.2 wide at scale 2 gives 0.6.
            var textWidth = this.textRenderer.localBounds.size.x / backRenderer.transform.localScale.x;

            propertyBlock.SetFloat(InternalWidthId, textWidth);

            var localBounds = backRenderer.localBounds;
            totalSize = localBounds.size;
            // Only x changes, while y and z keep the existing bounds. With the default padding, a
            // width of 0.6 becomes 0.6 + 0.65 = 1.25, which is also the collider's base size.
            totalSize.x = textWidth + this.BoundsXPadding;
            localBounds.size = totalSize;
            backRenderer.localBounds = localBounds;

            RefreshColliderSize();
        }

        public void RefreshColliderSize()
        {
            // Only a BoxCollider is resized; other collider types keep their size.
            if (collider is BoxCollider boxCollider)
            {
                boxCollider.size = totalSize * this.ColliderSizeMult;
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // elementsOnlyContainer receives the pulse component and may be disabled, so it must be a
        // child rather than this object, whose updates must keep running.
        if (gameObject == elementsOnlyContainer)
        {
            Debug.LogError("do not put topmost container as elementsOnlyContainer, as it will be disabled on in some cases, but we need update running");
        }
        
        stampRender = new Render(mRenderer, text, mCollider)
        {
            BoundsXPadding = boundsXPadding,
        };
    }

    public override void SetStatusColor(Color color)
    {
        lastStatusColor = color;
        Refresh();
    }

    public override void SetIssue(MarkerComponent issue)
    {
        base.SetIssue(issue);
        this.isClash = MarkersHelperShared.IsClash(issue.data);
        var layer = this.isClash ? SortingLayersHelper.ClashesLayer : SortingLayersHelper.IssuePinsLayer;
        stampRender.SetRenderLayer((int) layer);
    }

    void Refresh()
    {
        // Selection swaps in the selection stroke and text colors, dims status to alpha 0.65 and
        // drops the white background. Unselected text uses the stamp color.
        var stampColor = isSelected ? ColorsDef.selectedIssueStroke : StampsHelperShared.GetStampColor(issue.data);
        var textColor = isSelected ? ColorsDef.selectedIssueText : stampColor;
        var statusColor = isSelected ? lastStatusColor.WithAlpha(0.65f) : lastStatusColor;
        var backgroundColor = isSelected ? Color.clear : ColorsDef.stampWhiteBG;

        var abr = StampsHelperShared.GetABR(issue.data);

        stampRender.Refresh(abr, stampColor, textColor, statusColor, backgroundColor);
    }

    public override bool IsClash()
    {
        return isClash;
    }
    
    /// <summary>
    /// Added on the first non-clash selection with an original scale of one, then reused.
    /// </summary>
    MarkerPulseAnimation pulseAnimation;

    void HandleSelectedWhenNotClash()
    {
        base.HandleSelected();
        isSelected = true;
        stampRender.SetBackOutlineVisible(true);
        Refresh();
        if (pulseAnimation == null)
        {
            pulseAnimation = elementsOnlyContainer.AddComponent<MarkerPulseAnimation>();
            pulseAnimation.SetOriginalScale(Vector3.one);
        }
        pulseAnimation.StartScaleAnimation();
    }

    void HandleUnselectedWhenNotClash()
    {
        base.HandleUnselected();
        isSelected = false;
        stampRender.SetBackOutlineVisible(false);
        Refresh();
        // Stays null if the stamp was never selected, leaving nothing to stop.
        if (pulseAnimation != null)
        {
            pulseAnimation.StopScaleAnimation();
        }
    }

    void HandleSelectedWhenClash()
    {
        base.HandleSelected();
        // A selected clash stamp hides itself through the local flag, which also turns its
        // collider off.
        SetLocalVisibility(false);
    }

    void HandleUnselectedWhenClash()
    {
        base.HandleUnselected();
        SetLocalVisibility(true);
    }

    /// <summary>
    /// Routing uses isClash, which is fixed in SetIssue.
    /// </summary>
    protected override void HandleSelected()
    {
        base.HandleSelected();
        if (isClash)
        {
            HandleSelectedWhenClash();
        }
        else
        {
            HandleSelectedWhenNotClash();
        }
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        if (isClash)
        {
            HandleUnselectedWhenClash();
        }
        else
        {
            HandleUnselectedWhenNotClash();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected override bool IsDynamicVisible(bool isVR, bool isCave)
    {
        var stampCameraDiff = cachedTransform.position - cameraTransform.position;
        float stampCameraSqrMagnitude = stampCameraDiff.sqrMagnitude;

        bool isVisible = true;

        // In VR or CAVE, a stamp closer than one unit is hidden.
        bool isCloseToCameraOpenGL = (isVR || isCave) && stampCameraSqrMagnitude < 1f;

        if (isCloseToCameraOpenGL)
        {
            isVisible = false;
        }

        // A dot product of zero or less puts the stamp behind or level with the camera plane, so
        // it is hidden.
        if (isVisible && Vector3.Dot(stampCameraDiff, cameraTransform.forward) <= 0f) // in front of camera
        {
            isVisible = false;
        }

        // Clash stamps are also hidden beyond ClashGameObject.ThresholdVisibilitySqr; comparing
        // squared distances avoids a square root.
        if (isVisible && isClash && stampCameraSqrMagnitude > ClashGameObject.ThresholdVisibilitySqr)
        {
            isVisible = false;
        }

        return isVisible;
    }

    /// <summary>
    /// Routed through Render, so the back and text renderers both follow the flags.
    /// </summary>
    protected override void ToggleRenderer(bool state)
    {
        stampRender.SetVisible(state);
    }

    protected override void ToggleCollider(bool state)
    {
        stampRender.SetColliderEnabled(state);
    }

    public override Color GetColor()
    {
        return lastStatusColor;
    }
}
