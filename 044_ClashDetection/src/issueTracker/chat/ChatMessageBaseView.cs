/*
 * The base for chat message views. It forwards click events from a shared component and passes
 * delivery, pin and padding settings to it. Subclasses extend the virtual Awake, Update and
 * BeforeRecycle.
 */
using System;
using UnityEngine;

namespace issueTracker.chat
{
    public class ChatMessageBaseView : MonoBehaviour
    {
        [SerializeField]
        private RectTransform container;
        
        [SerializeField]
        private ChatMessageBaseViewComponent baseViewComponent;
        
        public event Action OnClicked;
        
        protected virtual void Awake()
        {
            // Subclasses that override Awake must call the base version, or OnClicked is never
            // raised.
            baseViewComponent.OnClicked += () => OnClicked?.Invoke();
        }

        /// <summary>
        /// Empty, but subclasses call base.Update so later logic here will run for them.
        /// </summary>
        protected virtual void Update()
        {
        }

        public void SetIsDelivering(bool value)
        {
            baseViewComponent.SetIsDelivering(value);
        }

        public void SetIsPinned(bool value)
        {
            baseViewComponent.SetIsPinned(value);
        }
        
        public void SetVerticalOffsets(int top, int bot)
        {
            baseViewComponent.SetVerticalOffsets(top,bot);
        }

        /// <summary>
        /// An empty hook for subclasses to override.
        /// </summary>
        public virtual void BeforeRecycle()
        {
        }
    }
}
