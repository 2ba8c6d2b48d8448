/*
 * Resizes, moves and recolors the icon and button of a collapsed panel as its size runs between a
 * CollapsedSize square and the maxSize passed to Init. HandleNodeSizeChanged stores the size and
 * calls Refresh. Hover changes on buttonHover, subscribed in Awake, also call Refresh so colors
 * follow the pointer. One 0..1 fit factor drives the sizes, the sprite state and the icon color.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;
namespace ui6.windows
{
    public class Panel3D_UI_CollapsedStyling:  MonoBehaviour
    {
        Vector2 minSize = new Vector2(WindowsSpawner.CollapsedSize, WindowsSpawner.CollapsedSize);
        /// <summary>
        /// Equals minSize until Init runs; with equal bounds InverseLerp yields 0, so the fit stays
        /// at its minimum.
        /// </summary>
        Vector2 maxSize = new Vector2(WindowsSpawner.CollapsedSize, WindowsSpawner.CollapsedSize);
        [Header("Size & Position")]
        [SerializeField] float headerHeight;
        [SerializeField] RectTransform iconHolder;
        [SerializeField] Vector2 minIconSize;
        [SerializeField] Vector2 maxIconSize;
        [SerializeField] RectTransform buttonHolder;
        [SerializeField] Vector2 minButtonSize;
        [SerializeField] Vector2 maxButtonSize;
        [SerializeField] Vector2 minButtonPosition;
        [Header("Colors")]
        [SerializeField] SimpleHover buttonHover;
        [SerializeField] Image buttonIcon;
        [SerializeField] Image buttonBorders;
        [SerializeField] Color minSizeIconColor;
        [SerializeField] Color maxSizeIconColor;
        [SerializeField] Color hoverColor;
        [SerializeField] Color bordersColor;
        [Header("Sprite Swap")]
        [SerializeField] [Range(0f, 0.5f)] float lowresSpriteSwapThreshold = 0.1f;
        [SerializeField] ui5.SpriteMultiState5 buttonSpriteSwapper;
        /// <summary>
        /// Last size handed in by HandleNodeSizeChanged; Refresh also reads it on hover changes.
        /// </summary>
        Vector2 currentSize;
        void Awake()
        {
            buttonHover.IsHover.OnChanged += IsHoverProp_OnChanged;
        }
        public void Init(Vector2 maxSize)
        {
            this.maxSize = maxSize;
        }
        void Refresh()
        {
            float horizontalFit = Mathf.InverseLerp(minSize.x, maxSize.x, currentSize.x);
            float verticalFit = Mathf.InverseLerp(minSize.y, maxSize.y, currentSize.y);
            // The smaller axis decides; e.g. horizontal 0.8 and vertical 0.3 give a fit of 0.3.
            float apartFit = Mathf.Min(horizontalFit, verticalFit);
            float iconHolderWidth = Mathf.Lerp(minIconSize.x, maxIconSize.x, apartFit);
            float iconHolderHeight = Mathf.Lerp(minIconSize.y, maxIconSize.y, apartFit);
            iconHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, iconHolderWidth);
            iconHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, iconHolderHeight);
            float buttonHolderWidth = Mathf.Lerp(minButtonSize.x, maxButtonSize.x, apartFit);
            float buttonHolderHeight = Mathf.Lerp(minButtonSize.y, maxButtonSize.y, apartFit);
            buttonHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, buttonHolderWidth);
            buttonHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, buttonHolderHeight);
            // States 0 and 1 are for normal DPI; a uiDPIScale above 1 shifts them to 2 and 3.
            int spriteIndex = apartFit < lowresSpriteSwapThreshold ? 0 : 1;
            if (RetinaSupport.uiDPIScale > 1f)
            {
                spriteIndex++;
            }
            buttonSpriteSwapper.State = spriteIndex;
            // Centers the button horizontally, and vertically in the space below the header; e.g.
            // size (100, 80), header 20 and a 30×30 button give (35, 15).
            float positionX = (currentSize.x - buttonHolderWidth) / 2;
            float positionY = (currentSize.y - headerHeight - buttonHolderHeight) / 2;
            // At exactly the minimum size, x is pinned to minButtonPosition.x even when centering
            // would place it elsewhere.
            if (positionX < minButtonPosition.x || (Mathf.Approximately(currentSize.x, minSize.x) && Mathf.Approximately(currentSize.y, minSize.y)))
            {
                positionX = minButtonPosition.x;
            }
            if (positionY < minButtonPosition.y)
            {
                positionY = minButtonPosition.y;
            }
            buttonHolder.anchoredPosition = new Vector2(positionX, positionY);
            // Hover overrides both colors; otherwise only the icon color follows the fit.
            if (buttonHover.IsHover.Value)
            {
                buttonIcon.color = hoverColor;
                buttonBorders.color = hoverColor;
            }
            else
            {
                buttonIcon.color = Color.Lerp(minSizeIconColor, maxSizeIconColor, apartFit);
                buttonBorders.color = bordersColor;
            }
        }
        public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
        {
            currentSize = nodeEstimateSize;
            Refresh();
        }
        void IsHoverProp_OnChanged(bool value)
        {
            Refresh();
        }
    }
}
