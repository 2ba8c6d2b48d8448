/*
 * Holds the scene references for the documents gallery: the canvas, the toolbar with its file
 * path, the filter panel, the tree, table and info panels, the popups, the gesture components,
 * drag-and-drop visuals, the context menu and the notification bar. Each reference is an
 * auto-property whose backing field Unity serializes, so it is assigned in the Inspector. Other
 * code can read these properties but cannot replace them. The nested serializable types group
 * related controls so that each group appears as one foldout in the Inspector.
 */
using System;
using aux;
using static ralveto.CollectionsExtensions;
using documents.v2.dragNDrop;
using documents.v2.infoPanel;
using documents.v2.infoPanel.multiEditTags;
using documents.v2.moveNodesPopup;
using documents.v2.operationResults;
using static iGUIHelper;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using ralveto;

namespace documents.v2
{
    public class DocumentsGallery2View : MonoBehaviour
    {
        /// <summary>
        /// The field: target puts SerializeField on the compiler-generated backing field. Unity
        /// serializes that field, while the private setter keeps the property read-only to every
        /// other class.
        /// </summary>
        [field: SerializeField] public Canvas Canvas { get; private set; }
        [field: SerializeField] public ToolbarWithFilePath ToolbarWithPath { get; private set; }

        [field: Header("Filters")]
        [field: SerializeField] public SheetFilterPanelView FilterPanelView { get; private set; }

        /// <summary>
        /// Serializable lets Unity store this struct inline inside the view, so the toolbar buttons
        /// and toggles are wired together as one Inspector group.
        /// </summary>
        [Serializable]
        public struct ToolbarView
        {
            public ToggleButton7 ImportToggle;
            public ToggleButton7 ExportToggle;
            public Button7 NewFolderBtn;
            public Button7 MoveToBtn;
            public ToggleButton7 TreeViewPanelToggle;
            public ToggleButton7 InfoPanelToggle;
            public ToggleButton7 MoreToggle;
        }

        [field: Space]
        [field: SerializeField] public ToolbarView Toolbar { get; private set; }

        [field: Header("Panels")]
        [field: SerializeField] public RectTransform PanelsContainer { get; private set; }

        /// <summary>
        /// Pairs a panel's root rect with its close button. The tree view and info panel each use
        /// one of these.
        /// </summary>
        [Serializable]
        public struct PanelContainer
        {
            public RectTransform Container;
            public Button CloseButton;
        }

        [field: Space]
        [field: SerializeField] public PanelContainer TreeViewContainer { get; private set; }
        /// <summary>
        /// The tree panel's right edge. It is kept apart from the container, so code that resizes
        /// the tree can use it as the drag handle.
        /// </summary>
        [field: SerializeField] public RectTransform TreeViewPanelRightBorder { get; private set; }
        [field: SerializeField] public DocumentsTreeView TreeView { get; private set; }

        [field: Space]
        [field: SerializeField] public DocumentsTableView TableView { get; private set; }
        [field: SerializeField] public DocumentNodeView NodeViewPrefab { get; private set; }
        
        [field: Space]
        [field: SerializeField] public PanelContainer InfoPanelContainer { get; private set; }
        [field: SerializeField] public DocumentsInfoPanelView InfoPanelView { get; private set; }
        
        [field: Header("Popups")]
        [field: SerializeField] public OperationResultsPopup OperationResultsPopup { get; private set; }
        [field: SerializeField] public MoveNodesPopup MoveNodesPopup { get; private set; }
        [field: SerializeField] public MultiEditTagsPopup EditTagsPopup { get; private set; }
        [field: SerializeField] public RenamePopup RenamePopup { get; private set; }
        [field: SerializeField] public ApplySortingPopup ApplySortingPopup { get; private set; }
        
        [field: Header("Other")]
        [field: SerializeField] public GestureSystem2 GestureSystem { get; private set; }
        [field: SerializeField] public GUIGesturesHandler5 GuiGesturesHandler { get; private set; }
        [field: SerializeField] public DragNDropView DragView { get; private set; }
        [field: SerializeField] public RectTransform DropStroke { get; private set; }
        [field: SerializeField] public AppProfiler.Dropdown ContextMenu { get; private set; }
        [field: SerializeField] public NotificationBarView NotificationBar { get; private set; }
        

        /// <summary>
        /// This is a serializable class rather than a struct, so Unity serializes it as a nested
        /// object. The text, root and button of the notification bar are referenced together
        /// through it.
        /// </summary>
        [Serializable]
        public class NotificationBarView
        {
            public ZText Text;
            public Transform Root;
            public Button Button;
        }
    }
}
