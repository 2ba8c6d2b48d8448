/*
 * Adapts a Unity Button to IInteractableButton. Each added Action becomes a UnityAction listener,
 * and the pair is remembered so the same listener can be removed later.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui6
{
    public class UnityButtonAdapter : IInteractableButton
    {
        private Dictionary<Action, UnityAction> act2unityAct;
        private Button button;
        
        bool IInteractable.Interactable
        {
            // IsInteractable also accounts for enclosing CanvasGroups, so reading it can give
            // false right after setting true.
            get => button.IsInteractable();
            set => button.interactable = value;
        }


        public UnityButtonAdapter(Button button)
        {
            this.button = button;
            act2unityAct = new Dictionary<Action, UnityAction>();
        }

        event Action IClickable.OnClick
        {
            add
            {
                var unityAct = new UnityAction(() => value());
                // RemoveListener needs the exact UnityAction instance that was added, hence this
                // map keyed by the Action.
                act2unityAct[value] = unityAct;
                button.onClick.AddListener(unityAct);
            }
            remove
            {
                // Removing an Action that was never added does nothing.
                if (act2unityAct.TryGetValue(value, out UnityAction unityAct))
                {
                    button.onClick.RemoveListener(unityAct);
                    act2unityAct.Remove(value);
                }
            }
        }
    }
}
