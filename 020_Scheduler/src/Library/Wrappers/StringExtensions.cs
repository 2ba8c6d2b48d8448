/*
 * Changes only the case of the first character, so "fooBar" becomes "FooBar" and back again; the
 * rest is copied unchanged.
 */
namespace Scheduler.Library.Wrappers;

public static class StringExtensions
{
    public static string ToPascalCase(this string input)
    {
        // Null and empty strings are returned as they are instead of throwing.
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        if (input.Length == 1)
        {
            return input.ToUpper();
        }

        return char.ToUpper(input[0]) + input[1..];
    }

    public static string ToCamelCase(this string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        if (input.Length == 1)
        {
            return input.ToLower();
        }

        return char.ToLower(input[0]) + input[1..];
    }
}
