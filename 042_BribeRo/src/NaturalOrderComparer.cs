using System.Collections.Generic;
using System.Numerics;

namespace BribeRo;

/// <summary>
/// Orders strings so digit runs compare by numeric value, e.g. "file2" before "file10"; other
/// characters compare case-insensitively by lowered char code.
/// </summary>
public class NaturalOrderComparer : IComparer<string>
{
    public int Compare(string left, string right)
    {
        // Handle nulls
        if (left == null && right == null)
        {
            return 0;
        }
        // A null sorts before any non-null string, including the empty string.
        if (left == null || right == null)
        {
            if (left == null)
            {
                return -1;
            }
            return 1;
        }
        // Handle reference equality
        if (object.ReferenceEquals(left, right))
        {
            return 0;
        }
        int leftLength = left.Length;
        int rightLength = right.Length;
        int leftIndex = 0;
        int rightIndex = 0;
        while (leftIndex < leftLength && rightIndex < rightLength)
        {
            // Get the current chars
            char leftChar = left[leftIndex];
            char rightChar = right[rightIndex];
            // Check for digits
            bool leftIsDigit = char.IsDigit(leftChar);
            bool rightIsDigit = char.IsDigit(rightChar);
            if (leftIsDigit && rightIsDigit)
            {
                // Get all the consecutive digits from each string 
                // and treat it as a number when comparing
                BigInteger leftNumber = 0;
                while (leftIndex < leftLength)
                {
                    leftChar = left[leftIndex];
                    if (!char.IsDigit(leftChar))
                    {
                        break;
                    }
                    // Move the current decimal value over one place 
                    // and add in the new value
                    leftNumber *= 10;
                    leftNumber += (int)(leftChar - '0');
                    leftIndex++;
                }
                BigInteger rightNumber = 0;
                while (rightIndex < rightLength)
                {
                    rightChar = right[rightIndex];
                    if (!char.IsDigit(rightChar))
                    {
                        break;
                    }
                    // Move the current decimal value over one place 
                    // and add in the new value
                    rightNumber *= 10;
                    rightNumber += (int)(rightChar - '0');
                    rightIndex++;
                }
                int numberComparison = leftNumber.CompareTo(rightNumber);
                if (numberComparison != 0)
                {
                    return numberComparison;
                }
                else
                {
                    // Numbers are equal, but could have leading zeroes
                    // Rely on the indexes to decide which is smaller
                    // Note that we know we aren't at the end of both strings
                    numberComparison = rightIndex.CompareTo(leftIndex);
                    if (numberComparison != 0)
                    {
                        return numberComparison;
                    }
                }
            }
            else
            {
                // ToLower uses the current culture, so the order of letters can vary with the
                // user's locale.
                int charComparison = char.ToLower(leftChar).CompareTo(
                                            char.ToLower(rightChar));
                if (charComparison != 0)
                {
                    return charComparison;
                }
                leftIndex++;
                rightIndex++;
            }
        }
        // Fall back
        return leftLength.CompareTo(rightLength);
    }

    /// <summary>
    /// The comparer holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NaturalOrderComparer Instance = new NaturalOrderComparer();
}
