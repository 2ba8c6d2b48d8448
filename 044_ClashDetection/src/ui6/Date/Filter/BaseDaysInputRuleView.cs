/*
 * Base for rule views whose rule needs a day count typed into a field. The field accepts up to
 * three digits, and each edit is parsed into the nullable value that subclasses read and also asks
 * for this rule to be selected. The field is interactive and hit-testable only while the rule is
 * toggled on, so Awake and Toggle both re-apply that state. Clicking the rule focuses the field.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter
{
    public abstract class BaseDaysInputRuleView : BaseRuleView
    {
        [SerializeField] private InputField input;
        [SerializeField] private Graphic[] inputGraphics;

        private const int MAX_INPUT_DIGITS = 3;

        /// <summary>
        /// Null while the field is empty; the three-digit limit caps it at 999, well within ushort.
        /// </summary>
        protected ushort? value;


        protected override void Awake()
        {
            base.Awake();

            if (inputGraphics == null || inputGraphics.Length == 0)
            {
                // Without configured graphics, every Graphic under the field is used, so
                // raycasting can be switched for all of them.
                inputGraphics = input.GetComponentsInChildren<Graphic>();
            }

            input.characterLimit = MAX_INPUT_DIGITS;
            input.onValidateInput = Input_OnValidate;
            input.onValueChanged.AddListener(Input_OnValueChanged);

            RefreshInputInteractable();
        }


        protected void Refresh(ushort? value)
        {
            this.value = value;

            var strValue = value?.ToString();
            // Sets the text without raising onValueChanged, so a programmatic refresh doesn't
            // request selection.
            input.SetTextWithoutNotify(strValue);
        }

        public override void Toggle(bool state)
        {
            base.Toggle(state);
            RefreshInputInteractable();
        }

        private void RefreshInputInteractable()
        {
            input.interactable = IsToggled;
            SetInputRaycastable(IsToggled);
        }

        protected override void OnClick()
        {
            base.OnClick();

            if (!input.isFocused)
            {
                input.ActivateInputField();
            }
        }

        private void Input_OnValueChanged(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                value = null;
            }
            else if (ushort.TryParse(strValue, out ushort intValue))
            {
                value = intValue;
            }

            DispatchShouldBecomeSelected();
        }

        private char Input_OnValidate(string text, int charIndex, char addedChar)
        {
            if (char.IsDigit(addedChar))
            {
                return addedChar;
            }
            else
            {
                // Returning the null character makes the InputField drop the typed character, so
                // only digits get in.
                return '\0';
            }
        }

        private void SetInputRaycastable(bool value)
        {
            foreach (var graphic in inputGraphics)
            {
                graphic.raycastTarget = value;
            }
        }


        public override bool HasValidData => value != null;
    }
}
