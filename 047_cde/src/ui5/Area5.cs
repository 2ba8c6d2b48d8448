using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
    /// <summary>
    /// A clickable area: reports pointer down, up, click and double click (a second click within the
    /// system's click count) while it is interactable.
    /// </summary>
    public class Area5 : UIBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] public bool interactable = true;

        public event Action<PointerEventData> onPointerClickWasOccurred;
        public event Action<PointerEventData> onPointerDoubleClickWasOccurred;
        public event Action<PointerEventData> onPointerDownWasOccurred;
        public event Action<PointerEventData> onPointerUpWasOccurred;

        public bool IsInteractable() => interactable && isActiveAndEnabled;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!IsInteractable() || eventData.button != PointerEventData.InputButton.Left)
                return;
            if (eventData.clickCount == 2 && onPointerDoubleClickWasOccurred != null)
                onPointerDoubleClickWasOccurred(eventData);
            else
                onPointerClickWasOccurred?.Invoke(eventData);
        }

        /// <summary>A click from code (a hot key): a left click at the area.</summary>
        public void FireOnClick() => onPointerClickWasOccurred?.Invoke(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1 });

        public void OnPointerDown(PointerEventData eventData)
        {
            if (IsInteractable())
                onPointerDownWasOccurred?.Invoke(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (IsInteractable())
                onPointerUpWasOccurred?.Invoke(eventData);
        }

        public void ResetEvents()
        {
            onPointerClickWasOccurred = null;
            onPointerDoubleClickWasOccurred = null;
            onPointerDownWasOccurred = null;
            onPointerUpWasOccurred = null;
        }
    }
}
