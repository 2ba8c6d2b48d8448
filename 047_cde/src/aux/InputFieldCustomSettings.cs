/*
 * An immutable bundle of InputField settings that ApplyToInputField copies onto a field in one
 * call. The two constructors keep character validation and a custom validation delegate apart: one
 * leaves characterValidation at None, the other leaves customValidation null.
 */
using UnityEngine;
using UnityEngine.UI;

namespace aux
{
    public readonly struct InputFieldCustomSettings
    {
        public readonly InputField.LineType lineType;
        public readonly InputField.InputType inputType;
        public readonly TouchScreenKeyboardType keyboardType;
        /// <summary>
        /// This field is private, unlike the first three settings, so it is read only through
        /// ApplyToInputField.
        /// </summary>
        private readonly InputField.CharacterValidation characterValidation;
        private readonly InputField.OnValidateInput customValidation;

        public InputFieldCustomSettings(InputField.LineType lineType, InputField.InputType inputType,
            TouchScreenKeyboardType keyboardType, InputField.OnValidateInput customValidation)
        {
            this.lineType = lineType;
            this.inputType = inputType;
            this.keyboardType = keyboardType;
            this.characterValidation = InputField.CharacterValidation.None;
            this.customValidation = customValidation;
        }

        public InputFieldCustomSettings(InputField.LineType lineType, InputField.InputType inputType,
            TouchScreenKeyboardType keyboardType, InputField.CharacterValidation characterValidation)
        {
            this.lineType = lineType;
            this.inputType = inputType;
            this.keyboardType = keyboardType;
            this.characterValidation = characterValidation;
            this.customValidation = null;
        }

        public void ApplyToInputField(InputField inputField)
        {
            inputField.lineType = lineType;
            inputField.inputType = inputType;
            inputField.keyboardType = keyboardType;
            inputField.characterValidation = characterValidation;
            // All five values are written on every call, so settings built with a
            // CharacterValidation clear any onValidateInput delegate already on the field.
            inputField.onValidateInput = customValidation;
        }
    }
}
