/*
 * Connects a panel's expand and close controls to the OnExpand and OnClose events, and switches
 * the panel between full and collapsed content according to the node size it receives. Below
 * minimumSize on either axis, the main canvas is disabled and the collapsed content is shown and
 * styled by collapsedStyling. Start initializes collapsedStyling with minimumSize as its upper
 * size, so its styling spans the range from CollapsedSize up to the collapse threshold. It also
 * tints an overlay while a drag affects the panel.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;
namespace ui6.windows
{
    public class Panel3D_UI_Simple : MonoBehaviour
    {
        [SerializeField] public Vector2 minimumSize = new Vector2(200, 150);
        [SerializeField] public Vector2 preferredSize = new Vector2(400, 300);
        [Header("layout fields : IPanel3D_UI")]
        [SerializeField] public RectTransform rt;
        [SerializeField] public RectTransform dragableArea;
        [Space]
        [SerializeField] public ZText text;
        [SerializeField] RectTransform titleHolder;
        [SerializeField] float hideTitleAtPanelWidth;
        [SerializeField] public Canvas mainContentCanvas;
        [SerializeField] public GameObject collapsedContent;
        [SerializeField] public Button expandButton;
        [SerializeField] public Area5 expandDoubleClickArea;
        [SerializeField] public Button closeButton;
        [SerializeField] public Image overlayElement;
        [SerializeField] Panel3D_UI_CollapsedStyling collapsedStyling;
        void Start()
        {
            // The null-conditional lets either button stay unassigned, and the double-click area
            // is checked too; collapsedStyling is required.
            expandButton?.onClick.AddListener(HandleExpandBtnClick);
            closeButton?.onClick.AddListener(HandleCloseBtnClick);
            if (expandDoubleClickArea != null)
            {
                // The anonymous handler discards the event argument and cannot be unsubscribed
                // later.
                expandDoubleClickArea.onPointerDoubleClickWasOccurred += _ => HandleExpandBtnClick();
            }
            collapsedStyling.Init(minimumSize);
        }
        public event Action OnExpand;
        public event Action OnClose;
        void HandleExpandBtnClick()
        {
            OnExpand?.Invoke();
        }
        void HandleCloseBtnClick()
        {
            OnClose?.Invoke();
        }
        /// <summary>
        /// Unity adds strange 'inactive' flag to UICanvas after awake.So after init we need to remove this
        /// by disabling and enabling component to make functionality work.
        /// </summary>
        public void RefreshCanvasHack()
        {
            aux.TypeHelperShared.LogTask("REV-9125 check if it is fixed in new patches");
            // Only an enabled canvas is toggled, so one disabled by collapsed mode stays disabled.
            if (mainContentCanvas.enabled)
            {
                mainContentCanvas.enabled = false;
                mainContentCanvas.enabled = true;
            }
        }
        public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
        {
            // E.g. with minimum (200, 150), a size of (250, 140) is collapsed because the height
            // is too small.
            bool isCurrentlyCollapsedMode = nodeEstimateSize.x < minimumSize.x || nodeEstimateSize.y < minimumSize.y;
            mainContentCanvas.enabled = !isCurrentlyCollapsedMode;
            collapsedContent.SetActive(isCurrentlyCollapsedMode);
            if (isCurrentlyCollapsedMode)
            {
                collapsedStyling.HandleNodeSizeChanged(nodeEstimateSize);
            }
            // Independent of collapsed mode: the title shows only when the width is strictly above
            // hideTitleAtPanelWidth.
            bool isTitleVisible = nodeEstimateSize.x > hideTitleAtPanelWidth;
            text.enabled = isTitleVisible;
        }
        public void ShowAffectedByDrag(bool showCollapsed)
        {
            if (showCollapsed)
            {
                overlayElement.color = ColorsDef.windowWillBeCollapsedColor;
            }
            else
            {
                overlayElement.color = ColorsDef.windowDefaultOverlayColor;
            }
        }
    }
}
