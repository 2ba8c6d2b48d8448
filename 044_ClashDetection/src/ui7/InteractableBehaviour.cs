using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace ui7
{
    /// <summary>
    /// Holds one interactable flag and pushes it to all the listed Unity Selectables.
    /// </summary>
    public class InteractableBehaviour : MonoBehaviour
    {
        [SerializeField] private bool isInteractable = true;
        [SerializeField] private Selectable[] interactableUnityElements;

        public event Action<bool> InteractableChanged;

        public bool IsInteractable => isInteractable;

        public void SetInteractable(bool value) // basically proxy of Selectable.interactable property
        {
            // The Selectables and listeners are touched only on a real change, so repeated calls
            // with the same value do nothing.
            var flagChanged = isInteractable != value;
            isInteractable = value;

            if (flagChanged)
            {
                for (var i = 0; i < interactableUnityElements.Length; i++)
                {
                    interactableUnityElements[i].interactable = value;
                }

                InteractableChanged?.Invoke(value);
            }
        }

        private void OnValidate()
        {
            // The field already holds the new value when this runs, so it is flipped back
            // first to let the change guard pass the inspector edit to the Selectables.
            var value = isInteractable;
            isInteractable = !value;
            SetInteractable(value);
        }
    }
}
