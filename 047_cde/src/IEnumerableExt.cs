/*
 * Wraps a single value as a one-element, lazily produced sequence.
 */
using System.Collections.Generic;

public static class IEnumerableExt
{
    public static IEnumerable<T> Yield<T>(this T item)
    {
        yield return item;
    }
}
