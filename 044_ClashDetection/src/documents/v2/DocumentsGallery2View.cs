/*
 * Holds the Unity-serialized references for the 2D documents gallery screen and exposes them to
 * DocumentsGallery2, which takes all its UI from this component in Awake rather than creating it.
 * Three nested serializable groups bundle the side panels, the toolbar controls and the
 * notification bar. Some members are public serialized fields and others are private serialized
 * fields behind read-only getters; both kinds are assigned in the inspector.
 */
using System;
using AppProfiler;
using documents.v2.moveNodesPopup;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using documents.v2.operationResults;

namespace documents.v2
{

    

    public class DocumentsGallery2View : MonoBehaviour
    {
        /// <summary>
        /// A side panel's root rectangle and close button. The gallery uses one instance for the
        /// folder tree panel and one for the info panel.
        /// </summary>
        [Serializable][ObjectProviderInject]
        public class PanelContainer
        {
            public RectTransform Container => container;
            public Button CloseButton => closeButton;
            
            [SerializeField]
            private RectTransform container;
            [SerializeField]
            private Button closeButton;
        }

        /// <summary>
        /// Toolbar controls. The gallery wires the toggles through SetupDropdown and
        /// LinkWithToggle, and sets the buttons' interactable state from edit rights and selection.
        /// </summary>
        [Serializable]
        public class ToolbarElements
        {
            public Selectable2D MoveToBtn => moveToBtn;
            public Selectable2D NewFolderBtn => newFolderBtn;
            public ToggleButton7 ImportToggle => importToggle;
            public ToggleButton7 ExportToggle => exportToggle;
            public ToggleButton7 TreeViewPanelToggle => treeViewPanelToggle;
            public ToggleButton7 InfoPanelToggle => infoPanelToggle;
            public ToggleButton7 MoreToggle => moreToggle;
            
            [SerializeField] private Selectable2D moveToBtn;
            [SerializeField] private Selectable2D newFolderBtn;
            [SerializeField] private ToggleButton7 importToggle;
            [SerializeField] private ToggleButton7 exportToggle;
            [SerializeField] private ToggleButton7 treeViewPanelToggle;
            [SerializeField] private ToggleButton7 infoPanelToggle;
            [SerializeField] private ToggleButton7 moreToggle;
        }

        /// <summary>
        /// Bar shown while the gallery is used as a picker. Its button cancels the pending pick.
        /// </summary>
        [Serializable]
        public class NotificationBarElements
        {
            public RectTransform Root => root;
            public Text Text => text;
            public Button Button => button;
            
            [SerializeField]
            private RectTransform root;
            [SerializeField]
            private Text text;
            [SerializeField]
            private Button button;
        }

        /// <summary>
        /// Enabled and disabled by the gallery's visibility property. DocumentsGallery2.IsVisible
        /// reads it directly.
        /// </summary>
        [SerializeField]
        public Canvas Canvas;
        [SerializeField]
        public ToolbarWithFilePath ToolbarWithPath;
        [SerializeField]
        public LocalizedText TitleText;
        [SerializeField]
        public ToolbarElements toolbar;
        [SerializeField]
        public NotificationBarElements notificationBar;
        public ToolbarElements Toolbar => toolbar;
        public NotificationBarElements NotificationBar => notificationBar;
        public DocumentsTableView TableView => tableView;
        [SerializeField]
        public PanelContainer TreeViewContainer;
        [SerializeField]
        public PanelContainer InfoPanelContainer;
        [SerializeField]
        public DocumentNodeView NodeViewPrefab;
        public FilterPanelView FilterPanelView => filterPanelView;
        [SerializeField]
        public DocumentsTreeView TreeView;
        [SerializeField]
        public RectTransform PanelsContainer;
        [SerializeField]
        public RectTransform TreeViewPanelRightBorder;
        public RectTransform DragView => dragView;
        public MoveNodesPopup MoveNodesPopup => moveNodesPopup;
        public RenamePopup RenamePopup => renamePopup;
        public EditTagsPopup EditTagsPopup => editTagsPopup;
        public AppProfiler.Dropdown ContextMenu => contextMenu;
        public RectTransform DropStroke => dropStroke;
        public InfoPanelView InfoPanelView => infoPanelView;
        public gestures.GestureSystem GestureSystem => gestureSystem;
        public gestures.GuiGesturesHandler GuiGesturesHandler => guiGesturesHandler;
        public ApplySortingPopup ApplySortingPopup => applySortingPopup;
        public OperationResultsPopup OperationResultsPopup => operationResultsPopup;

        [SerializeField]
        private DocumentsTableView tableView;
        [SerializeField]
        private FilterPanelView filterPanelView;
        [SerializeField]
        private RectTransform dragView;
        [SerializeField] private MoveNodesPopup moveNodesPopup;
        [SerializeField] private RenamePopup renamePopup;
        [SerializeField] private EditTagsPopup editTagsPopup;
        /// <summary>
        /// A single dropdown shared by the right-click menu and the More, Import and Export
        /// toggles, each filling it with its own options before opening.
        /// </summary>
        [SerializeField] private AppProfiler.Dropdown contextMenu;
        [SerializeField] private RectTransform dropStroke;
        [SerializeField] private InfoPanelView infoPanelView;
        [SerializeField] private ApplySortingPopup applySortingPopup;
        [SerializeField] private OperationResultsPopup operationResultsPopup;
        [SerializeField] private gestures.GestureSystem gestureSystem;
        [SerializeField] private gestures.GuiGesturesHandler guiGesturesHandler;
    }
}
