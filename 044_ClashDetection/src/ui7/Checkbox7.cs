/*
 * Holds a three-way checkbox state (None, Checked, Mixed) next to a plain checked flag and keeps
 * the two in step. Clicks from the Unity Button reach OnClick, which picks the next state and
 * passes it to SetState. Code can also set the flag with SetIsChecked, or set the state directly
 * or from an AmountEnum. Each real change raises ViewRefreshed, which the style controller uses to
 * repaint, while the silent flag holds back only the CheckedChanged and StateChanged
 * notifications.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static HelperV5;

namespace ui7
{
    public class Checkbox7 : MonoBehaviour
    {
        [SerializeField]
        private bool isChecked = false;
        [SerializeField]
        private Button button = null;
        [SerializeField]
        private InteractableBehaviour interactableBehaviour = null;

        public event Action ViewRefreshed;
        public event Action<bool> CheckedChanged;
        public event Action<CheckboxStatesEnum> StateChanged;

        public bool IsChecked => isChecked;

        /// <summary>
        /// Starts as None and is set from the serialized flag in Awake; isChecked is true exactly
        /// when State is Checked, so Mixed and None both read as unchecked.
        /// </summary>
        public CheckboxStatesEnum State { get; private set; } = CheckboxStatesEnum.None;

        public bool IsInteractable => interactableBehaviour.IsInteractable;

        public void SetInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }

        private void Awake()
        {
            State = isChecked ? CheckboxStatesEnum.Checked : CheckboxStatesEnum.None;
            button.onClick.AddListener(OnClick);
        }

        private void OnClick()
        {
            CheckboxStatesEnum nextState;
            // A click never leads to Mixed: Checked and Mixed both clear to None and None goes to
            // Checked, so Mixed can only come from SetState.
            switch (State)
            {
                case CheckboxStatesEnum.Checked:
                    nextState = CheckboxStatesEnum.None;
                    break;
                case CheckboxStatesEnum.Mixed:
                    nextState = CheckboxStatesEnum.None;
                    break;
                case CheckboxStatesEnum.None:
                    nextState = CheckboxStatesEnum.Checked;
                    break;
                default:
                    nextState = CheckboxStatesEnum.None;
                    break;
            }

            SetState(nextState);
        }

        public void SetIsChecked(bool value, bool silent = false)
        {
            // Compares the flag, not State, so with State Mixed (flag false) a call with false
            // returns here and Mixed stays.
            if (isChecked == value)
            {
                return;
            }

            isChecked = value;
            // State moves here but StateChanged is not raised; only CheckedChanged and
            // ViewRefreshed report the change.
            State = isChecked ? CheckboxStatesEnum.Checked : CheckboxStatesEnum.None;
            if (!silent)
            {
                CheckedChanged?.Invoke(value);
            }
            ViewRefreshed?.Invoke();
        }

        public void SetState(CheckboxStatesEnum state, bool silent = false)
        {
            if (State == state)
            {
                return;
            }

            State = state;
            // Kept so CheckedChanged fires only when the flag really flips; going from Mixed to
            // None changes State but not the flag, so only StateChanged is raised.
            var wasChecked = isChecked;
            isChecked = state == CheckboxStatesEnum.Checked;

            if (!silent)
            {
                StateChanged?.Invoke(state);
                if (wasChecked != isChecked)
                {
                    CheckedChanged?.Invoke(isChecked);
                }
            }
            ViewRefreshed?.Invoke();
        }

        public void SetState(AmountEnum amount, bool silent = false)
        {
            // All maps to Checked and Any to Mixed; None and any other value fall back to None.
            var state = amount switch
            {
                AmountEnum.All => CheckboxStatesEnum.Checked,
                AmountEnum.Any => CheckboxStatesEnum.Mixed,
                AmountEnum.None => CheckboxStatesEnum.None,
                _ => CheckboxStatesEnum.None,
            };

            SetState(state, silent);
        }

        /// <summary>
        /// Shows the serialized flag in the editor by bringing State in line with isChecked.
        /// </summary>
        private void OnValidate()
        {
            // The inspector has already written isChecked when this runs, so inside SetState the
            // old and new flag match and only StateChanged and ViewRefreshed fire, not
            // CheckedChanged.
            if (this.isChecked != (State == CheckboxStatesEnum.Checked))
            {
                SetState(this.isChecked ? CheckboxStatesEnum.Checked : CheckboxStatesEnum.None);
            }
        }
    }
}
