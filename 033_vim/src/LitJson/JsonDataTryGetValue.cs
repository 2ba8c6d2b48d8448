// Written for the build: the TryGetValue helpers the project's changed LitJson gives JsonData
// (AppearSet, SMarker, MarkerAPI ... read optional fields with json.TryGetValue("key", out x)).
// Like vim.JsonExtMethods for JsonElement: false when the data is not an object or lacks the key
// (or holds null there); numbers and booleans are given as text to a string, and numeric text is
// parsed (invariant culture) into a number.
using System;
using System.Collections;
using System.Globalization;
using LitJson;

// In the global namespace so callers that write LitJson.JsonData in full (no using LitJson) find them too.
    public static class JsonDataTryGetValueExtensions
    {
        /// <summary>The text of a string value; other values as their text (JSON for objects and arrays).</summary>
        public static string GetString(this JsonData json)
        {
            if (json == null) return null;
            return json.IsString ? (string)json : (json.IsObject || json.IsArray) ? json.ToJson() : json.ToString();
        }

        // The number/boolean readers the host bridges (021 Archicad, 009 Vectorworks) call: a whole
        // number read as double (or the reverse) is converted, numeric text is parsed (invariant culture).
        public static double GetDouble(this JsonData json)
        {
            if (json.IsDouble) return (double)json;
            if (json.IsInt) return (int)json;
            if (json.IsLong) return (long)json;
            return double.Parse(json.GetString(), CultureInfo.InvariantCulture);
        }

        public static int GetInt(this JsonData json)
        {
            if (json.IsInt) return (int)json;
            if (json.IsLong) return (int)(long)json;
            if (json.IsDouble) return (int)(double)json;
            return int.Parse(json.GetString(), CultureInfo.InvariantCulture);
        }

        public static long GetLong(this JsonData json)
        {
            if (json.IsLong) return (long)json;
            if (json.IsInt) return (int)json;
            if (json.IsDouble) return (long)(double)json;
            return long.Parse(json.GetString(), CultureInfo.InvariantCulture);
        }

        public static bool GetBoolean(this JsonData json)
        {
            if (json.IsBoolean) return (bool)json;
            return bool.Parse(json.GetString());
        }

        public static bool TryGetValue(this JsonData json, string property, out JsonData value)
        {
            value = null;
            if (json == null || !json.IsObject || !((IDictionary)json).Contains(property))
                return false;
            value = json[property];
            return value != null;
        }

        public static bool TryGetValue(this JsonData json, string property, out string value)
        {
            value = null;
            if (!TryGetValue(json, property, out JsonData v))
                return false;
            value = v.IsString ? (string)v : (v.IsObject || v.IsArray) ? v.ToJson() : v.ToString();
            return true;
        }

        public static bool TryGetValue(this JsonData json, string property, out long value)
        {
            value = 0;
            if (!TryGetValue(json, property, out JsonData v))
                return false;
            if (v.IsLong) { value = (long)v; return true; }
            if (v.IsInt) { value = (int)v; return true; }
            if (v.IsDouble) { value = (long)(double)v; return true; }
            if (v.IsString) return long.TryParse((string)v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return false;
        }

        public static bool TryGetValue(this JsonData json, string property, out int value)
        {
            value = 0;
            if (!TryGetValue(json, property, out long l) || l < int.MinValue || l > int.MaxValue)
                return false;
            value = (int)l;
            return true;
        }

        public static bool TryGetValue(this JsonData json, string property, out double value)
        {
            value = 0;
            if (!TryGetValue(json, property, out JsonData v))
                return false;
            if (v.IsDouble) { value = (double)v; return true; }
            if (v.IsInt) { value = (int)v; return true; }
            if (v.IsLong) { value = (long)v; return true; }
            if (v.IsString) return double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return false;
        }

        public static bool TryGetValue(this JsonData json, string property, out float value)
        {
            value = 0;
            if (!TryGetValue(json, property, out double d))
                return false;
            value = (float)d;
            return true;
        }

        public static bool TryGetValue(this JsonData json, string property, out bool value)
        {
            value = false;
            if (!TryGetValue(json, property, out JsonData v))
                return false;
            if (v.IsBoolean) { value = (bool)v; return true; }
            if (v.IsInt) { value = (int)v != 0; return true; }
            if (v.IsLong) { value = (long)v != 0; return true; }
            if (v.IsString) return bool.TryParse((string)v, out value);
            return false;
        }

        public static bool TryGetValue(this JsonData json, string property, out DateTime value)
        {
            value = default;
            if (!TryGetValue(json, property, out string s))
                return false;
            return DateTime.TryParse(s, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out value);
        }
    }
