/*
 * String helpers for localization, formatting and input cleanup, built around a regex that matches
 * leading or trailing whitespace and any carriage return or line feed.
 */
using System;
using System.Text.RegularExpressions;
using aux;

public static class StringExtensions
{
	private static readonly Regex bannedCharsRegex = new Regex("(^\\s+|\\s+$|[\\r\\n])");

	private static readonly Regex whitespacesBetweenWordsRegex = new Regex("\\s+");

	public static string LocalizeString(this string key)
	{
		return UserText.GetLocalizedString(key);
	}

	public static string FormatString(this string caption, params object[] objs)
	{
		return string.Format(caption, objs);
	}

	public static bool IsNullOrEmpty(this string caption)
	{
		return string.IsNullOrEmpty(caption);
	}

	public static bool IsNullOrWhitespace(this string caption)
	{
		return string.IsNullOrWhiteSpace(caption);
	}

	public static string FormatStringFromInputField(this string inputFieldValue)
	{
		// Removes every such match, so "  a\nb  " becomes "ab".
		return bannedCharsRegex.Replace(inputFieldValue, "");
	}

	public static string TrimExtraWhitespacesBetweenWords(this string formatedValue)
	{
		// Collapses every whitespace run into a single space, including leading and trailing runs,
		// so " a  b" becomes " a b".
		return whitespacesBetweenWordsRegex.Replace(formatedValue, " ");
	}

	public static bool HasUnsupportableChar(this string str)
	{
		if (string.IsNullOrEmpty(str))
		{
			return false;
		}
		return bannedCharsRegex.IsMatch(str);
	}
}
