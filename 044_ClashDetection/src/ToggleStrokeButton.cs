/*
 * View over an iGUI toggle button with a text label. Clicks on the toggle are forwarded through
 * OnClick, and the state can be set, flipped or read. SetText passes an optional max width to the
 * label and reuses the full text as the tooltip. ToggleStrokeButtonComparer orders buttons by
 * their label's full text.
 */
using System;
using iGUI;
using ui6;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class ToggleStrokeButton : BaseViewIGUI, IClickable
{
    public event Action OnClick;
    [SerializeField] private iGUIToggleButtonController toggle;
    [SerializeField] private WidthByLabel label;
    [SerializeField] public float height;

    public bool IsToggled => IsOn();

    private void Awake()
    {
        toggle.clickCallback2 += HandleClick;
    }

    private void HandleClick(iGUIToggleButtonController btn)
    {
        OnClick?.Invoke();
    }

    public void SetText(string text, int maxWidth = 0)
    {
        label.Refresh(text, maxWidth);
        toggle.area.label.tooltip = text;
    }

    /// <summary>
    /// Sets the state explicitly, unlike the parameterless overload, which flips it.
    /// </summary>
    public void Toggle(bool selected)
    {
        toggle.SetState(selected);
    }

    public void Toggle()
    {
        toggle.Toggle();
    }

    public bool IsOn()
    {
        return toggle.On;
    }

    public string Text()
    {
        // Returns the label's full text, which can differ from the width-limited text shown.
        return label.GetFullText();
    }
}

public class ToggleStrokeButtonComparer : System.Collections.Generic.IComparer<ToggleStrokeButton>
{
    public int Compare(ToggleStrokeButton x, ToggleStrokeButton y)
    {
        return x.Text().CompareTo(y.Text());
    }
}
