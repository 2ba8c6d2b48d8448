// Written for the build: the piece of the project's changed LitJson that the served LitJson
// package lacks: TryToObject, which maps JSON to T and gives default(T) instead of throwing when
// the text does not fit T.
using System;

namespace LitJson
{
    public static class JsonMapperTry
    {
        public static T TryToObject<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            try
            {
                return JsonMapper.ToObject<T>(json);
            }
            catch (JsonException)
            {
                return default(T);
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
            catch (FormatException)
            {
                return default(T);
            }
        }
    }
}
