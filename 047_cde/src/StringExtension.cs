/*
 * String helpers for case-insensitive search, StringBuilder comparison, and finding the word
 * around a caret by locating runs of non-word characters backward or forward.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public static class StringExtension
{
    public static IEnumerable<int> AllIndexesOF(this string str, string value)
    {
        if (String.IsNullOrEmpty(value))
            throw new ArgumentException("the string to find may not be empty", "value");
        // Each search resumes just past the previous hit, so matches never overlap: "aa" in "aaaa"
        // yields 0 and 2.
        for (int index = 0;; index += value.Length)
        {
            index = str.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
                break;
            yield return index;
        }
    }


    public static bool IsSameString(this StringBuilder s, string other)
    {
        if (s.Length != other.Length) return false;
        for (var i = 0; i < s.Length; ++i)
        {
            if (s[i] != other[i]) return false;
        }

        return true;
    }

    /// <summary>
    /// Scans leftward from the caret for the nearest run of non-word characters and returns the
    /// index just after it: "foo bar" with caret 5 gives 4. A caret at 0, or at or past the end,
    /// gives 0.
    /// </summary>
    public static int FindCurrentWordBegin(this string text, int caretPosition)
    {
        if (text == null)
            return 0;
        if (caretPosition == 0 || caretPosition >= text.Length)
            return 0;
        var separatorMatch = SeparatorRegexBackward.Match(text, caretPosition);
        return separatorMatch.Success ? separatorMatch.Index + separatorMatch.Length : 0;
    }

    /// <summary>
    /// Returns where the next non-word run starts, or the text length if there is none: "foo bar"
    /// with caret 1 gives 3.
    /// </summary>
    public static int FindCurrentWordEnd(this string text, int caretPosition)
    {
        if (text == null)
            return 0;
        if (caretPosition >= text.Length)
            return text.Length;
        var separatorMatch = SeparatorRegexForward.Match(text, caretPosition);
        return separatorMatch.Success ? separatorMatch.Index : text.Length;
    }

    private static Regex SeparatorRegexForward =
        new Regex("(?<separator>\\W+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static Regex SeparatorRegexBackward =
        new Regex("(?<separator>\\W+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.RightToLeft);
}
