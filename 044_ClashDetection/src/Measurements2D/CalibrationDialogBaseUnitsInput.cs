/*
 * Wraps an InputField that holds a length in units of type T. Subclasses supply parsing,
 * formatting, unit comparison and conversion through decimal feet. Typing parses the text into
 * currentValue, which becomes null when the text is empty or fails to parse, records it as the
 * last input with its units, and raises OnValueChanged. Ending an edit rewrites the text in the
 * subclass's format. Init must run before field events are handled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    [Serializable]
    public abstract class CalibrationDialogBaseUnitsInput<T>
    {
        public event Action OnValueChanged;

        [SerializeField]
        InputField input;

        /// <summary>
        /// lastInputUnits and lastInputValue hold the value as last typed or set, and unit switches
        /// convert from them.
        /// </summary>
        T currentUnits;
        T lastInputUnits;

        double? currentValue;
        public double? CurrentValue => currentValue;

        double? lastInputValue;

        public bool HasText => !string.IsNullOrEmpty(input.text);

        public void Init()
        {
            input.onValueChanged.AddListener(Input_OnValueChanged);
            input.onEndEdit.AddListener(Input_OnEndEdit);
        }

        public void SetCurrentUnits(T units)
        {
            currentUnits = units;

            // Conversion starts from the last input, not the current value. For example, if 12 is
            // typed in inches and the units switch to feet, and the subclass uses 12 inches per
            // foot, 1 foot is shown. Switching back to inches shows exactly 12 again, because the
            // last input is never updated here.
            if (IsSame(currentUnits, lastInputUnits) || !lastInputValue.HasValue)
            {
                currentValue = lastInputValue;
            }
            else if(lastInputValue.HasValue)
            {
                var decimalFeetValue = ConvertUnitsToDecimalFeet(lastInputValue.Value, lastInputUnits);
                var convertedValue = ConvertDecimalFeetToUnits(decimalFeetValue, currentUnits);
                currentValue = convertedValue;
            }

            RefreshInputTextFromCurrentValue();
        }

        public void SetValueInCurrentUnits(double? value)
        {
            currentValue = value;
            RefreshInputTextFromCurrentValue();
            // A value set from code becomes the new base for later unit switches.
            RefreshLastInputDataFromCurrentValue();
        }

        private void Input_OnValueChanged(string inputStr)
        {
            if (!string.IsNullOrEmpty(inputStr))
            {
                // Text that fails to parse leaves currentValue null, but the typed text stays in
                // the field until editing ends.
                if (TryParseValue(inputStr, currentUnits, out var value))
                {
                    currentValue = value;
                }
                else
                {
                    currentValue = null;
                }
            }
            else
            {
                currentValue = null;
            }

            // The typed value and the units current at that moment become the base for later unit
            // conversions.
            RefreshLastInputDataFromCurrentValue();

            OnValueChanged?.Invoke();
        }

        private void Input_OnEndEdit(string inputStr)
        {
            // Ending an edit reformats the text; text that did not parse is cleared, because
            // currentValue is then null.
            RefreshInputTextFromCurrentValue();
        }

        void RefreshInputTextFromCurrentValue()
        {
            string text = null;

            if (currentValue.HasValue)
            {
                text = FormatValue(currentValue.Value, currentUnits);
            }

            // Writing without notify keeps this from re-entering Input_OnValueChanged, which would
            // overwrite the last input; null text empties the field.
            input.SetTextWithoutNotify(text);
        }

        void RefreshLastInputDataFromCurrentValue()
        {
            lastInputValue = currentValue;
            lastInputUnits = currentUnits;
        }

        protected abstract bool TryParseValue(string inputStr, T units, out double valueInSpecifiedUnits);
        protected abstract string FormatValue(double valueInSpecifiedUnits, T units);

        protected abstract double ConvertDecimalFeetToUnits(double decimalFeetValue, T units);
        protected abstract double ConvertUnitsToDecimalFeet(double valueInSpecifiedUnits, T units);

        protected abstract bool IsSame(T units, T other);
    }
}
