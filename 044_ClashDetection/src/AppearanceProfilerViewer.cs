/*
 * Scene root of the appearance profiler window. It holds the references that the controller and
 * presenter use: dropdowns, the list builder, the drag phantoms, the phase controls and the
 * toolbar and bottom buttons. It implements IPanel3D_UI mostly by forwarding to layoutElement.
 * Visibility is the canvas being enabled; SetVisible switches the canvas, the list builder and the
 * controller together. Awake relays the controller's test-selection event as its own
 * OnTestSelection, which the presenter relays onward.
 */
using System;
using AppProfiler;
using aux;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;
using ViewerData.GUI_5.Common.DragNDrop;
using static ralveto.Project.Props5.Search;
using vim;
using Button = UnityEngine.UI.Button;
using Dropdown = AppProfiler.Dropdown;
using Vector2 = UnityEngine.Vector2;

public class AppearanceProfilerViewer : MonoBehaviour, IPanel3D_UI
{
 
    [SerializeField]
    private Canvas                          canvas;
    
    [SerializeField]
    private AppearanceProfilerController    controller;
    
    public DropdownButton                   buttonAddRule;

    public Dropdown                         DropdownAddNewOperation;
    public Dropdown                         DropdownOptions;
    public Dropdown                         DropdownActionType;
    public Dropdown                         DropdownTransparencyPicker;
    
    public ScrollRect                       ScrollRect;

    public PropertyConditionFlagsComponent  DropdownOptionsPropCondFlagComponent;
    
    public AppearanceProfilerToggleGroup    FilterGroup;
    
    public CustomHeightListBuilder5         listBuilder;
    public GUIGesturesHandler5              GestureBlocker;

    public AppearanceProfilerElementVisualOperation OperationBodyPrefab;

    public DragPhantom      dragPhantom;
    public DropPhantom      dropPhantom;
    
    public GameObject       PhasesBar;

    public Button           PhasesDropdownBtn;
    public Dropdown         PhasesDropdown;
    public Text             PhasesCurrentLabel;

    [SerializeField]
    private LayoutElement                   bottomElement;

    public event Action<Condition> OnTestSelection;

    /// <summary>
    /// Resolved through the same Singleton the presenter uses in its constructor.
    /// </summary>
    public static AppearanceProfilerViewer Instance => Singleton<AppearanceProfilerViewer>.Instance;
    
    //------------ToolBar

    [Header("Toolbar")]
    public DropdownButton                   ButtonSaveAppearanceSet;
    public Button                           ButtonClearAll;
    public Dropdown                         DropdownSaveAppearanceSet;
    
    [Header("Bottom bar")]
    public Button                           ButtonCancel;
    public Button                           ButtonApply;
    public Button                           ButtonReapply;
    
    [Header("Panels 3D")]
    public Panel3D_UI_Simple                layoutElement;

    public WindowId             Id => WindowId.AppearanceProfiler;
    
    /// <summary>
    /// Reads canvas.enabled, so this tracks SetVisible and nothing else.
    /// </summary>
    public bool                       IsVisible => canvas.enabled;
    public WindowsNode                Node { get; set; }
    public RectTransform              RectTransform => layoutElement.rt;
    public RectTransform              DragableArea => layoutElement.dragableArea;
    public Vector2                    MinimumSize => layoutElement.minimumSize;
    public Vector2                    PreferredSize => layoutElement.preferredSize;
    public string                     DevTitle => "Appearance Profiler"; 
    
    /// <summary>
    /// Subscriptions are stored on layoutElement, so removing a handler needs the same delegate
    /// instance that was added.
    /// </summary>
    public event  Action              OnExpand                                    {
                                                                                        add => layoutElement.OnExpand += value;
                                                                                        remove => layoutElement.OnExpand -= value;
                                                                                  }
    public event  Action              OnClose                                    {
                                                                                        add => layoutElement.OnClose += value;
                                                                                        remove => layoutElement.OnClose -= value;
                                                                                  }

    public void HandleNodeSizeChanged(Vector2 nodeEstimateSize) {
        layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
    }
    
    public void ShowAffectedByDrag(bool willBeCollapsedByDrag) {
        layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
    }

    void Awake()
    {
        // Subscribed once in Awake, so test selections are relayed whether or not the window is
        // visible.
        controller.OnTestSelection += Controller_OnTestSelection;

        // The bottom bar's minimum height is 49 on tablets and 40 elsewhere.
        bottomElement.minHeight = RuntimePropertiesShared.IsTablet.Value ? 49 : 40;
    }

    void Controller_OnTestSelection(Condition cond)
    {
        OnTestSelection?.Invoke(cond);
    }

    public void SetVisible(bool value)
    {
        canvas.enabled          = value;
        // The list builder is switched off while the window is hidden.
        listBuilder.IsActive    = value;
        controller.SetVisible(value);
    }
}
