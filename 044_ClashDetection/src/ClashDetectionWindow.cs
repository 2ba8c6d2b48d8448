/*
 * Hosts the clash detection window as a Unity component. Its layout properties and its Expand and
 * Close events pass straight through to the serialized `layoutElement`, so that field must be
 * assigned before any of them is used. Visibility is the `canvas.enabled` flag. Each frame,
 * `Update` raises `OnTick` only while the canvas is shown. The remaining fields hold scene
 * references to the test-tab and result-tab components for other code to reach.
 */
using System;

using UnityEngine;
using UnityEngine.Serialization;

using aux;
using ui6;
using ui6.windows;
using ui6.windows.tree;

using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using AppProfiler;


public class ClashDetectionWindow : MonoBehaviour, IPanel3D_UI
{
    /// <summary>
    /// Looked up through the `LSingleton` instance on every access rather than stored in a
    /// serialized field.
    /// </summary>
    public ResultPanelController ResultPanel => LSingleton<ResultPanelController>.Instance;

    [SerializeField] public Canvas canvas;
    [SerializeField] public Panel3D_UI_Simple layoutElement;


    public RectTransform RectTransform => this.layoutElement.rt;
    public RectTransform DragableArea => this.layoutElement.dragableArea;
    public Vector2 MinimumSize => this.layoutElement.minimumSize;
    public Vector2 PreferredSize => this.layoutElement.preferredSize;

    public WindowsNode Node { get; set; }
    void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize) => this.layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
    void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag) => this.layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);



    /// <summary>
    /// The add and remove accessors hand handlers to `layoutElement`, so subscriptions live on that
    /// panel, and subscribing while it is unassigned throws.
    /// </summary>
    public event System.Action OnExpand
    {
        add => this.layoutElement.OnExpand += value;
        remove => this.layoutElement.OnExpand -= value;
    }
    public event System.Action OnClose
    {
        add => this.layoutElement.OnClose += value;
        remove => this.layoutElement.OnClose -= value;
    }



    [Header("No Evvirel+")]
    public ClashDetection.NoEvvirelPlusPanelController NoEvvirelPlusPanel;

    [Header("Clash Tests")]
    [SerializeField] public ClashDetection.FiltersPanel testsTabFiltersPanel;
    public GameObject ClashTestsTab;
    public ClashTestPanelView ClashTestPanelView;
    public ClashTestToolbar ClashTestToolbar;
    public ClashDetection.ClashTestSettingsPanel ClashTestSettingsPanel;

    [Header("Clash Results")]
    [SerializeField, FormerlySerializedAs("filtersPanel")] public ClashDetection.FiltersPanel resultsTabFiltersPanel;
    public GameObject ResultsTab;
    public ResultsPanelToolbar ResultsPanelToolbar;
    public ClashResultTopBar TopToolbar;
    public GameObject ClashResultPanelLoadingScreen;

    public Sprite UngroupButtonArrowIcon;
    public Sprite UngroupButtonCrossIcon;

    [Space]
    public AppProfiler.Dropdown ContextMenu;
    public GUIGesturesHandler5 DropdownsGestureHandler;

    [SerializeField] public RuntimeClashViewSettingsView runtimeClashViewSettingsView;
    [SerializeField] public ResultPanelView resultPanelView;
    public PixelPerfectDisabler PixelPerfectDisabler;

    public event Action OnTick;

    public WindowId Id => WindowId.ClashDetection;

    public string DevTitle => "Clash Detection";

    public bool IsVisible => canvas.enabled;

    public void SetVisible(bool value) => this.canvas.enabled = value;

    /// <summary>
    /// Hiding the window with `SetVisible(false)` stops `OnTick` without disabling this component,
    /// and showing it again resumes the ticks on the next frame.
    /// </summary>
    void Update()
    {
        if (this.canvas.enabled)
        {
            this.OnTick?.Invoke();
        }
    }
}
