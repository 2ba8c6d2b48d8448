/*
 * Unity view for the 3D stamps mode, serving both the select-mode and create-mode controllers
 * through two explicitly implemented interfaces. Each interface exposes its own buttons and its
 * own ToggleVisible. The select one toggles the standard top toolbar and the create one toggles
 * the create-stamp toolbar. Open and Close show or hide the canvas, the stamps list and the bottom
 * toolbar together. Start sets up the right panel and registers gesture blockers. Unity's
 * per-frame Update is forwarded to subscribers of the create-mode Update event.
 */
using System;
using System.Collections.Generic;
using iGUI;
using input2;
using ui;
using UnityEngine;
using UnityEngine.UI;

public class StampsMode3DView : MonoBehaviour, ICreateStampsMode3DView, ISelectStampsMode3DView
{
    [SerializeField] private Canvas canvas = null;

    [SerializeField] private StampsListUI list = null;

    public StampsListUI List => list;
    [SerializeField] private StampsModeBottomToolbar bottomToolbar = null;

    public StampsModeBottomToolbar BottomToolbar => bottomToolbar;
    [SerializeField] private GUIGesturesHandler5 guiBlockers5 = null;

    public GUIGesturesHandler5 GuiBlockers5 => guiBlockers5;
    [SerializeField] private GUIGesturesHandler guiBlockers = null;

    public GUIGesturesHandler GuiBlockers => guiBlockers;
    [SerializeField] private GestureSystem2 gestureSystem = null;

    public GestureSystem2 GestureSystem => gestureSystem;

    [Header("standard select mode")]
    [SerializeField] private GameObject standardTopToolBar = null;
    [SerializeField] private Button manageStamps = null;
    [SerializeField] private Button createStamp = null;
    [SerializeField] private Button createMultipleStamps = null;
    [SerializeField] private Button close = null;

    public Button CloseButton => close;
    StampModeRightPanel ISelectStampsMode3DView.RightPanel => _rightPanel;
    private event Action _Update;

    /// <summary>
    /// Create-mode subscribers attach to a private event, which the Unity Update method below
    /// raises once per frame.
    /// </summary>
    event Action ICreateStampsMode3DView.Update
    {
        add => _Update += value;
        remove => _Update -= value;
    }

    [Header("create mode")]
    [SerializeField] private GameObject createStampTopToolBar = null;
    [SerializeField] private Button createStampCancel = null;
    [SerializeField] private SceneStampPositioningGO stampPrefab = null;

    [SerializeField] private StampModeRightPanel _rightPanel = null;


    /// <summary>
    /// Enabling the canvas also activates the stamps list, and disabling it deactivates the list,
    /// so the two always change together.
    /// </summary>
    bool Visible
    {
        get => canvas.enabled;
        set
        {
            canvas.enabled = value;
            if (value) list.Actiate();
            else list.Deactivate();
        }
    }

    void ISelectStampsMode3DView.ToggleVisible(bool visible)
    {
        standardTopToolBar.SetActive(visible);
    }

    void ICreateStampsMode3DView.ToggleVisible(bool visible)
    {
        createStampTopToolBar.SetActive(visible);
    }

    Button ISelectStampsMode3DView.ManageStamps => manageStamps;
    Button ISelectStampsMode3DView.CreateStamp => createStamp;
    Button ISelectStampsMode3DView.CreateMultipleStamps => createMultipleStamps;
    Button ISelectStampsMode3DView.Close => close;

    Button ICreateStampsMode3DView.Cancel => createStampCancel;

    SceneStampPositioningGO ICreateStampsMode3DView.StampPrefab => stampPrefab;

    /// <summary>
    /// Input logging is passed on to the right panel.
    /// </summary>
    public void Fill(Input2Log log)
    {
        ((IConsumer)_rightPanel).Fill(log);
    }

    void Start()
    {
        InitRightPanel();
        
        // Blockers from the super top toolbar, the bottom toolbar and its presets drop-down are
        // added so that gestures over them are blocked. Null super-toolbar entries are logged and
        // skipped.
        foreach (iGUIElement b in SuperTopToolbar.Instance.gestureBlockers)
        {
            if(b != null)
                guiBlockers.runtimeblockContainers.Add(b);
            else
                Debug.LogError("one of supertop toolbar blockers is null");
        }
        guiBlockers.runtimeblockContainers.Add(bottomToolbar.GestureBlockerElement);
        guiBlockers.runtimeblockContainers.Add(bottomToolbar.presetsDropDown.GestureBlockerElement);
    }

    public void Open()
    {
        Visible = true;
        bottomToolbar.SetVisible(true);
    }

    public void Close()
    {
        Visible = false;
        bottomToolbar.SetVisible(false);
    }

    private void InitRightPanel()
    {
        _rightPanel.SetChatType(MarkersHelper.eGoBackToChatModes.Stamps3D);
    }

    private void Update()
    {
        _Update?.Invoke();
    }

}
