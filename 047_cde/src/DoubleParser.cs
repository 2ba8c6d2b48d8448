using System;
using System.Globalization;

/// <summary>
/// The class allow to try to convert string representations 
/// of a number in doble value in a different cultures
/// </summary>
public class DoubleParser
{
	private const string CommonDecimalSeparatorA = ",";
	private const string CommonDecimalSeparatorB = ".";


	/// <summary>
	/// Tries the current culture first, then retries after mapping both ',' and '.' to the
	/// culture's decimal separator.
	/// </summary>
	public static bool TryParse(string strValue, out double doubleValue)
	{
		var culture = CultureInfo.CurrentCulture;
		const NumberStyles numberStyles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign;

		var res = double.TryParse(strValue, numberStyles, culture, out doubleValue);

		if (!res)
		{
			var newStr = strValue;
			var numberDecimalSeparator = culture.NumberFormat.NumberDecimalSeparator;
			// Both separators are rewritten, so input like "1,234.5" may fail the retry, as
			// thousands and decimal marks become the same character.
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

		return res;
	}
}
