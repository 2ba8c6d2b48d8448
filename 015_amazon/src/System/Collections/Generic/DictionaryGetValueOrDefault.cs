// Written for the build: IReadOnlyDictionary.GetValueOrDefault, which .NET Framework 4.8 lacks (TimeZoneIdConverter).
namespace System.Collections.Generic
{
    internal static class DictionaryGetValueOrDefault
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }
}
