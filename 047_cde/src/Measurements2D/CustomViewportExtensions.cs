/*
 * Turns scale settings into numbers and display text for the measurement viewport. Each preset
 * scale maps to a multiplier through a lazily built table and to a fixed caption through a second
 * table. A user-defined CustomScale becomes either an exact "page = scene" caption or an
 * approximate 1:N ratio computed by GetScaleValue. Page and scene unit enums get either full
 * localized names or short unit symbols, and unknown values give null captions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using aux;
using UnityEngine;
namespace Measurements2D
{
    public static class CustomViewportExtensions
    {
        /// <summary>
        /// Backing field for presetScaleValues. It stays null until the first access builds it.
        /// </summary>
        private static Dictionary<ePresetScale, double> _presetScaleValues;
        /// <summary>
        /// Exposes the presets through the scale table's keys, so a preset missing from that table
        /// is never offered.
        /// </summary>
        public static IEnumerable<ePresetScale> PresetScalesOrdered { get => presetScaleValues.Keys; }
        private static Dictionary<ePresetScale, double> presetScaleValues
        {
            get
            {
                // Built on first use and reused by later calls. Each value is scene length per
                // unit of page length. Metric presets use the ratio directly. Architectural
                // presets divide a 12-inch foot by the page fraction, e.g. 12 / (1/4) = 48 for
                // 1/4" = 1'. Engineering presets turn feet into inches, e.g. 10 feet = 120 inches.
                if (_presetScaleValues == null)
                    _presetScaleValues = new Dictionary<ePresetScale, double>
                    {
                        { ePresetScale.OneTo10, 10 },
                        { ePresetScale.OneTo20, 20 },
                        { ePresetScale.OneTo50, 50 },
                        { ePresetScale.OneTo100, 100 },
                        { ePresetScale.OneTo200, 200 },
                        { ePresetScale.OneTo250, 250 },
                        { ePresetScale.OneTo500, 500 },
                        { ePresetScale.OneTo1000, 1000 },

                        { ePresetScale.One32ndInchToOneFoot, 384 },
                        { ePresetScale.One16thInchToOneFoot, 192 },
                        { ePresetScale.Three32ndInchToOneFoot, 128 },
                        { ePresetScale.One8thInchToOneFoot, 96 },
                        { ePresetScale.Three16thInchToOneFoot, 64 },
                        { ePresetScale.QuarterInchToOneFoot, 48 },
                        { ePresetScale.Three8thInchToOneFoot, 32 },
                        { ePresetScale.HalfInchToOneFoot, 24 },
                        { ePresetScale.ThreeQuartersInchToOneFoot, 16 },
                        { ePresetScale.OneInchToOneFoot, 12 },
                        { ePresetScale.OneAndHalfInchToOneFoot, 8 },

                        { ePresetScale.OneInchTo10Feet, 120 },
                        { ePresetScale.OneInchTo20Feet, 240 },
                        { ePresetScale.OneInchTo30Feet, 360 },
                        { ePresetScale.OneInchTo40Feet, 480 },
                        { ePresetScale.OneInchTo50Feet, 600 },
                        { ePresetScale.OneInchTo60Feet, 720 },
                        { ePresetScale.OneInchTo70Feet, 840 },
                        { ePresetScale.OneInchTo80Feet, 960 },
                        { ePresetScale.OneInchTo90Feet, 1080 },
                        { ePresetScale.OneInchTo100Feet, 1200 }
                    };
                return _presetScaleValues;
            }
        }

        /// <summary>
        /// Built eagerly with the class, unlike the scale table. It holds a caption for each of the
        /// 29 presets in the scale table.
        /// </summary>
        private static Dictionary<ePresetScale, string> presetCaptions = new Dictionary<ePresetScale, string>
        {
            { ePresetScale.OneTo10, "1:10" },
            { ePresetScale.OneTo20, "1:20" },
            { ePresetScale.OneTo50, "1:50" },
            { ePresetScale.OneTo100, "1:100" },
            { ePresetScale.OneTo200, "1:200" },
            { ePresetScale.OneTo250, "1:250" },
            { ePresetScale.OneTo500, "1:500" },
            { ePresetScale.OneTo1000, "1:1000" },

            { ePresetScale.One32ndInchToOneFoot, "1/32\" = 1'" },
            { ePresetScale.One16thInchToOneFoot, "1/16\" = 1'" },
            { ePresetScale.Three32ndInchToOneFoot, "3/32\" = 1'" },
            { ePresetScale.One8thInchToOneFoot, "1/8\" = 1'" },
            { ePresetScale.Three16thInchToOneFoot, "3/16\" = 1'" },
            { ePresetScale.QuarterInchToOneFoot, "1/4\" = 1'" },
            { ePresetScale.Three8thInchToOneFoot, "3/8\" = 1'" },
            { ePresetScale.HalfInchToOneFoot, "1/2\" = 1'" },
            { ePresetScale.ThreeQuartersInchToOneFoot, "3/4\" = 1'" },
            { ePresetScale.OneInchToOneFoot, "1\" = 1'" },
            { ePresetScale.OneAndHalfInchToOneFoot, "1 1/2\" = 1'" },

            { ePresetScale.OneInchTo10Feet, "1\" = 10'" },
            { ePresetScale.OneInchTo20Feet, "1\" = 20'" },
            { ePresetScale.OneInchTo30Feet, "1\" = 30'" },
            { ePresetScale.OneInchTo40Feet, "1\" = 40'" },
            { ePresetScale.OneInchTo50Feet, "1\" = 50'" },
            { ePresetScale.OneInchTo60Feet, "1\" = 60'" },
            { ePresetScale.OneInchTo70Feet, "1\" = 70'" },
            { ePresetScale.OneInchTo80Feet, "1\" = 80'" },
            { ePresetScale.OneInchTo90Feet, "1\" = 90'" },
            { ePresetScale.OneInchTo100Feet, "1\" = 100'" }
        };
        public static string GetCaption(this ePresetScale preset)
        {
            // A preset without a caption logs an error and yields null, so callers must handle
            // null.
            if (presetCaptions.TryGetValue(preset, out string caption))
                return caption;
            Debug.LogErrorFormat("Caption not specified for preset: {0}", preset);
            return null;
        }
        public static string GetCaption(this CustomScale scale)
        {
            // A value with more than two decimal places, such as 0.125, makes the exact form too
            // long. In that case the scale is shown as a ratio rounded to a whole number, e.g.
            // 95.6 gives "≈1:96". Otherwise both sides are formatted in their own units.
            if (GetCountOfNumbersAfterDecimalSeparator(scale.PageValue) > 2 || GetCountOfNumbersAfterDecimalSeparator(scale.SceneValue) > 2)
                return string.Format("≈1:{0:0}", GetScaleValue(scale));
            else
                return string.Format("{0} = {1}", Measurement2DUnitsConverter.FormatPageSegmentToString(scale.PageValue, scale.PageUnits), Measurement2DUnitsConverter.FormatSceneSegmentToString(scale.SceneValue, scale.SceneUnits));
        }
        /// <summary>
        /// Counts the characters after the separator in the value's default string form, e.g. 2.5
        /// gives 1 and 3 gives 0.
        /// </summary>
        public static int GetCountOfNumbersAfterDecimalSeparator(double value)
        {
            // The separator is taken from the current culture because double.ToString() formats
            // with that same culture, so a culture that uses "," still finds its separator.
            string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            string convertedValue = value.ToString();
            int indexOfDecimalSeparator = convertedValue.IndexOf(decimalSeparator);
            if (indexOfDecimalSeparator > -1)
                return convertedValue.Substring(indexOfDecimalSeparator + 1).Length;
            return 0;
        }
        public static double ScaleValue(this ePresetScale preset, double value)
        {
            double scale = 1;
            // When the preset is missing, TryGetValue resets scale to 0. After the error is
            // logged, the result is therefore 0 rather than the unscaled value.
            if (!presetScaleValues.TryGetValue(preset, out scale))
                Debug.LogError(string.Format("Scale value not specified for preset: {0}", preset));
            // e.g. a length of 2 under 1:50 gives 100.
            return value * scale;
        }
        public static string GetCaption(this ePageUnits units)
        {
            string captionKey = null;
            switch (units)
            {
                case ePageUnits.Millimeters:
                    // These keys are English names passed to the localization lookup, not the text
                    // that is shown.
                    captionKey = "Millimeters";
                    break;
                case ePageUnits.Inches:
                    captionKey = "Inches";
                    break;
                default:
                    break;
            }
            // Only units with a key reach the localized lookup; any other value returns null.
            if (!string.IsNullOrEmpty(captionKey))
                return UserText.GetLocalizedString(captionKey);
            return null;
        }
        public static string GetCaption(this eSceneUnits units)
        {
            string captionKey = null;
            switch (units)
            {
                case eSceneUnits.Millimeters:
                    captionKey = "Millimeters";
                    break;
                case eSceneUnits.Meters:
                    captionKey = "Meters";
                    break;
                // Decimal feet is captioned simply as "Feet", while feet and inches gets its own
                // key.
                case eSceneUnits.DecimalFeet:
                    captionKey = "Feet";
                    break;
                case eSceneUnits.FeetAndInches:
                    captionKey = "Feet and inches";
                    break;
                case eSceneUnits.Inches:
                    captionKey = "Inches";
                    break;
                default:
                    break;
            }
            // As with page units, an unrecognized scene unit skips the lookup and returns null.
            if (!string.IsNullOrEmpty(captionKey))
                return UserText.GetLocalizedString(captionKey);
            return null;
        }

        /// <summary>
        /// Short captions are unit symbols from UnitsConverter and are not localized. Unknown units
        /// give null.
        /// </summary>
        public static string GetShortCaption(this ePageUnits units)
        {
            string captionKey = null;
            switch (units)
            {
                case ePageUnits.Millimeters:
                    captionKey = UnitsConverter.MillimetersCaption;
                    break;
                case ePageUnits.Inches:
                    captionKey = UnitsConverter.InchesCaption;
                    break;
                default:
                    break;
            }
            return captionKey;
        }
        public static string GetShortCaption(this eSceneUnits units)
        {
            string captionKey = null;
            switch (units)
            {
                case eSceneUnits.Millimeters:
                    captionKey = UnitsConverter.MillimetersCaption;
                    break;
                case eSceneUnits.Meters:
                    captionKey = UnitsConverter.MetersCaption;
                    break;
                case eSceneUnits.DecimalFeet:
                    captionKey = UnitsConverter.FeetCaption;
                    break;
                case eSceneUnits.FeetAndInches:
                    // Feet and inches shows both symbols, separated by a space.
                    captionKey = $"{UnitsConverter.FeetCaption} {UnitsConverter.InchesCaption}";
                    break;
                case eSceneUnits.Inches:
                    captionKey = UnitsConverter.InchesCaption;
                    break;
                default:
                    break;
            }
            return captionKey;
        }
        /// <summary>
        /// Both lengths are converted to decimal feet, so their units cancel and the result is a
        /// plain ratio of scene length to page length. With 1 inch taken as 1/12 foot, 1 inch = 10
        /// feet gives 10 / (1/12) = 120, which matches the 1" = 10' preset.
        /// </summary>
        public static double GetScaleValue(this CustomScale scale)
        {
            double sceneValueInDecimalFeet = Measurement2DUnitsConverter.ToDecimalFeet(scale.SceneValue, scale.SceneUnits);
            double pageValuePointInDecimalFeet = Measurement2DUnitsConverter.ToDecimalFeet(scale.PageValue, scale.PageUnits);
            // A zero page value gives infinity or NaN, because double division does not throw.
            return sceneValueInDecimalFeet / pageValuePointInDecimalFeet;
        }
    }
}
