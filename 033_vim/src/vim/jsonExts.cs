using System;
using System.Text.Json;

namespace vim
{
    public static class JsonExtMethods
    {
        /// <summary>
        /// The element's text when it is a JSON string; false (and null) for any other kind.
        /// </summary>
        public static bool TryGetString(this JsonElement JsonElement, out string value)
        {
            value = JsonElement.ValueKind == JsonValueKind.String ? JsonElement.GetString() : null;
            return value != null;
        }
        /// <summary>
        /// JsonElement can be null, this method check this and return false - if it null
        /// </summary>
        public static bool Exist(this JsonElement JsonElement)
        {
            return JsonElement.ValueKind != JsonValueKind.Undefined;
        }
        /// <summary>
        /// as TryGetProperty(), but returns false if JsonElement isn't a JsonValueKind.Object.
        /// Do not throw exception if JsonElement isn't a JsonValueKind.Object
        /// </summary>
        public static bool TryGetValue(this JsonElement JsonElement, string property, out JsonElement value)
        {
            // Guards TryGetProperty, which throws on non-object elements.
            if (JsonElement.ValueKind == JsonValueKind.Object)
            {
                return JsonElement.TryGetProperty(property, out value);
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Get value by property from object.
        /// Do not throw exception if JsonElement isn't a JsonValueKind.Object
        /// if can convert gived property value to string, returns value and true, else returns null and false
        /// </summary>
        public static bool TryGetValue(this JsonElement JsonElement, string property, out string value)
        {
            if (TryGetValue(JsonElement, property, out JsonElement str))
            {
                // Any value kind is accepted. Numbers and booleans come back as their text, so
                // this always succeeds once the key exists.
                value = str.ToString();
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }
        public static bool TryGetValue(this JsonElement JsonElement, string property, out DateTime value)
        {
            if (TryGetValue(JsonElement, property, out JsonElement strElement))
            {
                string str = strElement.ToString();

                try
                {
                    // Parsed with the invariant format and no style flags, so a value without a
                    // zone may come back with an unspecified kind.
                    value = DateTime.Parse(str, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    return true;
                }
                catch
                {
                    value = default;
                    return false;
                }
            }
            else
            {
                value = default;
                return false;
            }
        }
        public static bool TryGetValue(this JsonElement JsonElement, string property, out int value)
        {

            if (TryGetValue(JsonElement, property, out JsonElement intElement))
            {
                // Fails for non-numbers, fractions and values outside Int32. For example,
                // 3000000000 returns false.
                if (intElement.ValueKind == JsonValueKind.Number)
                    return intElement.TryGetInt32(out value);
                value = 0;
                return false;
            }
            else
            {
                value = 0;
                return false;
            }
        }
        public static bool TryGetValue(this JsonElement JsonElement, string property, out long value)
        {

            if (TryGetValue(JsonElement, property, out JsonElement intElement))
            {
                if (intElement.ValueKind == JsonValueKind.Number)
                    return intElement.TryGetInt64(out value);
                value = 0;
                return false;
            }
            else
            {
                value = 0;
                return false;
            }
        }
        /// <summary>
        /// Only real JSON true and false count. The string "true" or a number returns false.
        /// </summary>
        public static bool TryGetValue(this JsonElement JsonElement, string property, out bool value)
        {

            if (TryGetValue(JsonElement, property, out JsonElement _value))
            {
                if (_value.ValueKind == JsonValueKind.True)
                {
                    value = true;
                    return true;
                }
                else if (_value.ValueKind == JsonValueKind.False)
                {
                    value = false;
                    return true;
                }
            }

            value = false;
            return false;
        }
        public static bool TryGetValue(this JsonElement JsonElement, string property, out float value)
        {

            if (TryGetValue(JsonElement, property, out JsonElement intElement))
            {
                if (intElement.ValueKind == JsonValueKind.Number)
                    return intElement.TryGetSingle(out value);
                value = 0;
                return false;
            }
            else
            {
                value = 0;
                return false;
            }
        }
    }

    public readonly struct JsonElementExt
    {
        readonly public JsonElement Element;
        public static explicit operator JsonElementExt(JsonElement JsonElement)
        {
            return new JsonElementExt(JsonElement);
        }
        public JsonElementExt(JsonElement JsonElement)
        {
            Element = JsonElement;
        }
        /// <summary>
        /// The named property; a missing key throws KeyNotFoundException (JsonElement.GetProperty).
        /// </summary>
        public JsonElementExt this[string property] => new JsonElementExt(Element.GetProperty(property));
        /// <summary>
        /// A string element gives its text, null/undefined give null, any other value its JSON text (e.g. a numeric id).
        /// </summary>
        public static implicit operator string(JsonElementExt e)
        {
            switch (e.Element.ValueKind)
            {
                case JsonValueKind.String: return e.Element.GetString();
                case JsonValueKind.Null:
                case JsonValueKind.Undefined: return null;
                default: return e.Element.GetRawText();
            }
        }
        /// <summary>The number; a non-number element throws InvalidOperationException (JsonElement.GetInt32).</summary>
        public static explicit operator int(JsonElementExt e) => e.Element.GetInt32();
    }
    public readonly struct JsonElementDefault
    {
        readonly public JsonElement Element;
        /// <summary>
        /// A missing key or a non-object element yields an Undefined element instead of throwing,
        /// so lookups can be chained safely.
        /// </summary>
        public JsonElementDefault this[string property]
        {
            get
            {
                JsonExtMethods.TryGetValue(Element, property, out JsonElement element);
                return new JsonElementDefault(element);
            }
        }
        public static explicit operator JsonElementDefault(JsonElement JsonElement)
        {
            return new JsonElementDefault(JsonElement);
        }
        /// <summary>true only for a JSON true; a missing or other value reads as false.</summary>
        public static explicit operator bool(JsonElementDefault e) => e.Element.ValueKind == JsonValueKind.True;
        /// <summary>The number, or 0 when missing or not a number.</summary>
        public static explicit operator int(JsonElementDefault e) => e.Element.ValueKind == JsonValueKind.Number && e.Element.TryGetInt32(out var v) ? v : 0;
        /// <summary>The string (a number or bool as its JSON text), or null when missing.</summary>
        public static explicit operator string(JsonElementDefault e) => e.Element.ValueKind == JsonValueKind.String ? e.Element.GetString() : e.Element.ValueKind == JsonValueKind.Undefined || e.Element.ValueKind == JsonValueKind.Null ? null : e.Element.GetRawText();
        public JsonElementDefault(JsonElement JsonElement)
        {
            Element = JsonElement;
        }
    }
}
