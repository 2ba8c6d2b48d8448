/*
 * A Button that raises plain Action events for pointer down, up, enter and exit. Each event fires
 * after the base Selectable handling has run.
 */
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public sealed class NotifierButton : Button
    {
        public event Action onPointerDown;
        public event Action onPointerUp;
        public event Action onPointerEnter;
        public event Action onPointerExit;

        /// <summary>
        /// Clears the runtime onClick listeners and all four pointer events, for example before
        /// reusing the button with new handlers.
        /// </summary>
        public void ResetEvents()
        {
            onClick.RemoveAllListeners();
            
            onPointerEnter = null;
            onPointerExit = null;
            onPointerDown = null;
            onPointerUp = null;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            onPointerDown?.Invoke();
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            onPointerUp?.Invoke();
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);
            onPointerEnter?.Invoke();
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);
            onPointerExit?.Invoke();
        }
    }
}
