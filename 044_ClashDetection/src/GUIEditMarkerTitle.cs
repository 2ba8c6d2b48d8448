/*
 * Drives the bar for typing a marker's title: it wraps a one-line text field and a done button,
 * and it shows an issue-type picker only when issue types are enabled and more than one type is
 * visible. Two flags feed that visibility rule: a type-enabled handler registered in Awake and a
 * workflow-sync event, and SetIsVisible also refreshes the second flag. Each frame, Update checks
 * whether the picker's enabled state or the done button's width has changed, and if so it
 * recomputes the bar's width. Input arrives through the input2 consumer interface and is matched
 * against a Return-key trigger bound to the done button.
 */
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using iGUI;
using ui.common;
using ui.text;
using static vim.Marker;
using ui;
using aux;

[RequireComponent(typeof(iGUIElement))]
public class GUIEditMarkerTitle : MonoBehaviour, IToggleConsumer
{
    [NonSerialized] public iGUIElement container;
    [SerializeField] private iGUIElement enterTitleView;
    [SerializeField] private Element doneButton;

    [SerializeField] private iGUIContainer issueTypeContainer;
    [SerializeField] private OnelineField titleInput;

    [SerializeField] private float horizontalPadding = 24f;
    [SerializeField] private float itemsSpacing = 12f;

    private bool cachedTypeContainerEnableState;

    private bool areTypesEnabled;
    private bool moreThanOneType;

    private float doneButtonWidth;

    public void SetIsVisible(bool value)
    {
        container.setEnabled(value);
        moreThanOneType = CustomStatusHelper.MoreThanOneVisibleTypes();
        RefreshIssueTypeContainerVisibility();
    }

    public string GetTitle()
    {
        return titleInput.Value;
    }

    public void SetTitle(string s)
    {
        titleInput.Value = s;
    }

    public void FocusOnTitle()
    {
        titleInput.focus();
    }

    public void RefreshToCleanState()
    {
        // Restores the placeholder prompt before clearing the value, so an empty field shows the
        // prompt.
        titleInput.ChangeEmptyText(aux.UserText.typeIssueTitleHere);
        titleInput.Value = "";
    }

    #region Unity

    private void Awake()
    {
        container = GetComponent<iGUIElement>();
        InitHotkeys();

        TypeHelperShared.SetHandlerAndCall(CustomStatusHelper.IssueTypeEnabled, (bool enabled) =>
        {
            areTypesEnabled = enabled;
            RefreshIssueTypeContainerVisibility();
        });

        vim.Marker.api.OnWorkflowSynced += () =>
        {
            moreThanOneType = CustomStatusHelper.MoreThanOneVisibleTypes();
            RefreshIssueTypeContainerVisibility();
        };
    }

    private void Update()
    {
        // Polling stands in for change events: the width is recomputed only when one of the two
        // inputs differs from the values cached after the last recompute.
        if (cachedTypeContainerEnableState != issueTypeContainer.enabled || doneButton.positionAndSize.size.x != doneButtonWidth)
        {
            RefreshSize();
            cachedTypeContainerEnableState = issueTypeContainer.enabled;
            doneButtonWidth = doneButton.positionAndSize.size.x;
        }
    }

    #endregion Unity

    void RefreshSize()
    {
        // Example: padding 24, title view 300, done button 80 and spacing 12 give 416; an enabled
        // type picker 100 wide adds 112, for 528.
        var width = horizontalPadding + enterTitleView.positionAndSize.width + doneButton.positionAndSize.width + itemsSpacing;
        if (issueTypeContainer.enabled)
            width += issueTypeContainer.positionAndSize.width + itemsSpacing;

        var r = container.positionAndSize;
        r.width = width;
        container.setPositionAndSize(r);
    }

    void RefreshIssueTypeContainerVisibility()
    {
        // The picker needs both flags set, so it stays hidden with a single visible type even when
        // types are enabled.
        issueTypeContainer.enabled = moreThanOneType && areTypesEnabled;
    }

    #region input2

    /// <summary>
    /// Always reports itself active, so its Return hotkey is always offered while it is in the
    /// consumer chain.
    /// </summary>
    bool IToggleConsumer.IsActive =>true;

    void IConsumer.Consume(IReusableData inputData)
    {
        // Relies on triggers having been built in Awake.
        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Title Input");
        UIHelperShared.Fill(log, triggers, true);
    }
    #endregion

    #region Hotkeys

    void InitHotkeys()
    {
        // Return is mapped to the done button, so pressing Enter acts like clicking it.
        triggers = new List<TriggerData>() {
            UIHelper.Generate(doneButton, new HotKeyConfig(KeyCode.Return))
        };
    }

    List<TriggerData> triggers;

    #endregion
}
