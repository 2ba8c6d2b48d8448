/*
 * Tracks whether a pointer hovers this UI element and exposes that as an evented property plus
 * begin and end events. Pointer enter, exit and move events and per-frame updates go to a hover
 * strategy, created lazily on first use, whose begin and end callbacks set the state. Disabling
 * the component resets the state to false and notifies listeners.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using aux;

namespace ui6
{
    /// <summary>
    /// Can be used instead of Selectable component.
    /// </summary>
    public class SimpleHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
    {
        /// <summary>
        /// Enable this, if your android app support <see cref="UnityHelpersShared.TouchablePlatform"/> (AR Slate).
        /// </summary>
        [SerializeField] private bool tryToApplyTouchDeviceLogic;
        
        /// <summary>
        /// True, while mouse (pointer in general) is hover on this element, and false otherwise.
        /// </summary>
        public EventedPropertyGet<bool> IsHover => isHoverProp;
        
        private readonly EventedProperty<bool> isHoverProp = new EventedProperty<bool>();
        public event Action HoverBegin;
        public event Action HoverEnd;
        
        private IHoverableStrategy _hoverStrategy;
        /// <summary>
        /// Built on first access, so Reset or pointer events that arrive before Awake still get a
        /// strategy. The choice then stays fixed for the component's lifetime.
        /// </summary>
        private IHoverableStrategy hoverImpl => _hoverStrategy ?? (_hoverStrategy = BuildHoverableStrategy());
        
        /// <summary>
        /// Silent mode clears the flag without notifying property listeners, and neither mode
        /// raises HoverEnd. The strategy is reset as well.
        /// </summary>
        public void Reset(bool silent = false)
        {
            if (silent)
            {
                isHoverProp.SetValueSilent(false);
            }
            else
            {
                isHoverProp.Value = false;
            }
            hoverImpl.Reset();
        }

        private void Awake()
        {
            hoverImpl.OnBeginHover += HoverImpl_OnBeginHover;
            hoverImpl.OnEndHover += HoverImpl_OnEndHover;
        }

        private void Update()
        {
            hoverImpl.Update();
        }
        
        private void HoverImpl_OnBeginHover()
        {
            isHoverProp.Value = true;
            HoverBegin?.Invoke();
        }

        private void HoverImpl_OnEndHover()
        {
            isHoverProp.Value = false;
            HoverEnd?.Invoke();
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            hoverImpl.OnPointerEnter(eventData);
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            hoverImpl.OnPointerExit(eventData);
        }

        void IPointerMoveHandler.OnPointerMove(PointerEventData eventData)
        {
            hoverImpl.OnPointerMove(eventData);
        }

        private void OnDisable()
        {
            Reset();
        }

        /// <summary>
        /// Touch logic applies only when the platform is touchable and the serialized option is on.
        /// Subclasses can override this to supply another strategy.
        /// </summary>
        protected virtual IHoverableStrategy BuildHoverableStrategy()
        {
            if (UnityHelpersShared.TouchablePlatform && tryToApplyTouchDeviceLogic)
            {
                return new ui7.TabletHoverImpl();
            }

            return new HoverImpl(); // Desktop (default) hover implementation
        }
    }
}
