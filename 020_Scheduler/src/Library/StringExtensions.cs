namespace Scheduler.Library;

public static class StringExtensions
{
	/// <summary>
	/// Null and empty both return an empty string; only the first character changes, e.g. "Monday"
	/// gives "monday".
	/// </summary>
	public static string ToLowerFirstLetter(this string input)
	{
		// Check for null or empty string
		if (string.IsNullOrEmpty(input))
			return string.Empty;

		// Check if the string has only one character
		if (input.Length == 1)
			return input.ToLower();

		// Convert the first character to lowercase and concatenate with the rest of the string
		return char.ToLower(input[0]) + input.Substring(1);
	}
}
