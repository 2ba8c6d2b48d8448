/*
 * Wraps a condition-adding dropdown and a separate add-group button into one view that re-raises
 * each menu choice as its own event. Start wires private handlers to the dropdown's events and to
 * the button's click. Each handler collapses the dropdown and then fires the matching public
 * event, so listeners always see the menu already closed. Input goes to the dropdown: Consume only
 * while it is active, Fill and the gesture-blocker query always. Releasing the view also collapses
 * the dropdown.
 */
using System;
using UnityEngine;

/// <summary> An auxiliary dropdown for adding items to group or refinement condition. </summary>
public class AddTokenView : ui6.BaseView5, input2.IInteractableConsumer 
{
    [SerializeField] public float height;
    
    [SerializeField] private AddTokenDropdown addConditionDropdown;
    [SerializeField] private UnityEngine.UI.Button addGroupButton;

    #region Events

    public event Action OnAddPropertyConditionClicked;
    public event Action OnAddCurrentSelectionClicked;
    public event Action OnAddBelowCurrentSelectionClicked;
    public event Action OnAddSearchSetClicked;
    public event Action OnAddSearchSetConditionsClicked;
    public event Action OnAddSelectionBoxClicked;
    public event Action OnAddGroupClicked;
    public event Action OnInteracted;
    
    #endregion

    #region Properties

    /// <summary>
    /// The view counts as active exactly while its dropdown does, because it has no state of its
    /// own.
    /// </summary>
    public bool IsActive => addConditionDropdown.IsActive;
    public RectTransform RectTransform => thisContainer;

    #endregion

    #region Unity methods 
    
    private void Start()
    {
        addConditionDropdown.OnAddPropertyConditionClicked += HandleAddPropertyConditionClicked;
        addConditionDropdown.OnAddCurrentSelectionClicked += HandleAddCurrentSelectionClicked;
        addConditionDropdown.OnAddBelowCurrentSelectionClicked += HandleAddBelowCurrentSelectionClicked;
        addConditionDropdown.OnAddSearchSetClicked += HandleAddSearchSetClicked;
        addConditionDropdown.OnAddSearchSetConditionsClicked += HandleAddSearchSetConditionsClicked;
        addConditionDropdown.OnAddSelectionBoxClicked += HandleAddSelectionBoxClicked;
        addConditionDropdown.OnInteracted += AddConditionDropdown_OnInteracted;
        
        // The group button bypasses the dropdown, so HandleAddGroupClicked is the only handler not
        // fed by addConditionDropdown.
        addGroupButton.onClick.AddListener(HandleAddGroupClicked);
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Only the dropdown's blocker rects are appended to the caller's list; nothing belonging to
    /// this view itself is added.
    /// </summary>
    public void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list)
    {
        addConditionDropdown.GetActiveGesturesBlockers(list);
    }

    public void CollapseDropdown()
    {
        addConditionDropdown.Expanded = false;
    }
    
    /// <summary>
    /// The base release logic runs first, then the dropdown is closed so an open menu does not
    /// outlive the release.
    /// </summary>
    public override void BeforeRelease()
    {
        base.BeforeRelease();
        CollapseDropdown();
    }

    #endregion

    #region On UI elements events 
    // This event handlers allows to reduce auxiliary view to a component that can raise only one event - ignoring its nature.

    private void HandleAddPropertyConditionClicked()
    {
        // Collapsing before invoking means a listener that inspects or reopens the dropdown finds
        // it closed. The same order is used in every handler below.
        CollapseDropdown();
        OnAddPropertyConditionClicked?.Invoke();
    }

    private void HandleAddCurrentSelectionClicked()
    {
        CollapseDropdown();
        OnAddCurrentSelectionClicked?.Invoke();
    }

    private void HandleAddBelowCurrentSelectionClicked()
    {
        CollapseDropdown();
        OnAddBelowCurrentSelectionClicked?.Invoke();
    }

    private void HandleAddSearchSetClicked()
    {
        CollapseDropdown();
        OnAddSearchSetClicked?.Invoke();
    }

    private void HandleAddSearchSetConditionsClicked()
    {
        CollapseDropdown();
        OnAddSearchSetConditionsClicked?.Invoke();
    }

    private void HandleAddSelectionBoxClicked()
    {
        CollapseDropdown();
        OnAddSelectionBoxClicked?.Invoke();
    }

    private void HandleAddGroupClicked()
    {
        CollapseDropdown();
        OnAddGroupClicked?.Invoke();
    }

    /// <summary>
    /// Interaction forwarding is the one pass-through that does not collapse the dropdown.
    /// </summary>
    private void AddConditionDropdown_OnInteracted()
    {
        OnInteracted?.Invoke();
    }

    #endregion

    #region input2.IConsumer Implementation

    public void Consume(input2.IReusableData inputData)
    {
        // Input is dropped while the dropdown is inactive, whereas Fill below forwards
        // unconditionally.
        if (addConditionDropdown.IsActive) addConditionDropdown.Consume(inputData);
    }

    public void Fill(input2.Input2Log log)
    {
        addConditionDropdown.Fill(log);
    }

    #endregion
}
