// Written for the build: Dictionary<TKey,TValue>.TryAdd (.NET Core 2.0), which .NET Framework 4.8 lacks (the
// scheduler app's tables cache one project item provider per project with it): adds when the key is new.
namespace System.Collections.Generic
{
    internal static class DictionaryTryAdd
    {
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
                return false;
            dictionary.Add(key, value);
            return true;
        }
    }
}
