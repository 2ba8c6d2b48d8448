/*
 * Singleton panel for choosing an issue mode (Issues, Pallet or Nothing, each tied to one toggle)
 * that reports clicks on the mode toggles, the sheets indicator and the compare, map and add-3D
 * buttons through events instead of acting on them. The selected mode is held in an evented
 * property. ToggleOn sets it and updates every toggle's visual state, and three observers are each
 * bound to one mode. Awake builds the observers, wires all buttons, hides the map button in VR and
 * registers the map hotkey. As a toggle consumer it takes input only while its container is
 * visible.
 */
using System;
using System.Collections.Generic;
using input2;
using ui;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
using aux;

public sealed class ToggleIssueModes : MonoBehaviour, IToggleConsumer
{
    public static ToggleIssueModes Instance => Singleton<ToggleIssueModes>.Instance;

    /// <summary>
    /// Starts at Nothing, so after Awake the image toggle is the one shown as on.
    /// </summary>
    private readonly EventedProperty<eToggleIssueMode> _currentModeProp = new(eToggleIssueMode.Nothing);

    public event Action<eToggleIssueMode> OnModeClicked;
    public event Action OnCompareClicked;
    public event Action OnMapClicked;
    public event Action OnAdd3dClicked;

    public Button sheetsIndicator;
    public GameObject sheetsIndicatorLines;
    public GameObject sheetsIndicatorArrow;

    [Space]
    [SerializeField] private GameObject container;
    
    [Space]
    [SerializeField] private ToggleButton6 toggle2D;
    [SerializeField] private ToggleButton6 toggle3D;
    [SerializeField] private ToggleButton6 toggleImg;
    
    [Space]
    [SerializeField] private Button compareBtn;
    [SerializeField] private GameObject compareProgressElem;
    
    [Space]
    [SerializeField] private Button mapBtn;
    
    [Space]
    [SerializeField] private Button add3DBtn;
    
    [SerializeField] private ExternalClick5 add3DConfirmationGroup;
    [SerializeField] private Button set3DButton;
    
    private Dictionary<eToggleIssueMode, ToggleButton6> _toggles;
    /// <summary>
    /// Created lazily on first access, after the serialized button fields are assigned. Issues maps
    /// to toggle2D, Pallet to toggle3D and Nothing to toggleImg.
    /// </summary>
    private Dictionary<eToggleIssueMode, ToggleButton6> toggles => _toggles ??= new()
    {
        { eToggleIssueMode.Issues, toggle2D },
        { eToggleIssueMode.Pallet, toggle3D },
        { eToggleIssueMode.Nothing, toggleImg },
    };

    public bool Visible
    {
        get => container.activeSelf;
        set => container.SetActive(value);
    }

    public eToggleIssueMode current
    {
        get => _currentModeProp.Value;
        private set => _currentModeProp.Value = value;
    }
    
    public IGetEventedProperty<bool> mode2dObserver { get; private set; }
    public IGetEventedProperty<bool> mode3dObserver { get; private set; }
    public IGetEventedProperty<bool> modeMarkupObserver { get; private set; }

    private void Awake()
    {
        // Each observer is bound to one mode value and to the shared current-mode property.
        mode2dObserver = new EventedPropObserver<eToggleIssueMode>(eToggleIssueMode.Issues, _currentModeProp);
        mode3dObserver = new EventedPropObserver<eToggleIssueMode>(eToggleIssueMode.Pallet, _currentModeProp);
        modeMarkupObserver = new EventedPropObserver<eToggleIssueMode>(eToggleIssueMode.Nothing, _currentModeProp);

        // Runs before any click listener is added, so setting the initial mode raises no
        // OnModeClicked.
        ToggleOn(current);

        // A click only raises OnModeClicked. The selection changes only when a listener then calls
        // ToggleOn.
        foreach (var (mode, btn) in toggles)
            btn.OnClick.AddListener(() => HandleModeClick(mode));

        // The sheets indicator acts as a click on the Issues toggle.
        sheetsIndicator.onClick.AddListener(() => HandleModeClick(eToggleIssueMode.Issues));

        compareBtn.onClick.AddListener(() => OnCompareClicked?.Invoke());
        mapBtn.onClick.AddListener(() => OnMapClicked?.Invoke());

        if (VRManagerShared.Active)
        {
            mapBtn.gameObject.SetActive(false);
        }

        // The add button flips the confirmation group between shown and hidden.
        add3DBtn.onClick.AddListener(() => ToggleAdd3dConfirmation(!add3DConfirmationGroup.gameObject.activeSelf));
        set3DButton.onClick.AddListener(() => OnAdd3dClicked?.Invoke());
        // The add button is added to the group's areas, and any external click hides the
        // confirmation.
        add3DConfirmationGroup.AddArea(add3DBtn.transform as RectTransform);
        add3DConfirmationGroup.OnExternalClick += () => ToggleAdd3dConfirmation(false);

        // Compare stays disabled until a caller enables it.
        ToggleCompareInteractable(false);
        
        InitHotkeys();
    }

    public void ToggleCompareInteractable(bool interactable)
    {
        compareBtn.interactable = interactable;
    }

    public void ToggleMapInteractable(bool interactable)
    {
        mapBtn.interactable = interactable;
    }
    
    /// <summary>
    /// The add-3D button and the 3D toggle swap places, and the confirmation is closed either way.
    /// </summary>
    public void ActivateAdd3dButton(bool active)
    {
        add3DBtn.gameObject.SetActive(active);
        toggle3D.gameObject.SetActive(!active);
        ToggleAdd3dConfirmation(false);
    }

    private void ToggleAdd3dConfirmation(bool isVisible)
    {
        add3DConfirmationGroup.gameObject.SetActive(isVisible);
    }

    /// <summary>
    /// While loading, the progress element takes the compare button's place.
    /// </summary>
    public void ToggleCompareLoading(bool progress)
    {
        compareBtn.gameObject.SetActive(!progress);
        compareProgressElem.gameObject.SetActive(progress);
    }

    public void ToggleOn(eToggleIssueMode mode)
    {
        current = mode;
        foreach (var (m, btn) in toggles)
            btn.SetState(m == mode);
    }

    public void ToggleActive(eToggleIssueMode mode, bool active)
    {
        toggles[mode].SetInteractable(active);
    }

    /// <summary>
    /// Raises the click again for a mode whose toggle is interactable, so listeners redo their mode
    /// handling. A non-interactable toggle is ignored.
    /// </summary>
    public void ForceRefresh(eToggleIssueMode mode)
    {
        if(toggles[mode].IsInteractable)
            HandleModeClick(mode);
    }

    private void HandleModeClick(eToggleIssueMode mode) => OnModeClicked?.Invoke(mode);

    #region Consumer

    /// <summary>
    /// Input is consumed only while the panel's container is active.
    /// </summary>
    bool IToggleConsumer.IsActive => Visible;

    private void InitHotkeys()
    {
        // Only the map button's shortcut is registered, and a tooltip is generated for it.
        triggers = new()
        {
            mapBtn.TryGenerateWithTooltip(Input2.mapShortcut)
        };
    }
    
    private List<TriggerData> triggers;

    /// <summary>
    /// Incoming input is checked against the registered triggers by the shared Strategy.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData) => Strategy.Consume(inputData, triggers);
    void IConsumer.Fill(Input2Log log) { }

    #endregion
}
