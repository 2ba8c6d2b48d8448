/*
 * Walks a tree depth-first with an explicit stack rather than recursion, yielding each node before
 * its children; the last source item and the last child of each node come out first.
 */
using System;
using System.Collections.Generic;

public static class EnumerableExtensions
{
    public static IEnumerable<TValue> Flatten<TValue>(this IEnumerable<TValue> source, Func<TValue, IEnumerable<TValue>> childSelector)
    {
        var stack = new Stack<TValue>(source);

        while (stack.Count > 0)
        {
            var next = stack.Pop();
			yield return next;
            foreach (TValue child in childSelector(next))
            {
                stack.Push(child);
            }
        }
    }
}
