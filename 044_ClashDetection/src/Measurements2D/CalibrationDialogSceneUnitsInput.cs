/*
 * Adapts the generic calibration length input to eSceneUnits. Conversion to and from decimal feet
 * and formatting go to Measurement2DUnitsConverter, and parsing goes to Measurement2DValueParser.
 * Units compare by plain enum equality.
 */
namespace Measurements2D
{
	[System.Serializable]
	public class CalibrationDialogSceneUnitsInput : CalibrationDialogBaseUnitsInput<eSceneUnits>
    {
		protected override double ConvertDecimalFeetToUnits(double decimalFeetValue, eSceneUnits units)
		{
			return Measurement2DUnitsConverter.FromDecimalFeet(decimalFeetValue, units);
		}

		protected override double ConvertUnitsToDecimalFeet(double valueInSpecifiedUnits, eSceneUnits units)
		{
			return Measurement2DUnitsConverter.ToDecimalFeet(valueInSpecifiedUnits, units);
		}

		protected override string FormatValue(double valueInSpecifiedUnits, eSceneUnits units)
		{
			return Measurement2DUnitsConverter.FormatSceneSegmentToInputString(valueInSpecifiedUnits, units);
		}

		/// <summary>
		/// Returns false when the text cannot be read as a length in the given units, and the out
		/// value is whatever the parser wrote.
		/// </summary>
		protected override bool TryParseValue(string inputStr, eSceneUnits units, out double valueInSpecifiedUnits)
		{
			return Measurement2DValueParser.TryParseSceneSegmentLength(inputStr, units, out valueInSpecifiedUnits);
		}

		protected override bool IsSame(eSceneUnits units, eSceneUnits other)
		{
			return units == other;
		}
	}
}
