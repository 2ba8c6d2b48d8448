/*
 * Binds display-unit preferences from SettingsService.Instance.CurrentSettings in Start: linear
 * units, fractional precision, decimal places and angular units. The fractional precision button
 * is visible only while linear units are feet and inches, driven by a mapped boolean passed to
 * SetActive. Decimal precision reaches the slider as an int by casting its enum, and a label shows
 * a sample number pattern for the chosen number of places. The three dropdowns share one list and
 * element prefab, and their titles are refreshed on language change by a handler added in Start
 * and removed in OnDestroy.
 */
using Evvirel;
using System.Collections.Generic;
using System.Globalization;
using aux;
using settings;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.preferences
{
    public class DisplayUnitsPreferencesScreen7 : PreferencesScreen7Base
    {
        /// <summary>
        /// The slider is bound with min 0, max 6 and six sections, one for each whole number of
        /// decimal places.
        /// </summary>
        const int DecimalPrecisionMinSliderValue = 0;
        const int DecimalPrecisionMaxSliderValue = 6;
        const int DecimalPrecisionSliderSectionsCount = 6;

        [SerializeField] DropdownList7 dropdownList;
        [SerializeField] private ContextMenuDropdownListElement7 dropdownElementPrefab;

        [SerializeField] DropdownToggle7 linearUnitsButton;
        [SerializeField] DropdownToggle7 fractionalPrecisionButton;

        [SerializeField] private Slider7 decimalPlacesSlider;
        [SerializeField] private Text decimalPlacesLabel;

        [SerializeField] DropdownToggle7 angularUnitsButton;

        private Dropdown7<UnitsEnum, DropdownList7ItemPresenterWithPreferredWidth<UnitsEnum>> _linearUnitsDropdown;
        private Dropdown7<FeetAccuracyEnum, DropdownList7ItemPresenterWithPreferredWidth<FeetAccuracyEnum>> _fractionalPrecisionDropdown;
        private Dropdown7<AngularUnitsEnum, DropdownList7ItemPresenterWithPreferredWidth<AngularUnitsEnum>> _angularUnitsDropdown;




        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetDisplayUnits();
        }

        private void Start()
        {
            ApplicationOptions settings = SettingsService.Instance.CurrentSettings;
            
            settings.CurrentLanguage.OnChanged += OnLanguageChanged;

            // Only these four units are offered, in this order.
            List<UnitsEnum> units = new List<UnitsEnum>() { UnitsEnum.unit_metric_meter, UnitsEnum.unit_metric_millimetre, UnitsEnum.unit_metric_feet, UnitsEnum.unit_imperial_fractionalFeet };
            _linearUnitsDropdown = new Dropdown7<UnitsEnum, DropdownList7ItemPresenterWithPreferredWidth<UnitsEnum>>(linearUnitsButton, dropdownList);
            UI7Bindings.Bind(_linearUnitsDropdown, settings.LinearUnits, units, GetLinearUnitsCaption, dropdownElementPrefab);

            // Maps LinearUnits to true only for unit_imperial_fractionalFeet and feeds the result
            // to SetActive on the fractional precision button, so the button is hidden for meters,
            // millimetres and plain feet.
            TypeHelperShared.SetHandlerAndCall(settings.LinearUnits.Map(unitType => unitType == UnitsEnum.unit_imperial_fractionalFeet),
                fractionalPrecisionButton.gameObject.SetActive);

            // Every FeetAccuracyEnum value is offered, so GetFractionPrecisionCaption needs a case
            // for each.
            IReadOnlyList<FeetAccuracyEnum> feetAccuracys = aux.EnumUtil.GetValues<FeetAccuracyEnum>();
            _fractionalPrecisionDropdown = new Dropdown7<FeetAccuracyEnum, DropdownList7ItemPresenterWithPreferredWidth<FeetAccuracyEnum>>(fractionalPrecisionButton, dropdownList);
            UI7Bindings.Bind(_fractionalPrecisionDropdown, settings.FractionPrecision2, feetAccuracys, GetFractionPrecisionCaption, dropdownElementPrefab);

            // Forward, the precision enum is cast to its int; back, the slider's int goes through
            // FromInt with METER_0001 as the second argument. The previous value passed to the
            // lambda is ignored, and the lambda is static so it captures nothing.
            var sliderPropertyGetter = settings.DecimalPrecision.MapTwoWay(accuracyType => (int)accuracyType, static (val, _) => val.FromInt(MeterAccuracyEnum.METER_0001));
            UI7Bindings.Bind(decimalPlacesSlider, sliderPropertyGetter, DecimalPrecisionMinSliderValue, DecimalPrecisionMaxSliderValue, DecimalPrecisionSliderSectionsCount);

            // The caption follows the slider's int, so moving the slider to 3 shows "0.000" under
            // a culture whose decimal separator is a dot.
            var sliderCaptionGetter = sliderPropertyGetter.Map(GenerateDecimalPrecisionTemplate);
            UI7Bindings.Bind(decimalPlacesLabel, sliderCaptionGetter);
            
            // Only radians and degrees are offered.
            List<AngularUnitsEnum> angularUnits = new List<AngularUnitsEnum>() { AngularUnitsEnum.Radians, AngularUnitsEnum.Degrees };
            _angularUnitsDropdown = new Dropdown7<AngularUnitsEnum, DropdownList7ItemPresenterWithPreferredWidth<AngularUnitsEnum>>(angularUnitsButton, dropdownList);
            UI7Bindings.Bind(_angularUnitsDropdown, settings.AngularUnits, angularUnits, GetAngularUnitsName, dropdownElementPrefab);
        }

        /// <summary>
        /// All three titles are refreshed, including the fractional precision one while its button
        /// is hidden.
        /// </summary>
        private void OnLanguageChanged(LanguageId _)
        {
            _linearUnitsDropdown.UpdateToggleButtonTitle();
            _angularUnitsDropdown.UpdateToggleButtonTitle();
            _fractionalPrecisionDropdown.UpdateToggleButtonTitle();
        }

        private void OnDestroy()
        {
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged -= OnLanguageChanged;
        }

        static string GetAngularUnitsName(AngularUnitsEnum angularUnitType)
        {
            return angularUnitType switch
            {
                AngularUnitsEnum.Radians => "Radians".LocalizeString(),
                AngularUnitsEnum.Degrees => "Degrees".LocalizeString(),
                _ => angularUnitType.GetInvalidEnumVariantErrorMessage()
            };
        }

        /// <summary>
        /// Returns the sample pattern for a number of places. For example, 3 with a comma separator
        /// gives "0,000", while 0 or any negative value gives "0".
        /// </summary>
        static string GenerateDecimalPrecisionTemplate(int precision)
        {
            if(precision > 0)
            {
                string decimalPartZeros = new string('0', precision);

                // The culture is read on each call, so the sample uses whatever separator is
                // current when the caption updates.
                string decimalSep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                string decimalPrecisionTemplate = "0" + decimalSep + decimalPartZeros;
                return decimalPrecisionTemplate;
            }

            return "0";
        }

        /// <summary>
        /// These are fixed fraction strings, not localized; FEET_1 and FEET_INCH_1 show different text.
        /// </summary>
        static string GetFractionPrecisionCaption(FeetAccuracyEnum accuracyValue)
        {
            return accuracyValue switch
            {
                FeetAccuracyEnum.FEET_1 => "1",
                FeetAccuracyEnum.FEET_INCH_1 => "1/1",
                FeetAccuracyEnum.FEET_INCH_2 => "1/2",
                FeetAccuracyEnum.FEET_INCH_4 => "1/4",
                FeetAccuracyEnum.FEET_INCH_8 => "1/8",
                FeetAccuracyEnum.FEET_INCH_16 => "1/16",
                FeetAccuracyEnum.FEET_INCH_32 => "1/32",
                FeetAccuracyEnum.FEET_INCH_64 => "1/64",
                FeetAccuracyEnum.FEET_INCH_128 => "1/128",
                FeetAccuracyEnum.FEET_INCH_256 => "1/256",
                _ => accuracyValue.GetInvalidEnumVariantErrorMessage()
            };
        }

        static string GetLinearUnitsCaption(UnitsEnum unitsType)
        {
            // Values without a case get their text from GetInvalidEnumVariantErrorMessage.
            return unitsType switch
            {
                UnitsEnum.unit_imperial_fractionalFeet => "Feet and inches".LocalizeString(),
                UnitsEnum.unit_metric_meter => "Meters".LocalizeString(),
                UnitsEnum.unit_metric_millimetre => "Millimeters".LocalizeString(),
                UnitsEnum.unit_metric_feet => "Feet".LocalizeString(),
                _ => unitsType.GetInvalidEnumVariantErrorMessage()
            };
        }
    }
}
