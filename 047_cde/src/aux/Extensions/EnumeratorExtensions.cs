using System;
using System.Collections.Generic;
using System.Linq;

namespace aux.Extensions
{
    /// <summary>
    /// Contains extensions for anything that implements <see cref="IEnumerable{T}"/> 
    /// </summary>
    public static class EnumeratorExtensions
    {
        /// <summary>
        /// Executes a transformation function on each element of a sequence and returns the results in list
        /// </summary>
        /// <typeparam name="TInnerData">The type of the elements of the collection</typeparam>
        /// <typeparam name="TOutData">The type of the elements of the returned list</typeparam>
        /// <param name="enumerable">A collection of values to invoke a transform function on</param>
        /// <param name="converter">Converter function</param>
        public static List<TOutData> SelectToList<TInnerData, TOutData>(this ICollection<TInnerData> enumerable, Func<TInnerData, TOutData> converter)
        {
            // Presizing with Count avoids regrowth; an empty collection gives an empty list.
            var result = new List<TOutData>(enumerable.Count);
            foreach (var element in enumerable)
            {
                result.Add(converter(element));
            }

            return result;
        }

        /// <summary>
        /// Executes a transformation function on each element of a sequence and returns the results in <see cref="HashSet{T}"/>.
        /// It is faster way for cases when you select to some other hashable type
        /// </summary>
        /// <typeparam name="TInnerData">The type of the elements of the collection</typeparam>
        /// <typeparam name="TOutData">The type of the elements of the returned set</typeparam>
        /// <param name="enumerable">A collection of values to invoke a transform function on</param>
        /// <param name="converter">Converter function</param>
        public static HashSet<TOutData> SelectToHashSet<TInnerData, TOutData>(this IEnumerable<TInnerData> enumerable, Func<TInnerData, TOutData> converter)
        {
            // Capacity comes from a pass over the source first, so non-collection sequences are
            // enumerated twice.
            var result = new HashSet<TOutData>(GetCount(enumerable));
            foreach (var element in enumerable)
            {
                // Converted duplicates collapse, so the set can hold fewer items than the source.
                result.Add(converter(element));
            }

            return result;
        }
        
        /// <summary>
        /// Returns Count directly for collections, otherwise walks the whole sequence.
        /// </summary>
        private static int GetCount<T>(IEnumerable<T> enumerable)
        {
            if (enumerable is ICollection<T> collection)
                return collection.Count;
            
            // A one-shot sequence would be consumed here, leaving nothing for the caller's loop.
            return enumerable.Count();
        }
    }
}
