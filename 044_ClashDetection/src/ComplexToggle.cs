/*
 * Shows a boolean toggle through two views, enabling viewOn or viewOff to match _state whenever
 * SetState changes it or the Inspector revalidates. Both clickers send their clicks to one
 * clickCallback that passes the toggle itself. A click does not flip the state: the subscriber
 * decides and calls SetState or Toggle.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;

public class ComplexToggle : MonoBehaviour
{
    public event Action<ComplexToggle> clickCallback;

    public iGUIElement container;

    [SerializeField]
    private Element clickerOn;

    [SerializeField]
    private Element clickerOff;

    [SerializeField]
    private iGUIElement viewOn, viewOff;

    [SerializeField]
    private bool _state = false;

    public bool On => _state;

    private void Awake()
    {
        clickerOn.clickCallback += OnClick;
        // One Element may serve as both clickers, and subscribing it twice would raise
        // clickCallback twice per click.
        if (clickerOn != clickerOff)
        {
            clickerOff.clickCallback += OnClick;
        }
    }

    private void OnClick()
    {
        clickCallback?.Invoke(this);
    }

    /// <summary>
    /// Keeps the view in step with the serialized _state when it is edited in the Inspector,
    /// without going through SetState.
    /// </summary>
    private void OnValidate()
    {
        if (_state)
        {
            viewOff.setEnabled(false);
            viewOn.setEnabled(true);
        }
        else
        {
            viewOn.setEnabled(false);
            viewOff.setEnabled(true);
        }
    }

    public void SetState(bool on)
    {
        // The views are only touched on a real change, so passing the current value leaves them as
        // they are.
        if (_state != on)
        {
            _state = on;
            if (on)
            {
                viewOff.setEnabled(false);
                viewOn.setEnabled(true);
            }
            else
            {
                viewOn.setEnabled(false);
                viewOff.setEnabled(true);
            }
        }
    }

    public void SetText(string text)
    {
        clickerOn.Title = text;
        clickerOff.Title = text;
    }

    public void SetTooltip(string tooltip)
    {
        clickerOn.Tooltip = tooltip;
        clickerOff.Tooltip = tooltip;
    }

    public void Toggle()
    {
        SetState(!_state);
    }

    public void ToggleVisible(bool enabled)
    {
        if (container == null)
        {
            container = gameObject.GetComponent<iGUIElement>();
        }

        if (container != null)
        {
            container.setEnabled(enabled);
        }
    }
}
