/*
 * Turns user-entered text into a ValueData according to an AttribBase.ValueType and builds the
 * matching error caption. TryParseValue dispatches by type; numeric types parse with the current
 * culture, retrying with comma and dot mapped to the culture's separator and then with thousands
 * marks, and are converted into feet, square feet, cubic feet or the stored angle unit from the
 * current display units. Length text that is not a plain number falls back to the feet-and-inch
 * parser.
 */
using aux;
using settings;
using System.Globalization;
using ralveto;
using ralveto.db;

/// <summary>
/// The class allow to try to convert string representations 
/// of a different value data type to a ValueData representation
/// Also this class provide functionality to get seeking help information
/// depended from a AttribBase.ValueType
/// </summary>
public class ValueDataParser
{
	private const string CommonDecimalSeparatorA = ",";
	private const string CommonDecimalSeparatorB = ".";

	/// <summary>
	/// The hints match what the parsers accept: the exact date pattern of TryParseDateTime and the
	/// Yes/No words of TryParseBool; other types get only the type caption.
	/// </summary>
	public static string GetParserErrorCaption(AttribBase.ValueType valueType)
	{
		string errorStr = string.Empty;

		var valueTypeName = HelperV5.GetCaption(valueType);

		if (valueType == AttribBase.ValueType.vt_DateTime)
		{
			errorStr = string.Format(UserText.EnteredValueMustBeOfTypeFormatExtended, valueTypeName, "dd.MM.yyyy HH:mm");
		}
		else if (valueType == AttribBase.ValueType.vt_Boolean)
		{
			var variants = $"{UserText.Yes}/{UserText.No}";
			errorStr = string.Format(UserText.EnteredValueMustBeOfTypeFormatExtended, valueTypeName, variants);
		}
		else
		{
			errorStr = string.Format(UserText.EnteredValueMustBeOfTypeFormat, valueTypeName);
		}

		return errorStr;
	}

	public static bool TryParseInputFieldValue(string strValue, AttribBase.ValueType valueType, out ValueData resultValue)
	{
		var currentLinearUnits = UnitsConverter.CurrentLinearUnits;
		// Every arm yields the current units unchanged, so this reaches TryParseValue with the
		// same units as the two-argument overload.
		var linearUnits = currentLinearUnits switch
		{
			UnitsEnum.Millimeters => UnitsEnum.Millimeters,
			UnitsEnum.Feet_And_Inches => UnitsEnum.Feet_And_Inches,
			_ => currentLinearUnits
		};

		return TryParseValue(strValue, valueType, linearUnits, out resultValue);
	}

	public static bool TryParseValue(string strValue, AttribBase.ValueType valueType, out ValueData resultValue)
	{
		var linearUnits = UnitsConverter.CurrentLinearUnits;

		return TryParseValue(strValue, valueType, linearUnits, out resultValue);
	}

	/// <summary>
	/// Strings are wrapped as entered and never fail; types not listed return false with a null
	/// value.
	/// </summary>
	public static bool TryParseValue(string strValue, AttribBase.ValueType valueType, UnitsEnum linearUnits, out ValueData resultValue)
	{
		switch (valueType)
		{
			case AttribBase.ValueType.vt_Boolean:
				return TryParseBool(strValue, out resultValue);

			case AttribBase.ValueType.vt_Double:
			case AttribBase.ValueType.vt_Feets:
			case AttribBase.ValueType.vt_Angle:
			case AttribBase.ValueType.vt_SquareFeets:
			case AttribBase.ValueType.vt_CubicFeets:

				return TryParseDouble(strValue, valueType, out resultValue, linearUnits);

			case AttribBase.ValueType.vt_DateTime:
				return TryParseDateTime(strValue, out resultValue);

			case AttribBase.ValueType.vt_Int64:
				return TryParseLong(strValue, out resultValue);

			case AttribBase.ValueType.vt_String:
			case AttribBase.ValueType.vt_MultilineString:
				resultValue = new ValueData(strValue, valueType);
				return true;

			default:
				resultValue = null;
				return false;
		}
	}

	/// <summary>
	/// bool.TryParse covers true and false in any case; only when it fails are the localized Yes
	/// and No words compared case-insensitively.
	/// </summary>
	private static bool TryParseBool(string strValue, out ValueData resultValue)
	{
		bool result;
		var success = bool.TryParse(strValue, out var boolValue);

		if (!success)
		{
			if (TypeHelperShared.EqualsCaseInsensitive(strValue, UserText.Yes))
			{
				boolValue = true;
				success = true;
			}
			else
			if (TypeHelperShared.EqualsCaseInsensitive(strValue, UserText.No))
			{
				boolValue = false;
				success = true;
			}
		}

		result = success;
		resultValue = result ? new ValueData(boolValue) : null;

		return result;
	}

	private static bool TryParseDouble(string strValue, AttribBase.ValueType valueType, out ValueData resultValue, UnitsEnum linearUnits)
	{
		if (TryParseDouble(strValue, valueType, out double result, linearUnits))
		{
			resultValue = new ValueData(result, valueType);
			return true;
		}

		resultValue = null;

		return false;
	}

	/// <summary>
	/// Uses default integer rules of the current culture, so group separators or decimals make it
	/// fail.
	/// </summary>
	private static bool TryParseLong(string strValue, out ValueData resultValue)
	{
		var result = long.TryParse(strValue, out var resultLongValue);

		resultValue = result ? new ValueData(resultLongValue) : null;

		return result;
	}

	/// <summary>
	/// Only the exact pattern is accepted; the parsed time is treated as local and stored as UTC by
	/// ToUniversalTime.
	/// </summary>
	private static bool TryParseDateTime(string strValue, out ValueData resultValue)
	{
		var culture = CultureInfo.InvariantCulture;
		const DateTimeStyles dateTimeStyles = DateTimeStyles.None;

		var res = System.DateTime.TryParseExact(strValue, @"dd.MM.yyyy HH:mm", culture, dateTimeStyles, out var date);

		if (res)
		{
			date = date.ToUniversalTime();
			resultValue = new ValueData(date);
			return true;
		}

		resultValue = null;

		return false;
	}


	private static bool TryParseDouble(string strValue, AttribBase.ValueType valueType, out double resultValue, UnitsEnum linearUnits)
	{
		var culture = CultureInfo.CurrentCulture;
		const NumberStyles numberStyles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign;

		var res = double.TryParse(strValue, numberStyles, culture, out var doubleValue);

		// Second try, e.g. "2.5" under a comma culture becomes "2,5"; "1,234.5" becomes "1.234.5"
		// under a dot culture and fails, leaving it to the thousands try.
		if (!res)
		{
			var newStr = strValue;
			var numberDecimalSeparator = culture.NumberFormat.NumberDecimalSeparator;
			if (numberDecimalSeparator != CommonDecimalSeparatorA)
			{
				newStr = newStr.Replace(CommonDecimalSeparatorA, numberDecimalSeparator);
			}

			if (numberDecimalSeparator != CommonDecimalSeparatorB)
			{
				newStr = newStr.Replace(CommonDecimalSeparatorB, numberDecimalSeparator);
			}

			res = double.TryParse(newStr, numberStyles, culture, out doubleValue);
		}

		// Thousands marks are taken only when both tries above failed, as in "1,234.5".
		if (!res)
		{
			res = double.TryParse(strValue, numberStyles | NumberStyles.AllowThousands, culture, out doubleValue);
		}

		// vt_Double is kept as typed; the other four go through their unit conversions.
		if (res)
		{
			switch (valueType)
			{
				case AttribBase.ValueType.vt_Double:
					resultValue = doubleValue;
					return true;

				case AttribBase.ValueType.vt_Feets:
					resultValue = ConvertDoubleToFeet(doubleValue, linearUnits);
					return true;

				case AttribBase.ValueType.vt_Angle:
					resultValue = ConvertDoubleToDegrees(doubleValue);
					return true;

				case AttribBase.ValueType.vt_SquareFeets:
					resultValue = ConvertDoubleToSquareFeet(doubleValue);
					return true;

				case AttribBase.ValueType.vt_CubicFeets:
					resultValue = ConvertDoubleToCubicFeet(doubleValue);
					return true;
			}
		}
		else if (valueType == AttribBase.ValueType.vt_Feets)
		{
			// Reached only when no numeric form parsed, e.g. 5' 6" gives 5.5; this result is in
			// feet already and skips ConvertDoubleToFeet, so linearUnits does not apply to it.
			return FeetInchPartsToDoubleParser.TryParse(strValue, out resultValue);
		}

		resultValue = 0;

		return false;
	}


	/// <summary>
	/// Meters divide by 0.3048 and millimeters by 304.8, e.g. 3.048 m or 3048 mm give 10 ft; feet
	/// and any other units pass through.
	/// </summary>
	private static double ConvertDoubleToFeet(double value, UnitsEnum units)
	{
		switch (units)
		{
			case UnitsEnum.Meters:
				return value / 0.3048;
			case UnitsEnum.Millimeters:
				return value / 304.8;
			case UnitsEnum.Feet_And_Inches:
			default:
				return value;
		}
	}

	/// <summary>
	/// With angular units set to Degrees the value is divided by the constant below; Radians and
	/// any other setting keep it as entered.
	/// </summary>
	private static double ConvertDoubleToDegrees(double value)
	{
		switch (UnitsConverter.CurrentAngularUnits)
		{
			case AngularUnitsEnum.Degrees:
				return value / 0.017453292519943295;

			case AngularUnitsEnum.Radians:
			default:
				return value;

		}
	}

	/// <summary>
	/// Both metric settings divide by 0.09290304, which is 0.3048 squared; feet and other settings
	/// pass through.
	/// </summary>
	private static double ConvertDoubleToSquareFeet(double value)
	{
		switch (UnitsConverter.CurrentLinearUnits)
		{
			case UnitsEnum.Meters:
			case UnitsEnum.Millimeters:
				return value / 0.09290304;
			case UnitsEnum.Feet_And_Inches:
			default:
				return value;
		}
	}

	/// <summary>
	/// Both metric settings divide by 0.3048 cubed; feet and other settings pass through.
	/// </summary>
	private static double ConvertDoubleToCubicFeet(double value)
	{
		switch (UnitsConverter.CurrentLinearUnits)
		{
			case UnitsEnum.Meters:
			case UnitsEnum.Millimeters:
				return value / 0.028316846592000004;
			case UnitsEnum.Feet_And_Inches:
			default:
				return value;
		}
	}
}
