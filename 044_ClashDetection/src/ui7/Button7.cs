/*
 * Wraps a Unity button as a click event plus an interactable flag, which is read from and written
 * to a separate interactable behaviour.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class Button7 : MonoBehaviour
    {
        [SerializeField] private Button clickArea;
        [SerializeField] private InteractableBehaviour interactableBehaviour;

        public Button Button => clickArea;
        public bool IsInteractable => interactableBehaviour.IsInteractable;

        public event Action OnClicked;

        private void Awake()
        {
            // Re-raises each click of the wrapped button as OnClicked and does nothing when no one
            // listens.
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
        }

        public void SetIsInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }
    }
}
