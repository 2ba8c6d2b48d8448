/*
 * Displays a grid-intersection proximity row made of a toggle, a distance input field with a units
 * caption, an edit button and an optional warning. Distances go in and come out in feet through
 * SetFeets and Feets. The field itself shows them in feet or meters, depending on the global
 * linear unit setting, which is read again on every call. Toggle and edit clicks are passed on as
 * the OnToggleButtonClicked and OnEditButtonClicked events.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using ui6;

namespace ClashDetection
{
    public class AllGridIntersectionsWithin : MonoBehaviour
    {
        private const int NormalHeight = 32;
        private const int WarningHeight = 60;
        /// <summary>
        /// Conversion factor between the stored feet value and the meters shown in the field; feet
        /// divided by it gives meters.
        /// </summary>
        private const float FeetPerMeter = 3.28084f;

        [SerializeField] private LayoutElement layoutElement;
        [SerializeField] private ToggleButton6 toggle;
        [SerializeField] private InputField inputField;
        [SerializeField] private Text unitsCaption;
        [SerializeField] private Button buttonEdit;

        [SerializeField] private GameObject warningIcon;
        [SerializeField] private GameObject warningMessageContent;
        [SerializeField] private Text warningMessageCaption;

        public event Action OnToggleButtonClicked;
        public event Action OnEditButtonClicked;

        public bool IsOn => toggle.IsOn.Value;

        /// <summary>
        /// Parses and converts the field text on every access, so it reflects whatever the user has
        /// typed rather than the last SetFeets value.
        /// </summary>
        public float Feets => GetFeetsFromInputField();

        private void Awake()
        {
            toggle.OnClick.AddListener(() => OnToggleButtonClicked?.Invoke());
            buttonEdit.onClick.AddListener(() => OnEditButtonClicked?.Invoke());
        }

        public void Refresh(bool isOn)
        {
            toggle.SetState(isOn);
        }

        public void SetIsInteractable(bool value)
        {
            toggle.SetInteractable(value);
            inputField.interactable = value;
        }

        public void SetFeets(float feets)
        {
            // The caption is updated before the number so both use the same feet-or-meters
            // decision.
            RefreshUnitCaption();
            FillInputFieldWithCurrentUnits(feets);
        }

        public void RefreshWarning(bool enabled, string message = "")
        {
            warningIcon.SetActive(enabled);
            warningMessageContent.SetActive(enabled);
            warningMessageCaption.text = message;

            // The row grows from 32 to 60 units high while a warning is shown so the message has
            // room; both minHeight and preferredHeight change so the parent layout follows.
            int height = enabled ? WarningHeight : NormalHeight;
            layoutElement.minHeight = height;
            layoutElement.preferredHeight = height;
        }

        private void RefreshUnitCaption()
        {
            unitsCaption.text = GetUnitsSuffix();
        }

        public void SetIsEditButtonEnabled(bool value)
        {
            buttonEdit.gameObject.SetActive(value);
        }

        #region Units
        private void FillInputFieldWithCurrentUnits(float feets)
        {
            string valueString = string.Empty;

            if (IsCurrentSettingsFeets())
            {
                valueString = feets.ToString();
            }
            else
            {
                // Example: 32.8084 feet under a meter setting shows 10 (32.8084 / 3.28084).
                valueString = (feets / FeetPerMeter).ToString();
            }

            inputField.text = valueString;
        }

        private float GetFeetsFromInputField()
        {
            string inputFieldValue = inputField.text;
            float parsedValue = 0.0f;
            // Empty or unparsable text counts as zero rather than throwing.
            if (!float.TryParse(inputFieldValue, out parsedValue))
            {
                parsedValue = 0.0f;
            }

            if (IsCurrentSettingsFeets())
            {
                return parsedValue;
            }

            // Example: typing 10 under a meter setting yields 32.8084 feet.
            return parsedValue * FeetPerMeter;
        }

        private bool IsCurrentSettingsFeets()
        {
            var currentSettingsUnits = UnitsConverter.CurrentLinearUnits;

            // Millimeter settings are treated like meters here, so values are shown and read in
            // meters; any other unit logs an error and also falls back to meters.
            switch (currentSettingsUnits)
            {
                case settings.UnitsEnum.Feet:
                case settings.UnitsEnum.FeetFractional:
                    return true;
                case settings.UnitsEnum.Meter:
                case settings.UnitsEnum.Milimeter:
                    return false;
                default:
                    Debug.LogError("Unhandled units");
                    return false;
            }
        }

        private string GetUnitsSuffix()
        {
            if (IsCurrentSettingsFeets())
            {
                return UnitsConverter.FeetCaption;
            }

            return UnitsConverter.MetersCaption;
        }
        #endregion
    }
}
