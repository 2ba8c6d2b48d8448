using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Slider that raises pointer down and up events, for the left button only and only while active
/// and interactable.
/// </summary>
public sealed class ZSlider : Slider
{
    /// <summary>
    /// Gets called when the user presses the pointer down over the slider.
    /// </summary>
    public event Action<PointerEventData> onPointerDownWasOccurred;
    /// <summary>
    /// Gets called when the user presses releases the pointer over the slider.
    /// </summary>
    public event Action<PointerEventData> onPointerUpWasOccurred;

    /// <summary>
    /// Drops all subscribers at once, for example before the slider is reused.
    /// </summary>
    public void ResetEvents()
    {
        onPointerDownWasOccurred = null;
        onPointerUpWasOccurred = null;
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        if (MayDrag(eventData) == false)
        {
            return;
        }
   
        base.OnPointerDown(eventData);
        onPointerDownWasOccurred?.Invoke(eventData);
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        if (MayDrag(eventData) == false)
        {
            return;
        }

        base.OnPointerUp(eventData);
        onPointerUpWasOccurred?.Invoke(eventData);
    }

    private bool MayDrag(PointerEventData eventData)
    {
        return IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;
    }
}
