/*
 * Edits one float through a text field paired with an unfolding slider. Typed text is accepted
 * only when it is empty or parses as a float; committed text sets Value, with empty text meaning
 * 0. A change of Value writes the number back into the field and raises OnValueWasChandged, unless
 * it was made through ValueSilent. The ToggleButton on the same object shows the slider's unfolded
 * state as 1 or 0, and the slider's unfolded and modifier events are raised again from this
 * component.
 */
namespace ui.text
{
    using System;
    using ui.common;
    using UnityEngine;

    [RequireComponent(typeof(ToggleButton))]
    public class FloatInputWithSlider : MonoBehaviour
    {
        [SerializeField] UnfoldingSlider sliderControl = default;
        [SerializeField] TextControl inputControl = default;

        ToggleButton inputStateControl;

        public Action<float> OnValueWasChandged;

        public IFormatProvider FormatProvider
        {
            get => inputControl.FormatProvider;
            set => this.inputControl.FormatProvider = value;
        }

        protected virtual void Awake()
        {
            inputStateControl = GetComponent<ToggleButton>();

            // Rejects edits that cannot parse, such as "1.2.", while still allowing the field to
            // be emptied.
            inputControl.ShouldChangeValue += (from, to) => string.IsNullOrEmpty(to) || float.TryParse(to, out _);
            inputControl.valueChangeCallback += (e) =>
            {
                // The value starts at 0, so empty text sets Value to 0. Text that cannot parse
                // returns with Value unchanged.
                float value = 0;
                if (!string.IsNullOrEmpty(inputControl.Value) && !float.TryParse(inputControl.Value, out value))
                {
                    return;
                }
                Value = value;
            };

            sliderControl.OnIsUnfoldedWasChandged += FierOnIsUnfoldedWasChandged;
            sliderControl.OnValueModifierWasChandged += FierOnValueModifierWasChandged;

            sliderControl.OnIsUnfoldedWasChandged += (unfolded) => inputStateControl.CurrentState = unfolded ? 1 : 0;

            // Refresh skips hidden controls, so the field is brought back in sync when the toggle
            // is enabled.
            inputStateControl.enableCallback += (e) => Refresh();
        }

        protected virtual void Start()
        {
            Refresh();
        }

        private void Refresh()
        {
            // Changes made while hidden appear on the next enable callback, or in Start.
            if (!iGUIHelper.IsVisible(inputStateControl))
                return;

            inputControl.ValueSilent = Value.ToString();
            inputStateControl.CurrentState = sliderControl.IsUnfolded ? 1 : 0;
        }

        /// <summary>
        /// Write-only, and applies the same flag to the field, the slider and the toggle.
        /// </summary>
        public bool Passive
        {
            set
            {
                inputControl.Passive = value;
                sliderControl.Passive = value;
                inputStateControl.Passive = value;
            }
        }

        public bool Blocked
        {
            set
            {
                inputControl.Blocked = value;
                inputStateControl.Blocked = value;
                sliderControl.Blocked = value;
            }
        }

        public event Action<bool> OnIsUnfoldedWasChandged;
        private void FierOnIsUnfoldedWasChandged(bool value)
        {
            OnIsUnfoldedWasChandged?.Invoke(value);
        }

        public event Action<float> OnValueModifierWasChandged;
        private void FierOnValueModifierWasChandged(float value)
        {
            OnValueModifierWasChandged?.Invoke(value);
        }

        float _value;

        public float Value
        {
            get => _value;
            set => SetValue(value, false);
        }

        public float ValueSilent
        {
            get => _value;
            set => SetValue(value, true);
        }

        /// <summary>
        /// Values that are approximately equal, such as 0.5 and 0.5000001, change nothing: there is
        /// no refresh and no event. Silent only suppresses the event; Refresh still runs.
        /// </summary>
        private void SetValue(float value, bool silent)
        {
            if (Mathf.Approximately(_value, value))
                return;

            _value = value;
            Refresh();

            if (!silent)
                OnValueWasChandged?.Invoke(_value);
        }
    }
}
