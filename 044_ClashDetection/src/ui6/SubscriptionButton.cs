/*
 * Wraps a button so that it is interactable exactly while OnClick has at least one subscriber.
 * Each add or remove re-evaluates this, and the constructor starts the button disabled because
 * nobody has subscribed yet. Clicks are relayed to the current subscribers.
 */
using System;
using UnityEngine;

namespace ui6
{
    public class SubscriptionButton
    {
        private IInteractableButton button;

        public SubscriptionButton(IInteractableButton button)
        {
            this.button = button;

            Refresh();
            button.OnClick += Button_OnClick;
        }


        private void Button_OnClick()
        {
            OnClickInternal?.Invoke();
        }

        private event Action OnClickInternal;
        public event Action OnClick
        {
            add
            {
                OnClickInternal += value;
                Refresh();
            }
            remove
            {
                OnClickInternal -= value;
                Refresh();
            }
        }


        private void Refresh()
        {
            button.Interactable = (OnClickInternal != null) && OnClickInternal.GetInvocationList().Length > 0;
        }
    }
}
