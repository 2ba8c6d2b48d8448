/*
 * Two string comparers that order by natural content. Runs of digits compare by numeric value,
 * other characters compare one at a time after lower-casing, and a null string sorts before any
 * non-null one. GridOrderComparer repeats the same algorithm, except that where one side has a
 * digit and the other a non-digit at the same position, the non-digit side sorts first. Each class
 * exposes a shared Instance and keeps no state between calls.
 */
namespace aux
{
    using System.Collections.Generic;
    using System.Numerics;
    
    public class NaturalOrderComparer : IComparer<string>
    {
        /// <summary>
        ///     Compare two strings in by their natural content, preferring to order strings numerically
        /// </summary>
        /// <param name="left">first string</param>
        /// <param name="right">second string</param>
        /// <returns>signed number indicating relative ordering</returns>
        public int Compare(string left, string right)
        {
            if (left == null && right == null)
            {
                return 0;
            }

            // Null sorts before non-null, so Compare(null, "a") is -1.
            if (left == null || right == null)
            {
                return left == null ? -1 : 1;
            }

            // The same instance is equal to itself, which skips the scan.
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            var leftLength = left.Length;
            var rightLength = right.Length;

            var leftPos = 0;
            var rightPos = 0;

            char leftChar;
            char rightChar;

            // Both positions are equal at the top of each pass. Other characters advance both by
            // one, and after a digit run the loop only continues when both runs had the same value
            // and length.
            while (leftPos < leftLength && rightPos < rightLength)
            {
                leftChar = left[leftPos];
                rightChar = right[rightPos];

                if (char.IsDigit(leftChar) && char.IsDigit(rightChar))
                {
                    // Left has a digit section, right has a digit section
                    BigInteger leftNumber = 0;

                    // Digits accumulate into a BigInteger, so runs of any length compare without
                    // overflow. "file2" sorts before "file10" because 2 < 10.
                    for (; leftPos < leftLength; leftPos++)
                    {
                        leftChar = left[leftPos];
                        if (!char.IsDigit(leftChar))
                        {
                            break;
                        }

                        leftNumber *= 10;
                        leftNumber += leftChar - '0';
                    }

                    BigInteger rightNumber = 0;

                    for (; rightPos < rightLength; rightPos++)
                    {
                        rightChar = right[rightPos];
                        if (!char.IsDigit(rightChar))
                        {
                            break;
                        }

                        rightNumber *= 10;
                        rightNumber += rightChar - '0';
                    }

                    var result = leftNumber.CompareTo(rightNumber);
                    if (result != 0)
                    {
                        return result;
                    }

                    // Equal values with different run lengths come from leading zeros, and the
                    // longer run sorts first. For "a007" against "a7", leftPos is 4 and rightPos
                    // is 2, so the result is -1 and "a007" comes first.
                    result = rightPos.CompareTo(leftPos);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    // char.ToLower uses the current culture and makes case irrelevant, so "File"
                    // and "file" compare as equal.
                    var result = char.ToLower(leftChar).CompareTo(char.ToLower(rightChar));
                    if (result != 0)
                    {
                        return result;
                    }

                    leftPos++;
                    rightPos++;
                }
            }

            // When the loop ends without a difference, the shorter string sorts first, so "file"
            // comes before "file1".
            return leftLength.CompareTo(rightLength);
        }

        /// <summary>
        /// Stateless shared instance for callers that need an IComparer&lt;string&gt;.
        /// </summary>
        public static readonly NaturalOrderComparer Instance = new NaturalOrderComparer();
    }
    
    /// <summary>
    ///     Compare two strings in by their natural content,
    ///     prefering to order strings numerically.
    ///     Only implemented for 'GRID' name comparisons:
    ///     names without digits are always after names
    ///     with digits.
    /// </summary>
    public class GridOrderComparer : IComparer<string>
    {
        public int Compare(string left, string right)
        {
            if (left == null && right == null)
            {
                return 0;
            }

            if (left == null || right == null)
            {
                return left == null ? -1 : 1;
            }

            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            var leftLength = left.Length;
            var rightLength = right.Length;

            var leftPos = 0;
            var rightPos = 0;

            char leftChar;
            char rightChar;

            while (leftPos < leftLength && rightPos < rightLength)
            {
                leftChar = left[leftPos];
                rightChar = right[rightPos];

                var leftHasDigits = char.IsDigit(leftChar);
                var rightHasDigits = char.IsDigit(rightChar);

                if (leftHasDigits && rightHasDigits)
                {
                    // Left has a digit section, right has a digit section
                    BigInteger leftNumber = 0;

                    for (; leftPos < leftLength; leftPos++)
                    {
                        leftChar = left[leftPos];
                        if (!char.IsDigit(leftChar))
                        {
                            break;
                        }

                        leftNumber *= 10;
                        leftNumber += leftChar - '0';
                    }

                    BigInteger rightNumber = 0;

                    for (; rightPos < rightLength; rightPos++)
                    {
                        rightChar = right[rightPos];
                        if (!char.IsDigit(rightChar))
                        {
                            break;
                        }

                        rightNumber *= 10;
                        rightNumber += rightChar - '0';
                    }

                    var result = leftNumber.CompareTo(rightNumber);
                    if (result != 0)
                    {
                        return result;
                    }

                    // This is the same leading-zero tiebreak as in NaturalOrderComparer: the
                    // longer digit run sorts first.
                    result = rightPos.CompareTo(leftPos);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    // Where only one side is a digit, the non-digit side sorts first. So "GA"
                    // comes before "G1", and "A" comes before "1". "G" comes before "G1" only
                    // because of the final length check.
                    if (leftHasDigits)
                    {
                        return 1;
                    }

                    if (rightHasDigits)
                    {
                        return -1;
                    }

                    var result = char.ToLower(leftChar).CompareTo(char.ToLower(rightChar));
                    if (result != 0)
                    {
                        return result;
                    }

                    leftPos++;
                    rightPos++;
                }
            }

            return leftLength.CompareTo(rightLength);
        }

        /// <summary>
        /// Stateless shared instance for callers that need an IComparer&lt;string&gt;.
        /// </summary>
        public static readonly GridOrderComparer Instance = new GridOrderComparer();
    }
}
