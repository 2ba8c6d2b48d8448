using System.Collections.Generic;
using System.Numerics;


namespace ralveto.Sort
{
    /// <summary>
    /// Performs a case insensitive compare of two strings containing a mixture of numeric and non-numeric values 
    /// such that "44534 Ocean" will be listed before "234413 Ocean".
    /// </summary>
    public class NaturalOrderComparer : IComparer<string>
    {
        /// <summary>
        /// Instance that can be re-used since the object has no state.
        /// </summary>
        public static readonly NaturalOrderComparer Instance = new NaturalOrderComparer();

        /// <inheritdoc />
        public int Compare(string left, string right)
        {
            // Null sorts before any string, and two nulls are equal.
            if (left == null && right == null) return 0;
            if (left == null || right == null) return left == null ? -1 : 1;
            if (left == right) return 0;

            int leftLength = left.Length;
            int rightLength = right.Length;
            int leftPos = 0;
            int rightPos = 0;

            while (leftPos < leftLength && rightPos < rightLength)
            {
                var leftChar = left[leftPos];
                var rightChar = right[rightPos];

                var leftIsDigit = char.IsDigit(leftChar);
                var rightIsDigit = char.IsDigit(rightChar);

                if (leftIsDigit && rightIsDigit)
                {
                    // If these are digits then we need to get the full number portion to act
                    // on as a whole as opposed to on an individual char basis.

                    BigInteger leftCharNumericValue = 0;
                    for (; leftPos < leftLength; leftPos++)
                    {
                        leftChar = left[leftPos];
                        if (!char.IsDigit(leftChar))
                        {
                            break;
                        }

                        leftCharNumericValue *= 10; // base 10
                        // char.IsDigit also accepts non-ASCII digits, for which subtracting '0'
                        // does not give their numeric value.
                        leftCharNumericValue += (leftChar - '0');
                    }

                    BigInteger rightCharNumericValue = 0;
                    for (; rightPos < rightLength; rightPos++)
                    {
                        rightChar = right[rightPos];
                        if (!char.IsDigit(rightChar))
                        {
                            break;
                        }

                        rightCharNumericValue *= 10; // base 10
                        rightCharNumericValue += (rightChar - '0');
                    }

                    // Here comes the 'natural' part - now that we have the whole number we then compare this as opposed
                    // to an individual char/digit basis.

                    int compareResult;
                    compareResult = leftCharNumericValue.CompareTo(rightCharNumericValue);
                    if (compareResult != 0) return compareResult;
                    // Equal values with different lengths, such as "007" and "7": the longer run
                    // has advanced further and so sorts first.
                    compareResult = rightPos.CompareTo(leftPos);
                    if (compareResult != 0) return compareResult;
                }
                else
                {
                    // Non-digit characters compare one by one, ignoring case, by their lowered
                    // code value.
                    int compareResult = char.ToLower(leftChar).CompareTo(char.ToLower(rightChar));

                    if (compareResult != 0) return compareResult;

                    leftPos++;
                    rightPos++;
                }
            }

            // When one string is a prefix of the other, the shorter sorts first; e.g. "abc" before
            // "abcd".
            return leftLength.CompareTo(rightLength);
        }

    }
}
