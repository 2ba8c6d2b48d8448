/*
 * Scene panel for the search-set list that holds the scroll columns, row-widget prefabs, toolbars
 * and share-mode UI, and shows or hides itself by enabling its Canvas. Its IPanel3D_UI members
 * hand size, drag area and expand/close events to layoutElement. Awake prepares pools for the
 * three row-widget prefabs, forwards clicks on the empty content area as OnClickOnContentArea and
 * adapts the layout for tablets.
 */
using aux;
using System;
using AppProfiler;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetViewer : MonoBehaviour, IPanel3D_UI
{
    /// <summary>
    /// Resolved through the shared Singleton helper rather than assigned in Awake.
    /// </summary>
    public static SearchSetViewer Instance => Singleton<SearchSetViewer>.Instance;

    private SearchSetController controller => SearchSetController.Instance;

    [SerializeField]
    private Canvas canvas;
    /// <summary>
    /// One scroll view per column, matching the checkbox, main and activate widgets that each row
    /// presenter drives.
    /// </summary>
    public ScrollRect checkboxScroll;
    public ScrollRect mainScroll;
    public ScrollRect activateScroll;
    public SearchSetElementCheckbox checkboxPrefab;
    public SearchSetElementMain mainPrefab;
    public SearchSetElementActivate activatePrefab;
    public SearchSetDropdownGhost dropDownGhost;
    public SSet.LinkedScrolls linkedScrolls;
    public AppProfiler.Dropdown contextMenu;
    public AppProfiler.Dropdown DropdownTransparencyPicker;
    public DropdownElement selectedNameDropdownElement;
    public DropdownElement countSelectedDropdownElement;

    public GameObject CheckboxColumn;
    public GameObject SetsColumn;
    public GameObject ActivateColumn;

    public GameObject ToolbarDefault;
    public GameObject ToolbarShare;
    public SelectAllToggle MainCheckbox;

    [SerializeField]
    private Button contentClickArea;
    public event Action OnClickOnContentArea;

    #region IPanel_3D

    [Header("Panels3D")]
    public Panel3D_UI_Simple layoutElement;
    public WindowId Id => WindowId.SearchSets;
    public WindowsNode Node { get; set; }
    public RectTransform RectTransform => layoutElement.rt;
    public RectTransform DragableArea => layoutElement.dragableArea;
    public Vector2 MinimumSize => layoutElement.minimumSize;
    public Vector2 PreferredSize => layoutElement.preferredSize;
    public string DevTitle => "Search Set"; 

    /// <summary>
    /// The layout element is resized before OnSizeChanged listeners are told, so they see the
    /// updated layout.
    /// </summary>
    public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
    {
        layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
        OnSizeChanged?.Invoke(nodeEstimateSize);
    }

    public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
    {
        layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    }
    /// <summary>
    /// Subscriptions go straight to layoutElement, so the handlers live there and this panel stores
    /// none.
    /// </summary>
    public event Action OnExpand
    {
        add
        {
            layoutElement.OnExpand += value;
        }
        remove
        {
            layoutElement.OnExpand -= value;
        }
    }
    public event Action OnClose
    {
        add
        {
            layoutElement.OnClose += value;
        }
        remove
        {
            layoutElement.OnClose -= value;
        }
    }
    #endregion


    // used to manage widity of scrollable content viewport
    public event Action<Vector2> OnSizeChanged;

    [Header("Toolbar")]
    public Button createFoldeeButton;
    public DropdownButton openContextMenuButton;
    public Button shareButton;

    public Button importButton;
    public Button exportButton;

    public SimpleFilterViewImpl5 SimpliFilterView;

    [Header("Share")]
    public Button buttonBack;
    public Button buttonApply;
    public Button buttonCancel;

    public GameObject NoFoldersForShareLayer;
    public Text TextNoSharedFolderTitle;
    public Text TextNoSharedFolderBody;
    public Button ButtonShareModeCreateNewFolder;

    public SSet.ShareModInfoLayer shareModInfo;
    public GameObject ContentHeaderObject;
    public RectTransform ContentBodyRT;

    public GameObject TopScrollBorder;
    public GameObject BottomScrollBorder;

    public GUIGesturesHandler5 GestureHandler;

    /// <summary>
    /// Pools for the three row-widget prefabs are created with CreatePool(5) when the panel wakes.
    /// </summary>
    void Awake()
    {
        checkboxPrefab.CreatePool(5);
        mainPrefab.CreatePool(5);
        activatePrefab.CreatePool(5);
        
        // The lambda reads the event at click time, so handlers added after Awake are still
        // called.
        contentClickArea.onClick.AddListener(() => 
        { 
            OnClickOnContentArea?.Invoke();
        });

        // On tablets, the header checkbox and the checkbox column are shown and import and export
        // are hidden. Elsewhere, only the header checkbox is hidden, and the rest keep their scene
        // state.
        MainCheckbox.gameObject.SetActive(RuntimePropertiesShared.IsTablet.Value);
        
        if (RuntimePropertiesShared.IsTablet.Value)
        {
            CheckboxColumn.SetActive(true);
            exportButton.gameObject.SetActive(false);
            importButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Only the width of the main content changes; the height in sizeDelta is kept.
    /// </summary>
    public void SetMainContentWidth(float w)
    {
        var vec = mainScroll.content.sizeDelta;
        vec.x = w;
        mainScroll.content.sizeDelta = vec;
    }

    #region Interface

    /// <summary>
    /// Visibility follows Canvas.enabled only, so a hidden panel keeps its GameObject active and
    /// its scripts running.
    /// </summary>
    public bool IsVisible => canvas.enabled;

    public void SetVisible(bool value)
    {
        canvas.enabled = value;
    }


    #endregion
}
