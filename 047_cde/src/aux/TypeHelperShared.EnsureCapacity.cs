// Written from its callers: the collections' EnsureCapacity (newer .NET has it; net48 does not) and
// TypeHelperShared.EnsureCapacity, as the callers use them before filling a collection.
using System.Collections.Generic;

namespace aux
{
    public static partial class TypeHelperShared
    {
        // Grows the list's capacity to at least count (never shrinks it).
        public static void EnsureCapacity<T>(List<T> list, int count) => list?.EnsureCapacity(count);

        // A HashSet cannot grow ahead on net48: nothing to do.
        public static void EnsureCapacity<T>(HashSet<T> set, int count) => set?.EnsureCapacity(count);
    }
}

public static class CollectionCapacityExtensions
{
    public static int EnsureCapacity<T>(this List<T> list, int capacity)
    {
        if (list.Capacity < capacity)
            list.Capacity = capacity;
        return list.Capacity;
    }

    // net48's HashSet and Dictionary cannot grow ahead; the request is only a hint: the capacity they will grow to.
    public static int EnsureCapacity<T>(this HashSet<T> set, int capacity) => System.Math.Max(set.Count, capacity);

    public static int EnsureCapacity<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, int capacity) => System.Math.Max(dictionary.Count, capacity);
}
