/*
 * Reads values along nested JSON key paths: tryGet descends one key at a time, and the typed
 * readers turn a missing path into null, 0 or false before casting.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace amazon.lib
{
    public static class JsonHelper
    {
        public static JToken tryGet(this JToken json, params string[] keys)
        {
            foreach (var key in keys)
            {
                // Each key descends one level; a missing key yields null and stops the walk, so
                // keys ("a","b") on {"a":{}} return null.
                json = json[key];
                if (json == null)
                    return null;
            }
            return json;
        }

        public static string tryGetString(JToken json, params string[] keys)
        {
            var token = json.tryGet(keys);
            if (token == null) return null;
            return (string)token;
        }

        public static long tryGetLong(JToken json, params string[] keys)
        {
            var token = json.tryGet(keys);
            // A missing path and a stored 0 both give 0, so callers can't tell them apart.
            if (token == null) return 0;
            return (long)token;
        }

        public static bool tryGetBool(JToken json, params string[] keys)
        {
            var token = json.tryGet(keys);
            if (token == null) return false;
            return (bool)token;
        }

        public static List<string> tryGetListString(JToken json, params string[] keys)
        {
            var token = json.tryGet(keys);
            if (token != null)
                try
                {
                    // A value that won't convert to a string list is logged, then the method
                    // returns null.
                    return token.ToObject<List<string>>();
                }
                catch (System.Exception x)
                {
                    Log.Write(x.ToString());
                }
            return null;
        }
    }
}
