/*
 * Presents a multi-state button as a three-state checkbox. It forwards the button's clicks through
 * OnClick and converts between the button's integer state and eCheckboxState.
 */
using System;
using UnityEngine;

namespace SearchSetPickerComponent
{
    public class MultistateCheckbox : MonoBehaviour
    {
        [SerializeField] ui6.MultiStateButton6 multistateButton;

        public event Action OnClick;
        public eCheckboxState State => (eCheckboxState)multistateButton.stateProp.Value;

        private void Awake()
        {
            multistateButton.OnClick.AddListener(() => OnClick?.Invoke());
        }

        public void SetIsInteractable(bool value)
        {
            multistateButton.SetInteractable(value);
        }

        public void Refresh(eCheckboxState state)
        {
            multistateButton.SetState((int)state);
        }

        /// <summary>
        /// The enum values are cast straight to and from the button's state index, so their numbers
        /// must follow the button's state order.
        /// </summary>
        public enum eCheckboxState
        {
            None = 0,
            All = 1,
            Some = 2,
        }
    }
}
