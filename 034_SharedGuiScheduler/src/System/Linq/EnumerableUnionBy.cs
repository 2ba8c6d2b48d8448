// Written for the build: Enumerable.UnionBy (.NET 6), which .NET Framework 4.8 lacks (ImportModelsViewModel
// merges the saved and the newly picked models by path with it): the distinct items of both sequences in order,
// compared by key.
using System.Collections.Generic;

namespace System.Linq
{
    internal static class EnumerableUnionBy
    {
        public static IEnumerable<TSource> UnionBy<TSource, TKey>(this IEnumerable<TSource> first, IEnumerable<TSource> second,
            Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer = null)
        {
            var seen = new HashSet<TKey>(comparer ?? EqualityComparer<TKey>.Default);
            foreach (var item in first.Concat(second))
                if (seen.Add(keySelector(item)))
                    yield return item;
        }
    }
}
