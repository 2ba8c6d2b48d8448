/*
 * Static helpers over lists and sequences: counting, summing, index navigation, building
 * dictionaries, counting occurrences and joining strings. The string joiners borrow a pooled
 * builder through SharedStringBuilder and call ToString before the builder goes back to the pool.
 * The quoted variants read localized quote and separator strings. FindConsecutiveElem combines
 * IterateIndex and FindConsecutiveItemIndex to step from a pivot item to the next suitable item.
 * GetGenericShortCaption either quotes every caption or passes the first few and a hidden count to
 * a localized format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Assertions;
using UnityEngine.Pool;
using vim;

namespace aux
{
    public static class ListUtil
    {
        /// <summary>
        /// Counts the items for which the predicate returns true; for example, [1,2,3] with x =&gt;
        /// x &gt; 1 gives 2, and an empty list gives 0.
        /// </summary>
        public static int Count<T>(IReadOnlyList<T> list, Predicate<T> predicate)
        {
            var count = 0;
            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];

                if (predicate(item))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The int, float and long overloads share the same indexed loop; the return type of
        /// valueGetter picks the overload, and an empty list gives 0.
        /// </summary>
        public static int Sum<T>(IReadOnlyList<T> list, Func<T, int> valueGetter)
        {
            var sum = 0;

            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];
                sum += valueGetter(item);
            }

            return sum;
        }

        public static float Sum<T>(IReadOnlyList<T> list, Func<T, float> valueGetter)
        {
            var sum = 0f;

            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];
                sum += valueGetter(item);
            }

            return sum;
        }

        public static long Sum<T>(IReadOnlyList<T> list, Func<T, long> valueGetter)
        {
            long sum = 0;

            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];
                sum += valueGetter(item);
            }

            return sum;
        }

        /// <summary>
        /// Builds a new list holding the same items typed as the base type G, using ConvertAll with
        /// an identity lambda; the source list is left unchanged.
        /// </summary>
        public static List<G> Convert<T, G>(List<T> items) where T : class, G where G : class
        {
            return items.ConvertAll<G>(t => t);
        }

        /// <summary>
        /// Joins with a fixed ", " separator, so [a, b] gives "a, b"; a null sequence yields an
        /// empty string.
        /// </summary>
        public static string FormString(this IEnumerable<string> list)
        {
            if (list == null)
            {
                return string.Empty;
            }

            // The pooled builder returns to the queue at scope exit, after ToString has already
            // produced the result.
            using var db = new SharedStringBuilder(out var result);

            var first = true;
            foreach (var str in list)
            {
                if (!first)
                {
                    result.Append(", ");
                }

                result.Append(str);
                first = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// A null separator falls back to ", " and a null converter to ToString, which then needs
        /// non-null items; the first item is written before the loop so separators land only
        /// between items.
        /// </summary>
        public static string FormStringGeneric<T>(this IReadOnlyList<T> list, string separator = null, Func<T, string> converter = null)
        {
            if (list == null)
            {
                return string.Empty;
            }

            if (separator == null)
            {
                separator = ", ";
            }

            if (converter == null)
            {
                converter = x => x.ToString();
            }

            using var db = new SharedStringBuilder(out var result);

            if (list.Any())
            {
                result.Append(converter(list[0]));

                for (var i = 1; i < list.Count; i++)
                {
                    result.Append(separator);
                    result.Append(converter(list[i]));
                }
            }
            return result.ToString();
        }


        /// <summary>
        /// An empty list gives true with a default output; one item gives true with its value; with
        /// more items, the result is true only if isEqual holds for every item's value against the
        /// first item's value.
        /// </summary>
        public static bool IsSameFields<ITEM, DATA>(List<ITEM> infoItems, Func<ITEM, DATA> getter, Func<DATA, DATA, bool> isEqual, out DATA sameFiled)
        {
            sameFiled = default;
            if (infoItems.Count > 0)
            {
                sameFiled = getter(infoItems[0]);
            }

            if (infoItems.Count > 1)
            {
                // Copied into a local because a lambda cannot capture an out parameter.
                var sameFiledCopy = sameFiled;
                return infoItems.TrueForAll(_ => isEqual(getter(_), sameFiledCopy));
            }

            return true;
        }

        /// <summary>
        /// A repeated key overwrites the earlier entry through the indexer, so the last item with a
        /// given key wins.
        /// </summary>
        public static Dictionary<KEY, VALUE> ConvertToDict<KEY, VALUE, LIST_ITEM>(this IEnumerable<LIST_ITEM> list,
            Func<LIST_ITEM, KEY> item2key, Func<LIST_ITEM, VALUE> item2value)
        {
            var result = new Dictionary<KEY, VALUE>();
            foreach (var modelItem in list)
            {
                result[item2key(modelItem)] = item2value(modelItem);
            }

            return result;
        }

        /// <summary>
        /// return pivotIndex or next/previous if IsSuitable provided 
        /// </summary>  
        public static int FindConsecutiveItemIndex<T>(List<T> list, int pivotIndex, bool next = true,
            Predicate<T> IsSuitable = null) where T : class
        {
            // An out-of-range pivot returns -1. With a predicate, a forward search scans from the
            // pivot to the end and a backward search scans from the pivot down to 0, each
            // returning the first match or -1; for example, a forward search from pivot 2 in 5
            // items where only index 4 matches gives 4.
            if (!(pivotIndex >= 0 && pivotIndex < list.Count))
            {
                return -1;
            }

            if (next)
            {
                return IsSuitable != null ? list.FindIndex(pivotIndex, node => IsSuitable(node)) : pivotIndex;
            }

            return IsSuitable != null ? list.FindLastIndex(pivotIndex, node => IsSuitable(node)) : pivotIndex;
        }


        /// <summary>
        /// Finds pivotItem by reference, steps one index in the chosen direction, then searches for
        /// a suitable item without wrapping around. If pivotItem is null or absent and
        /// tryReturnLastOrFirst is set, the search starts at index 0 going forward or at the last
        /// index going backward. Example: for [A,B,C] with pivot C and next, the step gives index
        /// 3, which is out of range, so the result is null.
        /// </summary>
        public static T FindConsecutiveElem<T>(this List<T> list, T pivotItem = null, bool next = true, Predicate<T> IsSuitable = null, bool tryReturnLastOrFirst = true)
            where T : class
        {
            var found = -1;
            var index = -1;
            if (list.Count > 0)
            {
                if (pivotItem != null)
                {
                    index = list.FindIndex(d => d == pivotItem);
                }

                if (index >= 0)
                {
                    var curIndex = IterateIndex(index, next);
                    found = FindConsecutiveItemIndex(list, curIndex, next, IsSuitable);
                }
                else if (tryReturnLastOrFirst)
                {
                    if (next)
                    {
                        found = FindConsecutiveItemIndex(list, 0, true, IsSuitable);
                    }
                    else
                    {
                        found = FindConsecutiveItemIndex(list, list.Count - 1, false, IsSuitable);
                    }
                }
            }

            // found stays -1 when nothing matched, and that maps to default, which is null.
            return found >= 0 && found < list.Count ? list[found] : default;
        }

        public static int IterateIndex(int index, bool next)
        {
            return next ? index + 1 : index - 1;
        }

        /// <summary>
        /// Returns the index itself when it is valid and null otherwise.
        /// </summary>
        public static int? CheckIndexInRange<T>(this List<T> list, int index) => 0 <= index && index < list.Count ? index : default(int?);

        public static bool IsIndexInRange<T>(this List<T> list, int index) => 0 <= index && index < list.Count;

        /// <summary>
        /// Moves one step and then validates; for example, index 0 with next false becomes -1 and
        /// returns null.
        /// </summary>
        public static int? GetConsecutiveIndex<T>(List<T> list, int index, bool next)
        {
            index = IterateIndex(index, next);
            return CheckIndexInRange(list, index);
        }

        /// <summary>
        /// Each read asks UserText again rather than caching the string.
        /// </summary>
        static string openingQuote => UserText.GetLocalizedString("OpeningQuote");
        static string closingQuote => UserText.GetLocalizedString("ClosingQuote");
        public static string separator => UserText.GetLocalizedString("ListItemSeparator");
        public static string FormStringWithQuotes(string caption)
        {
            return openingQuote + caption + closingQuote;
        }

        /// <summary>
        /// Wraps each item in the localized quotes and joins the items with the localized
        /// separator; an empty sequence gives an empty string.
        /// </summary>
        public static string FormStringWithQuotes(this IEnumerable<string> items)
        {
            using var db = new SharedStringBuilder(out var result);
            var first = true;
            foreach (var str in items)
            {
                if (!first)
                {
                    result.Append(separator);
                }

                result.Append(openingQuote);
                result.Append(str);
                result.Append(closingQuote);
                first = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// Without an explicit separator, the localized list separator is used.
        /// </summary>
        public static string FormStringWithSeparator(IEnumerable<string> items)
        {
            return FormStringWithSeparator(items, separator);
        }
        public static string FormStringWithSeparator(IEnumerable<string> items, string separator)
        {
            using var db = new SharedStringBuilder(out var result);

            var first = true;
            foreach (var str in items)
            {
                if (!first)
                {
                    result.Append(separator);
                }
                result.Append(str);
                first = false;
            }

            return result.ToString();
        }

        /// <summary>
        /// A null collection returns null; the count comes straight from the collection.
        /// </summary>
        public static string GetGenericShortCaptionForList(IReadOnlyCollection<string> captions,
            int visibleNameCountSoftLimit = 2)
        {
            if (captions == null)
            {
                return null;
            }

            return GetGenericShortCaption(captions, captions.Count, visibleNameCountSoftLimit);
        }

        /// <summary>
        /// Count() walks the sequence once and GetGenericShortCaption walks it again, so the
        /// sequence must yield the same items when enumerated more than once.
        /// </summary>
        public static string GetGenericShortCaptionForEnumerable(this IEnumerable<string> captions,
            int visibleNameCountSoftLimit = 2)
        {
            if (captions == null)
            {
                return null;
            }

            return GetGenericShortCaption(captions, captions.Count(), visibleNameCountSoftLimit);
        }

        private static string GetGenericShortCaption(IEnumerable<string> captions, int totalCount,
            int visibleNameCountSoftLimit = 2)
        {
            if (captions == null)
            {
                return null;
            }

            // Truncation starts only above limit + 1 items. With limit 2, up to three captions are
            // all quoted; five captions give the first two quoted plus a hidden count of 3.
            var overCreatorsNameCountSoftLimit = visibleNameCountSoftLimit + 1;

            if (totalCount > overCreatorsNameCountSoftLimit)
            {
                var visibleCaptions = captions.Take(visibleNameCountSoftLimit);
                var personText = FormStringWithQuotes(visibleCaptions);
                return
                    string.Format(UserText.IssueAutomation_Advanced_XAndYOthersFormat, personText,
                        totalCount - visibleNameCountSoftLimit);
            }

            return FormStringWithQuotes(captions);
        }

        /// <summary>
        /// A null collection or one with zero items both count as empty.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count < 1;
        }

        public static bool IsNotNullAndNotEmpty<T>(this ICollection<T> collection) => !collection.IsNullOrEmpty();

        public static bool IsNullOrEmptyRO<T>(this IReadOnlyCollection<T> collection)
        {
            return collection == null || collection.Count < 1;
        }

        /// <summary>
        /// A null elements sequence is ignored; on a List&lt;T&gt; variable, the instance
        /// List.AddRange is chosen over this extension.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> elements)
        {
            if (elements == null) return;

            foreach (var element in elements)
            {
                collection.Add(element);
            }
        }

        // only unique items
        public static List<(T item, int count)> GetOccurrences<T>(this ICollection<T> collection)
        {
            // Counts go into a pooled dictionary and are copied into a new list before the
            // dictionary returns to the pool; for example, [a, b, a] gives (a, 2) and (b, 1), in
            // dictionary enumeration order.
            using var db = DictionaryPool<T, int>.Get(out var occurrences);

            foreach (var item in collection)
            {
                if (occurrences.ContainsKey(item))
                {
                    occurrences[item]++;
                }
                else
                {
                    occurrences[item] = 1;
                }
            }

            return occurrences.Select(pair => (pair.Key, pair.Value)).ToList();
        }

        /// <summary>
        /// Allocates with capacity 1 to hold exactly the one item.
        /// </summary>
        public static List<T> ToSingleItemList<T>(this T item)
        {
            return new List<T>(1) { item };
        }
    }
}
