/*
 * A Unity component that exposes the objects tree window to the panel system. Its id, rect, drag
 * area and sizes come from the Inspector-assigned `layoutElement`, and expand and close events are
 * forwarded to it. On Awake it initialises `listBuilder` and shifts the top of `scrollsPanel` by
 * `HelperV5.UIElementHeight`.
 */
using System;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;
using ObjectsTreePanel;

namespace V50
{
    public class ObjectsTreeV50_UI : MonoBehaviour, IPanel3D_UI
    {
        public Canvas canvas;
        public Panel3D_UI_Simple layoutElement;
        public AppProfiler.DropdownButton resetDropbownButton;
        public AppProfiler.DropdownButton ContextMenuBtn;
        public AppProfiler.Dropdown contextMenu;
        public AppProfiler.Dropdown resetMenu;
        public AppProfiler.Dropdown contextMenuTransparency;
        public ObjectsTree_ListBuilderV50 listBuilder;
        public ObjectsTreeFindPanel findPanel;
        public Button showAllButton;
        public Button buttonExpandCollapseAll;
        public RectTransform scrollsPanel;
        public Button scrollAreaButton;
        public RightClickArea scrollRightClickArea;
        public GUIGesturesHandler5 guiBlockers;


        public WindowId Id => WindowId.ObjectsTree;

        public RectTransform RectTransform => layoutElement.rt;

        public RectTransform DragableArea => layoutElement.dragableArea;

        public Vector2 MinimumSize => layoutElement.minimumSize;
        public Vector2 PreferredSize => layoutElement.preferredSize;

        public string DevTitle => "Selection Tree";
        public WindowsNode Node { get; set; }



        private void Awake()
        {
            listBuilder.Init();
            AdjustForCurrentPlatform();
        }

        private void AdjustForCurrentPlatform()
        {
            // The value passed to `SetTop` is the negated top offset minus the element height.
            // Example: `offsetMax.y` -30 and height 40 give -(-30 - 40) = 70.
            scrollsPanel.SetTop(-(scrollsPanel.offsetMax.y - HelperV5.UIElementHeight));
        }

        /// <summary>
        /// After `layoutElement` takes the new size, `listBuilder` is flagged through
        /// `SetWidthDirsty` so row widths can be worked out again.
        /// </summary>
        void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize)
        {
            layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
            listBuilder.SetWidthDirsty();
        }

        void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag)
        {
            layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
        }

        /// <summary>
        /// These accessors store handlers on `layoutElement`, so subscribers are attached to that
        /// component and not to this one.
        /// </summary>
        public event Action OnExpand
        {
            add => layoutElement.OnExpand += value;
            remove => layoutElement.OnExpand -= value;
        }
        public event Action OnClose
        {
            add => layoutElement.OnClose += value;
            remove => layoutElement.OnClose -= value;
        }
    }
}
