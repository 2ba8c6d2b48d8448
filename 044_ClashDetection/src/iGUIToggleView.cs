/*
 * Wraps a toggle button as a clickable view: Refresh sets its label and its on/off state, and
 * clicks on the toggle are passed on through OnClick.
 */
using UnityEngine;
using iGUI;
using ui.common;
using ui.text;
using System;
using ui6;

public class iGUIToggleView : BaseViewIGUI, IClickable
{
    public event Action OnClick;

    [SerializeField] private ToggleButton toggle;
    [SerializeField] public float height;

    private void Awake()
    {
        toggle.clickCallback += AreaClicked;
    }

    public void Refresh(string name, bool state)
    {
        toggle.Title = name;
        toggle.CurrentState = state ? 1 : 0;
    }

    private void AreaClicked()
    {
        OnClick?.Invoke();
    }
}
