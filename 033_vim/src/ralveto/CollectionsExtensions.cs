/*
 * Extension helpers that split sequences into fixed-size groups, turn plain sequences into async
 * ones, map async sequences and add a possibly null sequence to a hash set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ralveto
{
	public static class CollectionsExtensions
	{

		/// <summary>
		/// One list is reused for every group and cleared after ctor returns, so ctor must copy any
		/// items it keeps; 5 items with packCount 2 give groups of 2, 2 and 1.
		/// </summary>
		public static async IAsyncEnumerable<TOut> SelectEachN<TIn, TOut>(this IEnumerable<TIn> input, int packCount, Func<List<TIn>, TOut> ctor) {
            var p = new List<TIn>(packCount);
            var k = 0;
			foreach (var i in input) {
				p.Add(i);
				if (++k < packCount)
					continue;
				yield return ctor(p);
				p.Clear();
				k = 0;
			}
			if (k > 0)
				yield return ctor(p);
		}

		public static async IAsyncEnumerable<TOut> SelectEachN<TIn, TOut>(this List<TIn> input, int packCount, Func<IEnumerable<TIn>, TOut> ctor) {
			for (var i = 0; i < input.Count; i += packCount) {
				var c = i + packCount;
				// The last group holds only what remains: with Count 5 and packCount 2, i=4 gives
				// count 1.
				var count = c > input.Count ? input.Count - i : packCount;
				var range = input.GetRange(i, count);
				yield return ctor (range);
			}
		}

		public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(this IEnumerable<T> enumerable)
		{
			foreach (var t in enumerable)
				yield return await Task.FromResult(t).ConfigureAwait(false);
		}

		public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> v) =>
			v ?? Enumerable.Empty<T>();

		public static void AddRange<T>(this HashSet<T> hashSet, IEnumerable<T> array)
		{
			// A null sequence counts as empty and leaves the set unchanged.
			array = array.EmptyIfNull().ToArray();
			if (!array.Any ())
				return;
			foreach (var i in array)
				hashSet.Add (i);
		}

		public static async IAsyncEnumerable<TOut> Select<TIn, TOut>(this IAsyncEnumerable<TIn> source, Func<TIn, TOut> selector)
		{
			await foreach (var i in source.ConfigureAwait(false))
				yield return selector(i);
		}


		public static IEnumerable<IReadOnlyList<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int batchSize)
		{
			var items = new TSource[batchSize];
			var count = 0;
			foreach (var item in source)
			{
				items[count++] = item;
				if (count != batchSize)
					continue;
				// Each full array is handed out and then replaced, so callers may keep it; a
				// trailing partial batch is trimmed, so 7 items with size 3 give 3, 3 and 1.
				yield return items;
				items = new TSource[batchSize];
				count = 0;
			}

			if (count > 0)
				yield return items.Take(count).ToList();
		}
	}
}
