/*
 * Specializes the shared units input for page lengths in ePageUnits. Conversion to and from
 * decimal feet goes through Measurement2DUnitsConverter, and text formatting and parsing use its
 * page-segment routines and Measurement2DValueParser. Two units count as the same when they are
 * equal enum values.
 */
using aux;
using System;
using UnityEngine;

namespace Measurements2D
{
    [Serializable]
    public class CalibrationDialogPageUnitsInput :
        CalibrationDialogBaseUnitsInput<ePageUnits>
    {
        protected override double ConvertDecimalFeetToUnits(
            double decimalFeetValue, ePageUnits units
        )
        {
            return Measurement2DUnitsConverter.FromDecimalFeet(decimalFeetValue, units);
        }

        protected override double ConvertUnitsToDecimalFeet(
            double valueInSpecifiedUnits, ePageUnits units
        )
        {
            return Measurement2DUnitsConverter.ToDecimalFeet(valueInSpecifiedUnits, units);
        }

        protected override string FormatValue(double valueInSpecifiedUnits, ePageUnits units)
        {
            return Measurement2DUnitsConverter.FormatPageSegmentToInputString(
                valueInSpecifiedUnits, units);
        }

        /// <summary>
        /// Returns false when the text is not a page-segment length in the given units; the result
        /// is written through the out parameter.
        /// </summary>
        protected override bool TryParseValue(
            string inputStr, ePageUnits units, out double valueInSpecifiedUnits
        )
        {
            return Measurement2DValueParser.TryParsePageSegmentLength(
                inputStr, units, out valueInSpecifiedUnits);
        }

        protected override bool IsSame(ePageUnits units, ePageUnits other)
        {
            return units == other;
        }
    }
}
