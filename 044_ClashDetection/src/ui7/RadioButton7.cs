/*
 * A radio button that keeps its own checked flag and, when it belongs to a group, lets the group
 * decide which member is checked. Clicks go to RadioButtonGroup7.OnClick when a group is set and
 * otherwise flip the flag. SetIsChecked is where the flag changes at runtime, raising
 * CheckedChanged unless silent and ViewRefreshed always, which the style controller listens to.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class RadioButton7 : MonoBehaviour
    {
        [SerializeField]
        private bool isChecked = false;
        [SerializeField]
        private RadioButtonGroup7 group = default;
        [SerializeField]
        private Button button = default;
        [SerializeField]
        private InteractableBehaviour interactableBehaviour = default;

        public event Action ViewRefreshed;
        public event Action<bool> CheckedChanged;

        public bool IsChecked => isChecked;
        public bool IsInteractable => interactableBehaviour.IsInteractable;

        public void SetInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }

        private void Awake()
        {
            button.onClick.AddListener(OnClick);
        }

        private void OnClick()
        {
            // Without a group a click toggles, so the button can be unchecked again by clicking
            // it.
            if(group != null)
            {
                group.OnClick(this);
            }
            else
            {
                SetIsChecked(!this.isChecked);
            }
        }

        public void SetIsChecked(bool value, bool isSilent = false)
        {
            if(isChecked == value)
            {
                return;
            }

            isChecked = value;

            if(isSilent == false)
            {
                CheckedChanged?.Invoke(value);
            }
            ViewRefreshed?.Invoke();
        }

        private void OnValidate()
        {
            SetIsChecked(this.isChecked);
        }
    }
}
