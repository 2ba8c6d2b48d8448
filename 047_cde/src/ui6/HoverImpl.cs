/*
 * Tracks pointer hover as a flag, raising OnBeginHover once on enter and OnEndHover when the
 * pointer fully leaves. Pointer moves re-run the enter check, so hover restarts after Reset while
 * the pointer stays over the object.
 */
using System;
using UnityEngine.EventSystems;

namespace ui6
{
    public class HoverImpl: IHoverableStrategy
    {
        public bool isHover { get; private set; }

        public event Action OnBeginHover;
        public event Action OnEndHover;

        /// <summary>
        /// Clears the flag and raises OnEndHover even if no hover was active.
        /// </summary>
        public void Reset()
        {
            isHover = false;
            OnEndHover?.Invoke();
        }

        public virtual void Update()
        {
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            if (isHover)
                return;

            isHover = true;
            OnBeginHover?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!isHover)
                return;
            
            // An exit onto a child object leaves fullyExited false, so the hover continues.
            if (eventData.fullyExited)
            {
                isHover = false;
                OnEndHover?.Invoke();
            }
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            OnPointerEnter(eventData);
        }
    }
}
