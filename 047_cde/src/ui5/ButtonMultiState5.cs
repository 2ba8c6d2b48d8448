/*
 * A multi-state interactable that forwards clicks of its required Button to OnWasClicked. The
 * listener is added once, in Awake.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Button))]
    public sealed class ButtonMultiState5 : InteractableMuiltiState5
    {
        private Button button;

        public event Action OnWasClicked;

        protected override void Awake()
        {
            base.Awake();

            button = GetComponent<Button>();
            button.onClick.AddListener(OnClick);
        }

        private void OnClick()
        {
            OnWasClicked?.Invoke();
        }
    }
}
