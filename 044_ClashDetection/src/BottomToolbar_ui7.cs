/*
 * MonoBehaviour that owns the bottom toolbar and binds it to whichever BottomToolbar.IConnection
 * is current. Connecting subscribes to the connection's change event. Each change is forwarded at
 * once to the 3D layout, but the full view refresh is deferred to LateUpdate through a flag, so
 * several changes in one frame cause a single refresh. UpdateVisibility shows the toolbar only for
 * a visible connection while the markup editor is hidden, then refreshes the sub-containers. The
 * class also builds hotkey triggers and feeds input to them and to the 3D layout's walk logic.
 */
using System.Collections;
using System.Collections.Generic;
using application.logic;
using aux;
using static SceneBuilder;
using settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using input2;
using messagesqueue;
using ui6;
using ui7.bottomToolbar;
using UnityEngine.Events;
using UnityEngine.XR;

public partial class BottomToolbar_ui7 : MonoBehaviour, IToggleConsumer, IConsumer
{
    #region connection

    private BottomToolbar.IConnection currentConnection;
    private bool connectionChanged;

    /// <summary>
    /// Replaces the current connection and moves the change subscription from the old one to the
    /// new one, then refreshes at once. A null connection leaves the toolbar hidden.
    /// </summary>
    public void ConnectHandler(BottomToolbar.IConnection connection)
    {
        if (currentConnection != null)
        {
            Unsubscribe(currentConnection);
        }

        currentConnection = connection;

        if (currentConnection != null)
        {
            Subscribe(currentConnection);
        }

        UpdateVisibility();
        RefreshViewpointInteractable();
    }

    /// <summary>
    /// When the connection matches, clearing it makes UpdateVisibility hide the toolbar.
    /// </summary>
    public void DisconnectHandler(BottomToolbar.IConnection connection)
    {
        // NOTE: Only disconnect if notifying connection is one we have connected before
        // Nested interval editors can do this.
        if (currentConnection != null && ReferenceEquals(currentConnection, connection))
        {
            Unsubscribe(currentConnection);
            currentConnection = null;
            UpdateVisibility();
        }
    }

    private void Subscribe(BottomToolbar.IConnection connection)
    {
        connection.OnChange += HandleConnectionChanged;
    }

    private void Unsubscribe(BottomToolbar.IConnection connection)
    {
        connection.OnChange -= HandleConnectionChanged;
    }

    /// <summary>
    /// Forwards the change to the 3D layout at once and flags a full refresh for the next
    /// LateUpdate.
    /// </summary>
    private void HandleConnectionChanged()
    {
        container3DLayout.ConnectionChangedHandler(currentConnection);
        connectionChanged = true;
    }
    #endregion

    public const int height = 33;
    public static BottomToolbar_ui7 Instance
    {
        get { return Singleton<BottomToolbar_ui7>.Instance; }
    }
    private static AdvancedCamera advancedCamera
    {
        get { return Singleton<AdvancedCamera>.Instance; }
    }
    private static Markers2 markers2 {
        get { return Singleton<Markers2>.Instance; }
    }
    private static ApplicationOptions currentSettings
    {
        get { return Singleton<SettingsService>.Instance.CurrentSettings; }
    }

    private AdvancedMultiGestureHandler advancedMultiGestureHandler;

    [SerializeField] private Canvas canvas;
    [SerializeField] private RectTransform container;
    [SerializeField] private Container3DLayout container3DLayout;
    [SerializeField] private Container2DLayout container2DLayout;
    [SerializeField] private ContainerXofY containerXofY;
    [SerializeField] private ContainerSliders containerSliders;
    [SerializeField] private ContainerProgress containerProgress;

    private bool isActive;

    private BaseVRControllersInput vrInput;

    private List<TriggerData> triggers;

    /// <summary>
    /// The setter enables or disables the canvas and tells the 2D layout whether it may recompute
    /// its layout.
    /// </summary>
    public bool IsActive
    {
        set
        {
            isActive = value;
            canvas.enabled = value;
            container2DLayout.SetIsActive(value);
        }
        get { return isActive; }
    }

    public Canvas Canvas
    {
        get { return canvas; }
    }

    #region init
   
    /// <summary>
    /// Forces a layout rebuild first so rect sizes are current before the containers initialise.
    /// Hotkeys are built last, after the layouts are set up.
    /// </summary>
    void Start()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(container);

        container3DLayout.Init(this);
        container2DLayout.Init();
        containerSliders.Init();
        containerProgress.Init();

        InitHotkeys();
    }


    /// <summary>
    /// When vrInput is null the VR clash toggle is skipped. A pending connection change triggers
    /// one UpdateVisibility, which clears the flag.
    /// </summary>
    void LateUpdate()
    {
        container3DLayout.Tick();
        container2DLayout.Tick();

        if (vrInput != null && vrInput.IsClashToggler_Down())
        {
            container3DLayout.ClashOpaqueToggleClickHandler();
        }

        if (connectionChanged)
        {
            connectionChanged = false;
            UpdateVisibility();
        }
    }


    /// <summary>
    /// Created on first request and reused afterwards. It wraps a DropdownGestureBlocker over the
    /// grids, levels and fit-camera dropdowns.
    /// </summary>
    public AdvancedMultiGestureHandler GetBlocker()
    {
        if (advancedMultiGestureHandler == null)
        {
            advancedMultiGestureHandler = new AdvancedMultiGestureHandler(
                new Properties.DropdownGestureBlocker(
                    container3DLayout.DropdownGrids,
                    container3DLayout.DropdownLevels,
                    container3DLayout.DropdownFitCamera
                ));
        }

        return advancedMultiGestureHandler;
    }


    public IClusterRadiusLogic GetClusterRadiusLogic()
    {
        return containerSliders.GetClusterRadiusLogic();
    }

    public Slider GetTransparencySlider()
    {
        return containerSliders.SliderTransparency;
    }


    private void RefreshViewpointInteractable()
    {
        container3DLayout.ButtonNewViewpoint.interactable = LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.Create_Viewpoint);
    }

    /// <summary>
    /// The subscription only catches later visibility changes, so this refreshes at once if the
    /// editor is already visible.
    /// </summary>
    private void RegisterMarkupEditor()
    {
        LSingleton<MarkupEditor>.Instance.OnVisibilityChanged += UpdateVisibility;

        if (LSingleton<MarkupEditor>.Instance.Visible)
        {
            UpdateVisibility();
        }
    }

    #endregion


    /// <summary>
    /// Clears the pending flag first so this refresh is not repeated in LateUpdate. While inactive,
    /// the sub-containers keep their old state until the next activation refreshes them.
    /// </summary>
    private void UpdateVisibility()
    {
        connectionChanged = false;

        IsActive =
            currentConnection != null &&
            currentConnection.visible &&
            (!LSingleton<MarkupEditor>.IsInstantiated() || !LSingleton<MarkupEditor>.Instance.Visible);

        if (!IsActive)
        {
            return;
        }

        container3DLayout.RefreshView(currentConnection);
        containerSliders.RefreshView(currentConnection);

        container2DLayout.RefreshView(currentConnection);
        containerXofY.RefreshView(currentConnection);
    }

    #region hot keys

    private void InitHotkeys()
    {

        triggers = new List<TriggerData>();
        triggers.AddRange(GetTrigger_ShowIssueBubbles());
        triggers.AddRange(container3DLayout.GetTriggerData());
    }

    /// <summary>
    /// The 3D layout's walk logic sees the input before the hotkey triggers are processed.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        container3DLayout.Consume(inputData);

        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Bottom Toolbar");
        container3DLayout.Fill(log);
        UIHelperShared.Fill(log, triggers, true);
    }

    /// <summary>
    /// The 3D and 2D bubble triggers share Ctrl+P. Because this is an iterator, the 2D tooltip
    /// update runs only when the sequence is enumerated, which AddRange in InitHotkeys does.
    /// </summary>
    private IEnumerable<TriggerData> GetTrigger_ShowIssueBubbles()
    {
        var hotkeyConfig = new HotKeyConfig(KeyCode.P, new[] {KeyCode.LeftControl});

        container2DLayout.ToggleIssueBubbles.GetComponent<StaticTooltip>().SetHotkeys(UIHelperShared.GetHotKeyTooltip(hotkeyConfig));

        yield return container3DLayout.BuildTriggerDataShowIssuesBubbles(hotkeyConfig);
        yield return container2DLayout.BuildTriggerDataShowIssuesBubbles(hotkeyConfig);
    }

    #endregion
}
