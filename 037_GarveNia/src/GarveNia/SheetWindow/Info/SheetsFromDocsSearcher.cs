/*
 * Orders sheets by their sheet numbers. SheetsComparer sorts UI sheets by handing both numbers to
 * an external natural-order comparer. SheetsComparerByNumber sorts set entries through
 * CompareSheetsNumbers, which splits each number into a text prefix and a trailing numeric part
 * and compares those in turn.
 */
using Autodesk.Revit.DB;

using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GarveNia.SheetWindow.Info
{
    class SheetsComparer : IComparer, IComparer<UiSheet>
    {
        #region Properties

        /// <summary>
        /// The lazy prefix takes as little as it can, so the number group gets the longest trailing
        /// run of digits, with at most one dotted part. For example, "A101" gives prefix "A" and
        /// number "101", "A1.5" gives "A" and "1.5", and "Plan" gives "Plan" with an empty number.
        /// </summary>
        static Regex RegexSheetNumber { get; } = new Regex(@"^(?<prefix>.*?)(?<number>(?:[0-9]+\.)?[0-9]*)$");
        static int RgPrefix { get; } = RegexSheetNumber.GroupNumberFromName("prefix");
        static int RgNumber { get; } = RegexSheetNumber.GroupNumberFromName("number");

        #endregion

        #region Implementation of IComparer

        public int Compare(object left, object right)
        {
            return Compare((UiSheet)left, (UiSheet)right);
        }

        public int Compare(UiSheet left, UiSheet right)
        {
            return ralveto.Sort.NaturalOrderComparer.Instance.Compare(left.Sheet.SheetNumber, right.Sheet.SheetNumber);
        }

        internal static int CompareSheetsNumbers(string left, string right)
        {
            Match mLeft = RegexSheetNumber.Match(left);
            Match mRight = RegexSheetNumber.Match(right);

            // A string the pattern matches sorts after one it does not match, and two unmatched
            // strings fall back to plain ordinal order.
            if (mLeft.Success && !mRight.Success)
                return 1;
            if (!mLeft.Success && mRight.Success)
                return -1;
            if (!mLeft.Success && !mRight.Success)
                return string.CompareOrdinal(left, right);

            int c = string.CompareOrdinal(mLeft.Groups[RgPrefix].Value, mRight.Groups[RgPrefix].Value);
            if (c != 0)
                return c;

            string numbStrLeft = mLeft.Groups[RgNumber].Value;
            string numbStrRight = mRight.Groups[RgNumber].Value;

            // Whole numbers compare by value, so "A20" sorts before "A101" because 20 - 101 is
            // negative. Dotted or empty numbers fail int.TryParse and compare ordinally, so "1.5"
            // sorts after "1.10".
            if (int.TryParse(numbStrLeft, out var numbLeft) && int.TryParse(numbStrRight, out var numbRight))
                return numbLeft - numbRight;

            return string.CompareOrdinal(numbStrLeft, numbStrRight);
        }

        #endregion
    }

    class SheetsComparerByNumber : IComparer, IComparer<SheetFromSet>
    {
        #region Implementation of IComparer

        public int Compare(object left, object right)
        {
            // Null entries sort before non-null ones, and two nulls are equal.
            if (left == null && right == null)
                return 0;
            if (left == null)
                return -1;
            if (right == null)
                return 1;

            return Compare((SheetFromSet)left, (SheetFromSet)right);
        }

        public int Compare(SheetFromSet left, SheetFromSet right)
        {
            // An entry whose Sheet is null sorts before one with a sheet, and two null sheets
            // count as equal.
            if (left.Sheet == null && right.Sheet == null)
                return 0;
            if (left.Sheet == null)
                return -1;
            if (right.Sheet == null)
                return 1;

            return SheetsComparer.CompareSheetsNumbers(left.Sheet.SheetNumber, right.Sheet.SheetNumber);
        }

        #endregion
    }
}
