// Written for the build: KeyValuePair<K,V>.Deconstruct (a copy of 015's, which is internal to vim), which .NET Framework 4.8 lacks (foreach (var (k, v) in dict)).
namespace System.Collections.Generic
{
    internal static class KeyValuePairDeconstruct
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
