/*
 * An InputField that raises OnBeforeActiveInput just before activation and can collapse the
 * selection afterwards. SetTextBypassValidation sets text with both validators switched off, then
 * puts them back.
 */
using System;

namespace TestFit
{
    public sealed class TestFitInputField : UnityEngine.UI.InputField
    {
        public bool removeSelectionAfterActivateInput;
        public event Action OnBeforeActiveInput;

        protected override bool ActivateInputFieldInternal()
        {
            OnBeforeActiveInput?.Invoke();

            var result = base.ActivateInputFieldInternal();

            // Putting the select position on the caret drops any selection made by activation, so
            // the next keystroke inserts text instead of replacing it.
            if (removeSelectionAfterActivateInput)
                caretSelectPositionInternal = caretPositionInternal;

            return result;
        }

        public void SetTextBypassValidation(string value, bool sendCallback = true)
        {
            // The saved validators are restored right after SetText, so only this one assignment
            // skips validation.
            var oldOnValidate = onValidateInput;
            var oldCharValidation = characterValidation;
            onValidateInput = null;
            characterValidation = CharacterValidation.None;

            SetText(value, sendCallback);
            onValidateInput = oldOnValidate;
            characterValidation = oldCharValidation;
        }


    }
}
