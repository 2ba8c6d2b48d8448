/*
 * Edits a relative date: a signed whole-number offset in days, weeks or months. The text field
 * takes up to three digits, the sign comes from positiveToggle, and a units button cycles the
 * unit. Every edit rebuilds Value from these controls and raises OnValueChanged only when the
 * result differs. RefreshFromData and Clear set the controls and Value directly and raise no
 * event. Unit labels follow the current language.
 */
using aux;
using Date;
using Localization;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter
{
    public class RelativeDateDataPickerTab : MonoBehaviour
    {
        /// <summary>
        /// Three digits cap the magnitude at 999, so parsing the text cannot overflow.
        /// </summary>
        private const int MAX_INPUT_DIGITS = 3;

        [SerializeField]
        private RectTransform container;

        [SerializeField]
        private ToggleButton6 positiveToggle;

        [SerializeField]
        private InputField input;
        [SerializeField]
        private Button unitsButton;
        [SerializeField]
        private ZText unitsButtonLabel;
        [SerializeField]
        private ZText currentUnitLabel;

        /// <summary>
        /// Sign used after Clear; set by the owning picker for the rule set in use.
        /// </summary>
        private bool isPositiveByDefault;
        private DateDataUnits units;

        public event System.Action OnValueChanged;

        public IDateData Value { get; private set; }

        private void Awake()
        {
            input.characterLimit = MAX_INPUT_DIGITS;
            input.onValidateInput = Input_OnValidate;
            input.onValueChanged.AddListener(Input_OnValueChanged);
            // Rebuilding again when editing ends catches a final text that did not trigger a
            // value-change callback.
            input.onEndEdit.AddListener(_ => RefreshValueFromComponents());

            positiveToggle.OnClick.AddListener(PositiveToggle_OnClick);
            unitsButton.onClick.AddListener(UnitsButton_OnClick);

            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshUnitsLabels;
        }

        private void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshUnitsLabels;
        }

        public void SetDefaultPositive(bool isRelativePositiveByDefault)
        {
            isPositiveByDefault = isRelativePositiveByDefault;
        }

        public void Show()
        {
            container.gameObject.SetActive(true);
        }

        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        /// <summary>
        /// The field shows the absolute offset and the toggle shows the sign. Example: -12 weeks
        /// shows "12" with the toggle off. An offset of 0 leaves the toggle as it was. The text is
        /// set without notification, so no rebuild or event follows.
        /// </summary>
        public void RefreshFromData(DerivativeDateData dateData)
        {
            var offset = dateData.TimeOffset;

            var input = Mathf.Abs(offset).ToString();
            this.input.SetTextWithoutNotify(input);

            if (offset > 0)
            {
                positiveToggle.SetState(true);
            }
            else if (offset < 0)
            {
                positiveToggle.SetState(false);
            }

            this.units = dateData.TimeOffsetUnits;
            RefreshUnitsLabels();

            Value = dateData;
        }

        /// <summary>
        /// Restores the default sign and days as the unit; Value becomes null without an event.
        /// </summary>
        public void Clear()
        {
            input.SetTextWithoutNotify(string.Empty);
            positiveToggle.SetState(isPositiveByDefault);

            units = DateDataUnits.Days;
            RefreshUnitsLabels();

            Value = null;
        }

        /// <summary>
        /// Steps to the next unit in enum order and wraps to Days after passing Month.
        /// </summary>
        private void UnitsButton_OnClick()
        {
            var nextUnits = units + 1;

            if (nextUnits > DateDataUnits.Month)
            {
                nextUnits = DateDataUnits.Days;
            }

            this.units = nextUnits;
            RefreshUnitsLabels();

            RefreshValueFromComponents();
        }

        private void PositiveToggle_OnClick()
        {
            positiveToggle.SetState(!positiveToggle.IsOn.Value);
            RefreshValueFromComponents();
        }

        private void Input_OnValueChanged(string arg0)
        {
            RefreshValueFromComponents();
        }

        /// <summary>
        /// Returning '\0' rejects the character, so only digits get in and no minus sign can be
        /// typed.
        /// </summary>
        private char Input_OnValidate(string text, int charIndex, char addedChar)
        {
            if (char.IsDigit(addedChar))
            {
                return addedChar;
            }

            return '\0';
        }

        /// <summary>
        /// Empty text gives a null Value. Otherwise the toggle applies the sign, for example "12"
        /// with the toggle off and Week as the unit gives an offset of -12 weeks. The change check
        /// handles either side being null before comparing with IsSame.
        /// </summary>
        private void RefreshValueFromComponents()
        {
            var previousValue = Value;
            var isPositive = positiveToggle.IsOn.Value;

            if (string.IsNullOrEmpty(input.text) || !int.TryParse(input.text, out int intValue))
            {
                Value = null;
            }
            else
            {
                Value = new DerivativeDateData(isPositive ? intValue : -intValue, units);
            }

            var isChanged = (Value == null && previousValue != null) || (Value != null && previousValue == null) || (Value != null && !Value.IsSame(previousValue));
            if (isChanged)
            {
                OnValueChanged?.Invoke();
            }
        }

        /// <summary>
        /// Units outside the three handled cases show the error title on both labels.
        /// </summary>
        private void RefreshUnitsLabels()
        {
            switch (units)
            {
                case DateDataUnits.Month:
                    {
                        unitsButtonLabel.text = UserText.Months;
                        currentUnitLabel.text = UserText.CurrentMonth;
                    }
                    break;
                case DateDataUnits.Week:
                    {
                        unitsButtonLabel.text = UserText.Weeks;
                        currentUnitLabel.text = UserText.CurrentWeek;
                    }
                    break;
                case DateDataUnits.Days:
                    {
                        unitsButtonLabel.text = UserText.Days;
                        currentUnitLabel.text = UserText.CurrentDay;
                    }
                    break;
                default:
                    unitsButtonLabel.text = UserText.ErrorTitle;
                    currentUnitLabel.text = UserText.ErrorTitle;
                    break;
            }
        }
    }
}
