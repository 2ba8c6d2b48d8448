using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A click area that tells a single click (onClick) from a double click (onDoubleClick), using the
/// click count of the pointer event. The optional button gates both while it is not interactable.
/// </summary>
public class DoubleClickButton : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] public Button button;

    public UnityEvent onClick = new UnityEvent();
    public UnityEvent onDoubleClick = new UnityEvent();
    public event System.Action<PointerEventData> OnPointerClickWasOccurred;

    public void OnPointerClick(PointerEventData eventData)
    {
        OnPointerClickWasOccurred?.Invoke(eventData);
        if (eventData.button != PointerEventData.InputButton.Left)
            return;
        if (button != null && !button.interactable)
            return;
        if (eventData.clickCount == 2)
            onDoubleClick.Invoke();
        else if (eventData.clickCount < 2)
            onClick.Invoke();
    }
}
