/*
 * Newtonsoft.Json converter for IDateFilterRule that hands writing to a RuleWriter visitor and
 * reading to RuleReader, and holds the property names both sides share so that the JSON they write
 * and read lines up.
 */
using System;
using Date.Filter;
using Date.Filter.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Date.Filter.Serialization
{
    public class RuleConverter : JsonConverter<IDateFilterRule>
    {
        public const string DateFormat = "dd-MM-yyyy";
        
        /// <summary>
        /// Changing any of these key strings changes the stored JSON shape, so rules written
        /// earlier would no longer be read back.
        /// </summary>
        public const string TypeKey = "type";
        public const string DaysKey = "days";
        public const string IncludeNowKey = "includeNow";
        public const string DateKey = "date";
        public const string Date2Key = "date2";
        public const string IsRelativeKey = "isRelative";
        public const string ValueKey = "value";
        public const string UnitsKey = "units";
        
        public override void WriteJson(JsonWriter writer, IDateFilterRule value, JsonSerializer serializer)
        {
            var ruleWriter = new RuleWriter(writer, serializer);
            // The rule picks the matching IRuleWriter.Write overload itself, so no type switch is
            // needed here.
            value.WriteInto(ruleWriter);
        }

        public override IDateFilterRule ReadJson(JsonReader reader, Type objectType, IDateFilterRule existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            return RuleReader.Read(reader, serializer);
        }
    }
}
