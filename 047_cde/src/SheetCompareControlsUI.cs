/*
 * Drives the sheet-compare control bar in two directions. Outgoing, button, toggle and slider
 * input becomes events: mode requests, color changes, align, close and clicks on either sheet row.
 * Incoming, the resulting state is pushed back through RefreshCompareSettings and SetCollapsed.
 * Both paths end in ToggleView, which stores colorsMode and collapsed and derives every panel's
 * visibility and toggle state from those two flags. Awake initializes both sheet rows and wires
 * every listener. CreateHotkeys fills the trigger list that Consume and Fill read, so no hotkeys
 * exist until it is called.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;

public class SheetCompareControlsUI : MonoBehaviour, input2.IToggleConsumer
{
    [SerializeField]
    public RectTransform areaRect;
    [SerializeField]
    private GameObject container;
    [SerializeField]
    private Button close;
    [SerializeField]
    private Button align;
    [SerializeField]
    private ButtonToggle5 colorsModeToggle;
    [SerializeField]
    private ButtonToggle5 singleModeToggle;
    [SerializeField]
    private ButtonToggle5 collapseToggle;
    [SerializeField]
    private SheerCompareVersioinUI sheetCurrent;
    [SerializeField]
    private SheerCompareVersioinUI sheetCompare;
    [SerializeField]
    private Slider slider;
    [SerializeField]
    private Button colorsSwitcher;
    [SerializeField]
    private Button singleSwitcher;

    //layout
    [Header("layout")] 
    
    [SerializeField]
    private GameObject modesBar;
    [SerializeField]
    private GameObject slidersAndSwitch;
    [SerializeField]
    private GameObject singleModeSwitch;
    [SerializeField]
    private GameObject additionalLayoutPanel1;
    [SerializeField]
    private GameObject additionalLayoutPanel2;

    /// <summary>
    /// Starts in expanded colors mode. Only ToggleView changes these two flags afterwards.
    /// </summary>
    [NonSerialized]
    private bool colorsMode = true;
    [NonSerialized]
    private bool collapsed;

    private readonly List<input2.TriggerData> triggers = new List<input2.TriggerData>();

    /// <summary>
    /// Stays null until InitStatistics is called, so statistic sends before then are skipped by the
    /// null-conditional calls.
    /// </summary>
    private SheetStatistics.SheetCompareControlStatistics statistics = null;

    public float SizeFromLeftRequired => 328;

    public event Action OnSetColorsMode;
    public event Action OnSetSingleMode;
    public event Action OnSheetCurrentClick;
    public event Action OnSheetCompareClick;

    public event Action<SheetCompare.Colors> OnColorsChange;
    public event Action OnSwitchColors;
    public event Action OnSwitchSingle;
    public event Action OnAlign;
    public event Action OnClose;

    private void Awake()
    {
        // The current row gets the non-red line state and the compare row the red one.
        sheetCurrent.Init(false);
        sheetCompare.Init(true);

        // Removing before adding keeps HandleSliderChanged attached at most once.
        slider.onValueChanged.RemoveListener(HandleSliderChanged);
        slider.onValueChanged.AddListener(HandleSliderChanged);

        colorsModeToggle.clickCallback += ColorsModeToggle_clickCallback;
        singleModeToggle.clickCallback += SingleModeToggle_clickCallback;

        sheetCurrent.OnClick += () => OnSheetCurrentClick?.Invoke();
        sheetCompare.OnClick += () => OnSheetCompareClick?.Invoke();

        singleSwitcher.onClick.AddListener(SwitchSingle);
        colorsSwitcher.onClick.AddListener(SwitchColors);

        collapseToggle.clickCallback += CollapseToggle_clickCallback;

        close.onClick.AddListener(() => OnClose?.Invoke());
        align.onClick.AddListener(() => OnAlign?.Invoke());
    }

    public bool Visible
    {
        get => container.activeSelf;
        set => container.SetActive(value);
    }

    public void SetNameAndVersion(bool currentSheet, string sheetName, string versionNumber, ICde cde)
    {
        // True targets the current sheet row, false the compare row.
        var sheetItem = currentSheet ? sheetCurrent : sheetCompare;
        sheetItem.SetNameAndVersion(sheetName, versionNumber, cde);
    }

    /// <summary>
    /// Called by command as response for command initiated by user.
    /// </summary>
    public void RefreshCompareSettings(SheetCompare.ModeSettings settings)
    {
        // When both values are set, colors wins. When neither is set, the view is left unchanged
        // and an error is logged.
        if (settings.colors.HasValue)
        {
            SetColorsMode(settings.colors.Value);
        }
        else if (settings.single.HasValue)
        {
            // The first row is selected only when the single mode is FIRST_SHEET; any other value
            // selects the compare row.
            SetSingleMode(settings.single.Value == SheetCompare.MODE_SINGLE.FIRST_SHEET);
        }
        else
        {
            Debug.LogError($"Exception: SetCompareSettings null");
        }
    }

    public void SetCollapsed(bool collapsed)
    {
        // Keeps the current mode and replaces only the collapsed flag.
        ToggleView(colorsMode, collapsed);
    }

    public void InitStatistics(SheetStatistics.SheetStatSource source)
    {
        statistics = new SheetStatistics.SheetCompareControlStatistics(source);
    }

    #region local event/callback functions

    /// <summary>
    /// Colors mode clears both row highlights and moves the slider without raising OnColorsChange.
    /// It also enables the colors switch button only when Helper.CanSwitch allows it for these
    /// colors.
    /// </summary>
    private void SetColorsMode(SheetCompare.Colors colors)
    {
        sheetCurrent.Toggle(false);
        sheetCompare.Toggle(false);

        SetColors(colors);
        SetColorSwitchInteractable(SheetCompare.Helper.CanSwitch(colors));

        ToggleView(true, collapsed);
    }
    
    private void SetSingleMode(bool firstSelected)
    {
        sheetCurrent.Toggle(firstSelected);
        sheetCompare.Toggle(!firstSelected);
        
        ToggleView(false, collapsed);
    }

    /// <summary>
    /// A statistic is sent only when going from expanded to collapsed, carrying the mode at that
    /// moment. The view then flips collapsed and keeps the mode.
    /// </summary>
    private void CollapseToggle_clickCallback()
    {
        //Send stat
        if (!collapsed) // stat about collapsing not uncollapsing 
            statistics?.SendCollapseEvent(colorsMode);

        ToggleView(colorsMode, !collapsed);
    }

    private void SingleModeToggle_clickCallback()
    {
        // Clicking while single mode is off sends a statistic and requests single mode. Clicking
        // while it is already on behaves like the single switcher. The view itself changes only
        // when the owner answers through RefreshCompareSettings.
        if (!singleModeToggle.IsOn)
        {
            //Send stat
            statistics?.SendSwitchToSingleEvent();
            OnSetSingleMode?.Invoke();
        }
        else
        {
            OnSwitchSingle?.Invoke();
        }
    }

    private void SwitchSingle()
    {
        OnSwitchSingle?.Invoke();
    }

    private void ColorsModeToggle_clickCallback()
    {
        // Same pattern as the single toggle: a click while off requests colors mode and sends the
        // overlay statistic, a click while on raises OnSwitchColors.
        if (!colorsModeToggle.IsOn)
        {
            //Send stat
            statistics?.SendSwitchToOverlayEvent();
            OnSetColorsMode?.Invoke();
        }
        else
        {
            OnSwitchColors?.Invoke();
        }
    }

    private void SwitchColors()
    {
        OnSwitchColors?.Invoke();
    }

    #endregion

    #region view update

    /// <summary>
    /// All visibility comes from the two flags. For example, collapsed single mode hides modesBar,
    /// slidersAndSwitch and singleModeSwitch but keeps both sheet rows visible.
    /// </summary>
    private void ToggleView(bool colorsMode, bool collapsed)
    {
        this.colorsMode = colorsMode;
        this.collapsed = collapsed;

        colorsModeToggle.SetState(colorsMode);
        singleModeToggle.SetState(!colorsMode);

        collapseToggle.SetState(!collapsed);

        modesBar.SetActive(!collapsed);
        // False only in collapsed colors mode. Expanded colors mode and single mode, collapsed or
        // not, both give true.
        bool sheetsVisible = colorsMode && !collapsed || !colorsMode;
        sheetCurrent.SetVisible(sheetsVisible);
        sheetCompare.SetVisible(sheetsVisible);

        slidersAndSwitch.SetActive(colorsMode);
        // In collapsed single mode this switch is hidden, which is why CreateHotkeys adds a
        // button-less S trigger for exactly that state.
        singleModeSwitch.SetActive(!colorsMode && !collapsed);

        // The additional panels appear only in collapsed colors mode, the one state where the
        // sheet rows are hidden.
        bool additionalLayout = colorsMode & collapsed;
        additionalLayoutPanel1.SetActive(additionalLayout);
        additionalLayoutPanel2.SetActive(additionalLayout);
    }

    private void SetColorSwitchInteractable(bool interactable)
    {
        colorsSwitcher.interactable = interactable;
    }

    private void SetColors(SheetCompare.Colors colors)
    {
        // Detaching the handler during the programmatic assignment stops the update from echoing
        // back as OnColorsChange.
        slider.onValueChanged.RemoveListener(HandleSliderChanged);
        slider.value = (int)colors;
        slider.onValueChanged.AddListener(HandleSliderChanged);
    }

    #endregion

    private void HandleSliderChanged(float arg0)
    {
        // The slider value is rounded to the nearest integer before conversion, so 1.6 maps to the
        // Colors value 2. A_100_100_B is passed to FromInt as its fallback.
        SheetCompare.Colors value = 
            aux.EnumUtil.FromInt(Mathf.RoundToInt(arg0), SheetCompare.Colors.A_100_100_B);
        OnColorsChange?.Invoke(value);
    }

    //INPUT SYSTEM
    public void CreateHotkeys()
    {
        // Clearing first lets CreateHotkeys be called again without duplicating triggers.
        triggers.Clear();

        triggers.Add(UIHelperShared.TryGenerateWithTooltip(colorsSwitcher,
                                                           new input2.HotKeyConfig(KeyCode.S,
                                                                                   input2.HotkeyOptions.
                                                                                       Default)));

        triggers.Add(UIHelperShared.TryGenerateWithTooltip(singleSwitcher,
                                                           new input2.HotKeyConfig(KeyCode.S,
                                                                                   input2.HotkeyOptions.
                                                                                       Default)));

        //No buttons switchers
        triggers.Add(new input2.TriggerData("switch for collapsed single mode",
                                            SwitchSingle,
                                            () => collapsed && !colorsMode,
                                            KeyCode.S));
    }

    /// <summary>
    /// Input is consumed only while the container is active.
    /// </summary>
    bool input2.IToggleConsumer.IsActive => Visible;

    void input2.IConsumer.Consume([NotNull] input2.IReusableData inputData)
    {
        // Incoming input is matched against the triggers built by CreateHotkeys.
        input2.Strategy.Consume(inputData, triggers);
    }

    void input2.IConsumer.Fill(input2.Input2Log log)
    {
        log.Add("Sheet Compare Controls");
        UIHelperShared.Fill(log, triggers);
    }
}
