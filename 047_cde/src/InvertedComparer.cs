/*
 * Wraps a comparer, Comparer<T>.Default when none is given, and negates its result while IsInverse
 * is true. Example: comparing 1 with 2 returns -1, or 1 when inverted.
 */
using System.Collections.Generic;

public class InvertedComparer<T> : IComparer<T>
{
    private IComparer<T> comparer;

    public bool IsInverse { get; set; }

    public InvertedComparer(bool isInverse, IComparer<T> innerComparer = null)
    {
        IsInverse = isInverse;
        if (innerComparer == null)
            this.comparer = Comparer<T>.Default;
        else
            this.comparer = innerComparer;
    }

    public int Compare(T x, T y)
    {
        int result = comparer.Compare(x, y);
        if (!IsInverse)
            return result;

        return result *= -1;
    }
}
