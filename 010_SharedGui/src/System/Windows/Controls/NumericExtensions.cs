namespace System.Windows.Controls
{
    /// <summary>
    /// Comparisons of layout sizes that ignore floating-point noise (used by <see cref="BalancedWrapPanel"/>).
    /// </summary>
    internal static class NumericExtensions
    {
        public static bool AreClose(this double left, double right)
        {
            if (left == right) return true;
            var eps = (Math.Abs(left) + Math.Abs(right) + 10.0) * 2.2204460492503131E-16;
            var delta = left - right;
            return -eps < delta && eps > delta;
        }

        public static bool IsGreaterThan(this double left, double right) => left > right && !left.AreClose(right);
    }
}
