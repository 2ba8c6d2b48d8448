/*
 * Converts lengths between decimal feet and the page units (inches, millimetres) and scene units
 * (millimetres, metres, feet, inches) used by 2D measurements, and formats them as strings. The
 * conversions are paired From/To methods using 12 inches, 304.8 millimetres and 0.3048 metres per
 * foot; an unknown unit logs an error and yields 0. The formatting overloads pick a suffix and an
 * accuracy per unit and delegate to UnitsConverter, with the input-string variants omitting the
 * suffix.
 */
using System;
using aux;
using settings;
using UnityEngine;

namespace Measurements2D
{
    public class Measurement2DUnitsConverter
    {
        /// <summary>
        /// Finest accuracies passed on to UnitsConverter, so scene values are not rounded coarser
        /// than these; millimetres are the exception below.
        /// </summary>
        private const MeterAccuracyEnum maxDecimalPrecision = MeterAccuracyEnum.METER_0000001;
        private const FeetAccuracyEnum maxFractionPrecision = FeetAccuracyEnum.FEET_INCH_256;

        /// <summary>
        /// Page conversion knows only inches and millimetres; 2 ft gives 24 in or 609.6 mm.
        /// </summary>
        public static double FromDecimalFeet(double decimalFeetValue, ePageUnits units)
        {
            double value = 0d;

            if (units == ePageUnits.Inches)
            {
                value = decimalFeetValue * 12d;
            }
            else if (units == ePageUnits.Millimeters)
            {
                value = decimalFeetValue * 304.8;
            }
            else
            {
                Debug.LogErrorFormat("Failed to convert - unknown page units: {0}", units);
            }

            return value;
        }

        /// <summary>
        /// Scene millimetres are rounded to whole numbers: 1.001 ft * 304.8 = 305.1048, returned as
        /// 305. FeetAndInches is numerically the same as DecimalFeet here; only the formatting
        /// differs.
        /// </summary>
        public static double FromDecimalFeet(double decimalFeetValue, eSceneUnits units)
        {
            double value = 0d;

            if (units == eSceneUnits.Millimeters)
            {
                value = Math.Round(decimalFeetValue * 304.8);
            }
            else if (units == eSceneUnits.Meters)
            {
                value = decimalFeetValue * 0.3048;
            }
            else if (units == eSceneUnits.DecimalFeet || units == eSceneUnits.FeetAndInches)
            {
                value = decimalFeetValue;
            }
            else if (units == eSceneUnits.Inches)
            {
                value = decimalFeetValue * 12d;
            }
            else
            {
                Debug.LogErrorFormat("Failed to convert - unknown scene units: {0}", units);
            }

            return value;
        }

        /// <summary>
        /// Reverse of the page conversion: 609.6 mm / 304.8 = 2 ft.
        /// </summary>
        public static double ToDecimalFeet(double valueInSpecifiedUnits, ePageUnits units)
        {
            double value = 0d;

            if (units == ePageUnits.Inches)
            {
                value = valueInSpecifiedUnits / 12d;
            }
            else if (units == ePageUnits.Millimeters)
            {
                value = valueInSpecifiedUnits / 304.8;
            }
            else
            {
                Debug.LogErrorFormat("Failed to convert - unknown page units: {0}", units);
            }

            return value;
        }

        /// <summary>
        /// This direction has no rounding, so 305 mm returns about 1.00066 ft rather than the 1.001
        /// that went through FromDecimalFeet.
        /// </summary>
        public static double ToDecimalFeet(double valueInSpecifiedUnits, eSceneUnits units)
        {
            double value = 0d;

            if (units == eSceneUnits.Millimeters)
            {
                value = valueInSpecifiedUnits / 304.8;
            }
            else if (units == eSceneUnits.Meters)
            {
                value = valueInSpecifiedUnits / 0.3048;
            }
            else if (units == eSceneUnits.DecimalFeet || units == eSceneUnits.FeetAndInches)
            {
                value = valueInSpecifiedUnits;
            }
            else if (units == eSceneUnits.Inches)
            {
                value = valueInSpecifiedUnits / 12d;
            }
            else
            {
                Debug.LogErrorFormat("Failed to convert - unknown scene units: {0}", units);
            }

            return value;
        }

        public static string FormatPageSegmentToString(double valueInSpecifiedUnits, ePageUnits units)
        {
            return FormatPageSegmentToString(valueInSpecifiedUnits, units, true);
        }

        public static string FormatSceneSegmentToString(double valueInSpecifiedUnits, eSceneUnits units)
        {
            return FormatSceneSegmentToString(valueInSpecifiedUnits, units, true);
        }

        /// <summary>
        /// Input-string variants pass false for the suffix flag, giving the number without a units
        /// suffix.
        /// </summary>
        public static string FormatPageSegmentToInputString(double valueInSpecifiedUnits, ePageUnits units)
        {
            return FormatPageSegmentToString(valueInSpecifiedUnits, units, false);
        }

        public static string FormatSceneSegmentToInputString(double valueInSpecifiedUnits, eSceneUnits units)
        {
            return FormatSceneSegmentToString(valueInSpecifiedUnits, units, false);
        }

        public static string FormatPageSegmentToString(double valueInSpecifiedUnits, ePageUnits units, bool useUnitsSuffix)
        {
            // Page values use METER_0000001 accuracy for every unit; an unknown unit leaves the
            // suffix null after logging.
            string suffix = useUnitsSuffix ? GetPageUnitsSuffix(units) : null;
            
            return UnitsConverter.FormatDoubleToString(
                valueInSpecifiedUnits,
                MeterAccuracyEnum.METER_0000001, // max precision, we should'nt roundup values for better precision - millimeters are small enough to show them 
                suffix // desired sufffix
            );
        }

        public static string FormatSceneSegmentToString(double valueInSpecifiedUnits, eSceneUnits units, bool useDecimalUnitsSuffix)
        {
            string suffix = useDecimalUnitsSuffix ? GetSceneUnitsSuffix(units) : null;
            // set maximum accuracy only for decimal units, other units have fixed accuracy
            MeterAccuracyEnum maximumAccuracy = (units == eSceneUnits.Millimeters) ? MeterAccuracyEnum.METER_1 : maxDecimalPrecision; 

            // Feet-and-inches values go through FormatLengthToString as a feet-and-inches length
            // with fractions down to FEET_INCH_256, and the suffix computed above is not used.
            if (units == eSceneUnits.FeetAndInches)
            {
                return UnitsConverter.FormatLengthToString(
                    valueInSpecifiedUnits,
                    UnitsEnum.Feet_And_Inches,
                    maxDecimalPrecision, // max precision, we should'nt roundup values for better precision - millimeters are small enough to show them 
                    maxFractionPrecision, // max precision, we should'nt roundup values for better precision - fractions are small enough to show them 
                    false // don't use additional suffix, we have fraction symbol to use it instead
                );
            }
            else
            {
                return UnitsConverter.FormatDoubleToString(
                    valueInSpecifiedUnits,
                    maximumAccuracy, // guaranteed to be decimal
                    suffix // desired sufffix
                );
            }
        }

        /// <summary>
        /// Returns null after logging for any unit without a caption, so callers get no suffix.
        /// </summary>
        private static string GetPageUnitsSuffix(ePageUnits pageUnits)
        {
            string res = null;

            switch (pageUnits)
            {
                case ePageUnits.Millimeters:
                    res = UnitsConverter.MillimetersCaption;
                    break;
                case ePageUnits.Inches:
                    res = UnitsConverter.InchesCaption;
                    break;
                default:
                    Debug.LogErrorFormat("Failed to get units suffix - unknown page units: {0}", pageUnits);
                    break;
            }

            return res;
        }

        /// <summary>
        /// Both feet unit kinds share the feet caption, though its value goes unused in the
        /// FeetAndInches formatting branch.
        /// </summary>
        private static string GetSceneUnitsSuffix(eSceneUnits sceneUnits)
        {
            string res = null;

            switch (sceneUnits)
            {
                case eSceneUnits.Millimeters:
                    res = UnitsConverter.MillimetersCaption;
                    break;
                case eSceneUnits.Meters:
                    res = UnitsConverter.MetersCaption;
                    break;
                case eSceneUnits.DecimalFeet:
                case eSceneUnits.FeetAndInches:
                    res = UnitsConverter.FeetCaption;
                    break;
                case eSceneUnits.Inches:
                    res = UnitsConverter.InchesCaption;
                    break;
                default:
                    Debug.LogErrorFormat("Failed to get units suffix - unknown scene units: {0}", sceneUnits);
                    break;
            }

            return res;
        }
    }
}
