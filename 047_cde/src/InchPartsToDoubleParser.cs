using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The parser use for convert string like
/// ' 3" 
/// '3 
/// ' inch
/// '10 1/2 
/// " inch
/// "10 1/2 
/// string to a double values represent feet
/// For example
/// '15 6 will be 1.5
/// '15 6 will be 1.5
/// '15 will be 1.25
/// 15 6/12 will be 1.25
/// 15 6/12" will be 1.25
/// 
/// All parts must be divided with symbol ' or spaces or "
/// 
/// The parser reads strings from the beginning until it finds something unfit. So if the parser read us some string like 15 abc = 15
/// </summary>
public class InchPartsToDoubleParser
{
	private static readonly char[] SplitChars = new char[] { '-', ' ' };

	private struct Part
	{
		public int numerator;
		public int denominator;
		public bool IsFraction => denominator != 0;
	}

	/// <summary>
	/// Input is in inches; the result is converted to feet, e.g. "18" gives 1.5.
	/// </summary>
	public static bool TryParse(string inputValue, out double decimalFeetValue)
	{
		var success = false;
		decimalFeetValue = 0;

		var strValue = PrepareInputValueForParsing(inputValue);
		if (string.IsNullOrEmpty(strValue))
		{
			return false;
		}

		var isNegative = strValue[0] == '-';

		var rawParts = strValue.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries);

		if (rawParts.Length == 1 && // there is no inches
				DoubleParser.TryParse(rawParts[0], out var resultFromInches))
		{
			success = true;
			decimalFeetValue = resultFromInches / 12;
		}
		else
		{
			if (TryParseParts(rawParts, out var parts) && CheckPartsAreValid(parts))
			{
				success = true;
				decimalFeetValue = CalculatePartsFeetValue(parts);
			}
		}

		if (isNegative)
		{
			decimalFeetValue = -decimalFeetValue;
		}

		return success;
	}

	private static string PrepareInputValueForParsing(string inputValue)
	{
		// Quote marks become spaces, so they only separate parts and carry no unit meaning.
		return inputValue.TrimStart()
				.Replace("'", " ")
				.Replace("\"", " ");
	}

	private static bool TryParseParts(string[] rawParts, out List<Part> parts)
	{
		parts = new List<Part>();

		foreach (string rawPart in rawParts)
		{
			if (TryParseInchPart(rawPart, out Part? part) ||
					TryParseFractionPart(rawPart, out part))
			{
				parts.Add(part.Value);
			}
			else
			{
				break;
			}
		}

		var parsedSuccess = parts.Count == rawParts.Length;

		return parsedSuccess;
	}

	private static bool TryParseInchPart(string rawPart, out Part? part)
	{
		part = null;

		if (int.TryParse(rawPart, out var intPartValue))
		{
			part = new Part { numerator = intPartValue, denominator = 0 };
		}

		return part.HasValue;
	}

	private static bool TryParseFractionPart(string rawPart, out Part? part)
	{
		part = null;

		if (rawPart.Contains('/'))
		{
			var numeratorAndDenominator = rawPart.Split('/');
			if (numeratorAndDenominator.Length == 2 &&
					int.TryParse(numeratorAndDenominator[0], out var numerator) &&
					int.TryParse(numeratorAndDenominator[1], out var denominator))
			{
				part = new Part
				{
					numerator = numerator,
					denominator = denominator
				};
			}
		}

		return part.HasValue;
	}

	private static bool CheckPartsAreValid(List<Part> parts)
	{
		// Allowed: one part, or a whole number followed by a fraction, e.g. "10 1/2" gives 10.5 /
		// 12 = 0.875.
		return (parts.Count == 1) || // next number will be treated like inches
				(parts.Count == 2 && !parts[0].IsFraction && parts[1].IsFraction);
	}

	private static double CalculatePartsFeetValue(List<Part> parts)
	{
		var result = 0d;

		foreach (Part part in parts)
		{
			if (part.IsFraction)
			{
				result += (double)part.numerator / part.denominator;
			}
			else
			{
				// A fraction with denominator 0 is indistinguishable from a whole number here, so
				// "5/0" is counted as 5 inches.
				result += part.numerator;
			}
		}
		return result / 12;
	}
}
