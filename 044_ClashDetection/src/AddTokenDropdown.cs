/*
 * Offers six add actions in a small dropdown, each raising its own parameterless event when its
 * button is clicked. During Awake, InitButtons registers every serialized button with its click
 * handler in a SmartHoverActionList. Consume and Fill hand input and logging to that list. Opening
 * the dropdown places the panel against the button rect, preferring below, and raises
 * OnInteracted. Closing it clears the list's hover selection. The panel counts as a gesture
 * blocker only while the dropdown is open.
 */
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;


/// <summary>
/// DropdownWithCanvas that has a list of buttons with IInteractableConsumer interface.
/// </summary>
public class AddTokenDropdown : DropdownWithCanvas, IInteractableConsumer
{
    [SerializeField] RectTransform rt;
    [SerializeField] RectTransform dropdownRT;
    [SerializeField] SmartHoverTextButton propertyConditionBtn;
    [SerializeField] SmartHoverTextButton currentSelectionBtn;
    [SerializeField] SmartHoverTextButton belowCurrentSelectionBtn;
    [SerializeField] SmartHoverTextButton searchSetBtn;
    [SerializeField] SmartHoverTextButton searchSetConditionsBtn;
    [SerializeField] SmartHoverTextButton selectionBoxBtn;

    /// <summary>
    /// Created in InitButtons during Awake. Consume, Fill and the collapse branch of Expanded all
    /// dereference it, so they need Awake to have run first.
    /// </summary>
    SmartHoverActionList actionList;

    public bool IsActive => Expanded;

    public event Action OnAddPropertyConditionClicked;
    public event Action OnAddCurrentSelectionClicked;
    public event Action OnAddBelowCurrentSelectionClicked;
    public event Action OnAddSearchSetClicked;
    public event Action OnAddSearchSetConditionsClicked;
    public event Action OnAddSelectionBoxClicked;

    public event Action OnInteracted;

    /// <summary>
    /// The base Awake runs before the buttons are registered, so the base dropdown is set up first.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        InitButtons();
    }

    /// <summary>
    /// Adds only the open panel, so gestures over the shown list are blocked. A closed dropdown
    /// adds nothing to the list.
    /// </summary>
    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        if (Expanded)
        {
            list.Add(dropdownRT);
        }
    }

    void InitButtons()
    {
        actionList = new SmartHoverActionList();

        actionList.Add(propertyConditionBtn, PropertyConditionBtn_OnClick);
        actionList.Add(currentSelectionBtn, CurrentSelectionBtn_OnClick);
        actionList.Add(belowCurrentSelectionBtn, BelowCurrentSelectionBtn_OnClick);
        actionList.Add(searchSetBtn, SearchSetBtn_OnClick);
        actionList.Add(searchSetConditionsBtn, SearchSetConditionsBtn_OnClick);
        actionList.Add(selectionBoxBtn, SelectionBoxBtn_OnClick);
    }

    void PropertyConditionBtn_OnClick()
    {
        OnAddPropertyConditionClicked?.Invoke();
    }

    void CurrentSelectionBtn_OnClick()
    {
        OnAddCurrentSelectionClicked?.Invoke();
    }

    void BelowCurrentSelectionBtn_OnClick()
    {
        OnAddBelowCurrentSelectionClicked?.Invoke();
    }

    void SearchSetBtn_OnClick()
    {
        OnAddSearchSetClicked?.Invoke();
    }

    void SearchSetConditionsBtn_OnClick()
    {
        OnAddSearchSetConditionsClicked?.Invoke();
    }

    void SelectionBoxBtn_OnClick()
    {
        OnAddSelectionBoxClicked?.Invoke();
    }

    #region Interaction 2.0

    public void Consume(IReusableData inputData)
    {
        actionList.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        // This label is written to the log before the action list adds its own entries under it.
        log.Add("Add Condition Dropdown");
        actionList.Fill(log);
    }

    #endregion

    public override bool Expanded
    {
        get => base.Expanded;
        // The base state changes first. Opening then positions the panel relative to rt and
        // notifies listeners. Closing resets the hover selection, so the next opening does not
        // start with the old highlight.
        set
        {
            base.Expanded = value;
            if (value)
            {
                DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt);
                OnInteracted?.Invoke();
            }
            else
            {
                actionList.ResetSelection();
            }
        }
    }
}
