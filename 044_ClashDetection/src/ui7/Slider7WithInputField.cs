/*
 * Extends Slider7 with a text field that shows the current value and accepts typed values. The
 * value view hook writes the value as text in the current culture, and when editing ends the text
 * is parsed and assigned to Value, which converts, clamps and notifies like a slider move. The
 * field's content type follows the value type and its character limit comes from the inspector.
 */
using System.Globalization;
using UnityEngine;

namespace ui7
{
    public class Slider7WithInputField : Slider7
    {
        [Space]
        [SerializeField]
        private InputField7 inputField = null;
        [SerializeField]
        private int inputFieldCharactersLimit;

        protected override void Awake()
        {
            base.Awake();

            inputField.InputField.onEndEdit.AddListener(InputFieldEndEditHandler);
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            RefreshInputFieldLimit(inputFieldCharactersLimit);
        }

        public override void RefreshSliderValues(eValueType type, float value, float minValue, float maxValue, int steps = 0)
        {
            // Set before the base call because the base ends by assigning Value, which writes the
            // text into a field already set for decimals or integers.
            inputField.InputField.contentType = type == eValueType.Float ? UnityEngine.UI.InputField.ContentType.DecimalNumber : UnityEngine.UI.InputField.ContentType.IntegerNumber;
            base.RefreshSliderValues(type, value, minValue, maxValue, steps);
        }


        public void RefreshInputFieldLimit(int charactersLimit)
        {
            inputField.InputField.characterLimit = charactersLimit;
        }

        protected override void RefreshValueView()
        {
            base.RefreshValueView();

            var str = Value.ToString(CultureInfo.CurrentCulture);
            // Written only on change, so the field's text is not reset when it already shows this
            // value.
            if (inputField.InputField.text != str)
            {
                inputField.InputField.text = str;
            }
        }

        private void InputFieldEndEditHandler(string value)
        {
            Value = FloatParse(value);
        }

        private static float FloatParse(string text)
        {
            var currentCulture = CultureInfo.CurrentCulture;
            var numberStyles = NumberStyles.Float;

            if (float.TryParse(text, numberStyles, currentCulture, out var result))
            {
                return result;
            }

            // Fallback: both comma and dot become the culture's decimal separator, so either can
            // be typed as the decimal mark.
            text = text.Replace(",", currentCulture.NumberFormat.NumberDecimalSeparator);
            text = text.Replace(".", currentCulture.NumberFormat.NumberDecimalSeparator);

            // now if "23.13" has using in ru culture we will get result = 23.13
            float.TryParse(text, numberStyles, currentCulture, out result);
            // If both parses fail, TryParse leaves result at 0, so Value becomes 0 and is then
            // clamped into range.
            return result;
        }

        public override void SetIsInteractable(bool value)
        {
            base.SetIsInteractable(value);

            // Keeps the text field's interactability in step with the slider's.
            inputField.SetInteractable(value);
        }
    }
}
