using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The parser use for convert string like
/// '15' 3" 
/// '15 3' 
/// '15' ' 
/// '3"  
/// '3'' 
/// '15' 
/// '15  
/// ' feet
/// ' inch
/// ' fraction
/// " feet
/// " inch
/// " fraction
/// string to a double values represent feet
/// For example
/// '1' 6" will be 1.5
/// '1 6' will be 1.5
/// '6" will be 1./2
/// 6 will be 1./2
/// 
/// All parts must be divided with symbol ' or spaces or "
/// 
/// The parser reads strings from the beginning until it finds something unfit. So if the parser read us some string like 15abc=15
/// </summary>
public class FeetInchPartsToDoubleParser
{
	private static readonly char[] SplitChars = new char[] { '-', ' ' };
	private enum PartType { Unknown, Feet, Inch, Fraction }
	private struct Part { public int numerator; public int denominator; public PartType type; }

	/// <summary>
	/// Returns decimal feet; a leading '-' negates the whole result, including multi-part values
	/// like "-1' 6\"".
	/// </summary>
	public static bool TryParse(string inputValue, out double decimalFeetValue)
	{
		decimalFeetValue = 0;
		var strValue = PrepareInputValueForParsing(inputValue);
		if (string.IsNullOrEmpty(strValue))
		{
			return false;
		}

		var success = false;
		// The sign is read before splitting because '-' is also a split character and gets dropped
		// from the parts.
		var isNegative = strValue[0] == '-';

		var rawParts = strValue.Split(SplitChars, StringSplitOptions.RemoveEmptyEntries);
		// A single token such as "1.5" is read as plain feet in any local number format.
		if (rawParts.Length == 1 && // for one part we will try to parse it as one number
				DoubleParser.TryParse(rawParts[0], out decimalFeetValue))
		{
			success = true;
		}
		else
		{
			if (TryParseParts(rawParts, out var parts))
			{
				GuessUnknownPartsTypes(parts);

				if (CheckPartsOrderValid(parts))
				{
					success = true;
					decimalFeetValue = CalculatePartsFeetValue(parts);
				}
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
		// A space is inserted after each quote mark so "1'6\"" splits into "1'" and "6\"".
		return inputValue.TrimStart()
				.Replace("'", "' ")
				.Replace("\"", "\" ");
	}

	private static bool TryParseParts(string[] rawParts, out List<Part> parts)
	{
		parts = new List<Part>();

		foreach (string rawPart in rawParts)
		{
			if (TryParseIntPart(rawPart, out Part? part) ||
					TryParseFractionPart(rawPart, out part))
			{
				parts.Add(part.Value);
			}
			else
			{
				break;
			}
		}

		// Any unreadable part fails the whole input rather than returning a partial sum.
		var parsedSuccess = parts.Count == rawParts.Length;

		return parsedSuccess;
	}

	private static bool TryParseIntPart(string rawPart, out Part? part)
	{
		part = null;

		PartType partType = PartType.Unknown;

		if (rawPart.Contains('\''))
		{
			partType = PartType.Feet;
		}
		else if (rawPart.Contains('\"'))
		{
			partType = PartType.Inch;
		}

		rawPart = rawPart.Replace("'", string.Empty);
		rawPart = rawPart.Replace("\"", string.Empty);

		if (int.TryParse(rawPart, out var intPartValue))
		{
			// Denominator 0 marks a whole-number part.
			part = new Part { numerator = intPartValue, denominator = 0, type = partType };
		}

		return part.HasValue;
	}

	private static bool TryParseFractionPart(string rawPart, out Part? part)
	{
		part = null;

		if (rawPart.Contains('/'))
		{
			rawPart = rawPart.Replace("\"", string.Empty);
			var numeratorAndDenominator = rawPart.Split('/');
			if (numeratorAndDenominator.Length == 2 &&
					int.TryParse(numeratorAndDenominator[0], out var numerator) &&
					int.TryParse(numeratorAndDenominator[1], out var denominator))
			{
				part = new Part
				{
					numerator = numerator,
					denominator = denominator,
					type = PartType.Fraction,
				};
			}
		}

		return part.HasValue;
	}

	/// <summary>
	/// We interpret the unknown part like feet or inch depended from other parts
	/// </summary>
	private static void GuessUnknownPartsTypes(List<Part> parts)
	{
		for (var i = 0; i < parts.Count; i++)
		{
			var part = parts[i];
			if (part.type == PartType.Unknown)
			{
				// A leading unmarked number is feet unless it is followed by feet or a fraction;
				// every other unmarked number is inches.
				var assumption = i == 0 && (parts.Count == 1 || parts[1].type == PartType.Inch || parts[1].type == PartType.Unknown)
						? PartType.Feet
						: PartType.Inch;

				parts[i] = new Part
				{
					numerator = part.numerator,
					denominator = part.denominator,
					type = assumption,
				};
			}
		}
	}

	/// <summary>
	/// Check is list of parsed elements correct. Fore exanple 9 10' is incorrect because 10' > 9
	/// 9 10' - incorrect
	/// 9 9/10 10' - incorrect
	/// 9/10 9 10' - incorrect
	/// etc
	/// </summary>
	private static bool CheckPartsOrderValid(List<Part> parts)
	{
		PartType prevType = PartType.Unknown;
		foreach (Part part in parts)
		{
			// Types must strictly increase Feet < Inch < Fraction, so each kind appears at most
			// once and in that order.
			if (part.type > prevType)
			{
				prevType = part.type;
			}
			else
			{
				return false;
			}
		}
		return true;
	}

	private static double CalculatePartsFeetValue(List<Part> parts)
	{
		var result = 0d;

		foreach (Part part in parts)
		{
			if (part.type == PartType.Feet)
			{
				result += part.numerator;
			}
			else if (part.type == PartType.Inch)
			{
				result += part.numerator / 12d;
			}
			else if (part.type == PartType.Fraction)
			{
				// Fractions are fractions of an inch: 1/2 gives 1/24 of a foot. A zero denominator
				// yields infinity or NaN, not a failure.
				result += (double)part.numerator / (part.denominator * 12);
			}
		}

		return result;
	}
}
