/*
 * Holds the scene references of the selection inspector window and exposes them as fields. It
 * forwards UI and Unity lifecycle callbacks as C# events. Awake relays the 3D panel's expand and
 * close, plus the edit preset and click-nowhere buttons. LateUpdate, OnApplicationQuit and
 * OnApplicationPause are relayed each time they fire. Sizing and drag feedback go to
 * layoutElement, and visibility is the canvas enabled flag, switched together with ColumnBuilder.
 */
using System;
using SelInspector;
using ui;
using ui.screens.SceneAndScheduler;
using ui6.windows;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

public class SelectionInspectorViewer : MonoBehaviour, IPanel3D_UI
{
    [SerializeField] private Canvas canvas;

    public SelInspector.ColumnBuilder ColumnBuilder;
    public ui6.MultiStateButton6      UnselectAllBtn;
    public AppProfiler.DropdownButton ContextMenuBtn;
    public GameObject                 UnselectAllObject;
    public SSet.LinkedScrolls         LinkedScrolls;

    public AppProfiler.Dropdown       selectPresetDropdown;
    public AppProfiler.DropdownButton selectPresetButton;
    public Text                       selectedPresetLabel;
    public Button ExportToCSVBtn;

    public Button CreateStampBtn;
    public Button CreateMultipleStampsBtn;

    [SerializeField] private Button          editPresetBtn;

    public AppProfiler.Dropdown          ContextMenuDropdown;
    public AppProfiler.Dropdown          contextMenuTransparency;
    public SceneAndSchedulerGhost        DraggedGhost;
    public Transform                     DropColumnLine;
    public RectTransform                 ScrollsAreaRT;
    public SelInspector.ToolbarPresetDropdown ToolbarPresetDropdownArea;
    [SerializeField] private Button            clickNowhereArea;
    [SerializeField] private LayoutElement     buttonLayoutElement;

    public SelectionInspectorScrollViewer mainScrollView;
    public SelectionInspectorScrollViewer addScrollView;
    public SelectionInspectorScrollViewer deselectScrollView;
    public Text                           ItemsSelectedText;

    [Header("Favorite Preset")]
    public GameObject IconIsCurrentPresetShared;

    [Header("Panels3D")]
    public Panel3D_UI_Simple layoutElement;

    public WindowId Id => WindowId.SelectionInspector;

    public event Action OnEditPresetClicked;
    public event Action OnClickNowhere;
    public event Action Event_OnLateUpdate;
    public event Action Event_OnApplicationQuit;
    public event Action<bool> Event_OnApplicationPause;

    public ui6.windows.tree.WindowsNode Node
        { get; set; }

    /// <summary>
    /// Rect, drag area and size limits all come from the Panel3D_UI_Simple in layoutElement, which
    /// must be assigned before these are read.
    /// </summary>
    public RectTransform RectTransform => layoutElement.rt;
    public RectTransform DragableArea  => layoutElement.dragableArea;
    public Vector2       MinimumSize   => layoutElement.minimumSize;
    public Vector2       PreferredSize => layoutElement.preferredSize;
    public string        DevTitle      => "Selection Inspector";
    public bool          IsVisible     => canvas.enabled;

    /// <summary>
    /// Canvas and column builder are switched together, so IsVisible, which reads only the canvas,
    /// matches the columns' state.
    /// </summary>
    public void SetVisible(bool value)
    {
        canvas.enabled = value;
        ColumnBuilder.SetIsVisible(value);
    }

    public event Action OnExpand;
    public event Action OnClose;

    void Awake()
    {
        // The handlers use null-conditional invokes, so these events may have no subscribers.
        layoutElement.OnExpand += () =>
        {
            OnExpand?.Invoke();
        };
        layoutElement.OnClose += () =>
        {
            OnClose?.Invoke();
        };
        editPresetBtn.onClick.AddListener(() =>
        {
            OnEditPresetClicked?.Invoke();
        });
        clickNowhereArea.onClick.AddListener(() =>
        {
            OnClickNowhere?.Invoke();
        });
    }

    void OnApplicationQuit()
    {
        Event_OnApplicationQuit?.Invoke();
    }

    void OnApplicationPause(bool pause)
    {
        Event_OnApplicationPause?.Invoke(pause);
    }

    private void LateUpdate()
    {
        Event_OnLateUpdate?.Invoke();
    }
    public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
    {
        layoutElement.HandleNodeSizeChanged(nodeEstimateSize);

        float exportTo4DWidth = 455;
        float exportTo4DWidthMin = 400;

        // Width bands: below 400 the button layout element gets flexible width 0.7 and both stamp
        // buttons hide. From 400 to under 455 it gets 1 and only CreateStampBtn shows. From 455 up
        // it gets 1.5 and both show. Example: a width of 420 gives 1 with CreateMultipleStampsBtn
        // hidden.
        if (nodeEstimateSize.x < exportTo4DWidthMin)
        {
            buttonLayoutElement.flexibleWidth = 0.7f;
        }
        else if (nodeEstimateSize.x < exportTo4DWidth)
        {
            buttonLayoutElement.flexibleWidth = 1f;
        }
        else
        {
            buttonLayoutElement.flexibleWidth = 1.5f;
        }

        // Button visibility uses the same two thresholds as the flexible width, so both change at
        // the same boundaries.
        CreateStampBtn.gameObject.SetActive(nodeEstimateSize.x >= exportTo4DWidthMin);
        CreateMultipleStampsBtn.gameObject.SetActive(nodeEstimateSize.x >= exportTo4DWidth);
    }

    public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
    {
        layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    }
}
