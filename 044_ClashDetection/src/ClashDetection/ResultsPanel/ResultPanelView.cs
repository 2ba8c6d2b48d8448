/*
 * Holds scene references for the clash results panel, so other code can reach its scroll areas,
 * builders, bottom captions and row prefabs from one component. Its only behaviour is raising
 * OnTick once per frame from Update, which lets plain objects subscribe to per-frame updates.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using SelInspector;

namespace ClashDetection.ResultsPanel
{
    public class ResultPanelView : MonoBehaviour
    {
        public ResultPanelHeadersBuilder HeadersBuilder;
        public LayoutElement MainScrollLayoutElement;
        public ScrollRect MainScrollRect;
        public ScrollRect ScrollRect;
        public Scrollbar HorizontalScroll;
        public RectTransform DragableArea;
        public ListBuilder ListBuilder;
        public AppProfiler.Dropdown ClashStatusDropdown;
        public Button ButtonExpandCollapsAllGroup;
        public DragGhost DraggingGhost;
        public ClashTestSettingsPanel ClashSettingsPanel;
        public GUIGesturesHandler5 GestureBlockers;
        public Button UnselectAllClickArea;
        public RectTransform MainContentRT;
        public RectTransform HorizontalScrollContainerRT;
        public RightClickArea BodyRightClickArea;
        public ContentLayout ContentLayout;

        [Space, Header("Bottom captions")]
        public GameObject VisibleSelectionTextObject;
        public Text VisibleSelectionCaption;
        public GameObject InvisibleSelectionTextObject;
        public Text InvisibleSelectionCaption;
        public GameObject TotalElementsTextObject;
        public Text TotalElementsCaption;

        [Header("Prefabs")]
        public MainRowElement MainRowElement;
        public RowElement RowElement;
        public event System.Action OnTick;

        /// <summary>
        /// Unity calls this every frame while the component is enabled. With no subscribers it does
        /// nothing.
        /// </summary>
        void Update()
        {
            OnTick?.Invoke();
        }
    }
}
