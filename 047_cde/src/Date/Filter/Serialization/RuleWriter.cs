/*
 * Visitor that turns each concrete date filter rule into one JSON object on the shared writer.
 * Every Write overload opens the object, writes the type tag first, then writes the fields
 * RuleReader expects for that type, and closes the object. Rules call back into it from WriteInto,
 * so a converter creates one per serialization, and the writer it is given must be positioned
 * where a value may start. Date bounds are passed to the serializer so that its registered date
 * data converters handle them.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace Date.Filter.Serialization
{
    public class RuleWriter : IRuleWriter
    {
        /// <summary>
        /// The writer belongs to the caller; this class only appends tokens and never flushes or
        /// closes it.
        /// </summary>
        private readonly JsonWriter writer;
        private readonly JsonSerializer serializer;

        public RuleWriter(JsonWriter writer, JsonSerializer serializer)
        {
            this.writer = writer;
            this.serializer = serializer;
        }

        /// <summary>
        /// The overloads are explicit interface implementations, so they can only be reached
        /// through an IRuleWriter reference, such as the one passed to WriteInto.
        /// </summary>
        void IRuleWriter.Write(NotSetRule rule)
        {
            writer.WriteStartObject();
            // Rules without parameters serialize to the type tag alone, for example an object
            // holding just the type property.
            WriteType(DateFilterRuleType.NotSet);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(BeforeNowRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.BeforeNow);
            writer.WriteEndObject();
        }
        
        void IRuleWriter.Write(WithinLastNDaysRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.WithinLastNDays);
            WriteDays(rule.DaysOffset);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(InNDaysFromNowRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.InNDaysFromNow);
            WriteDays(rule.DaysOffset);
            // IncludeAllDaysBefore is stored under the includeNow key, which is the key RuleReader
            // reads back for this rule.
            WriteIncludeNow(rule.IncludeAllDaysBefore);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreThanNDaysAgoRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.MoreThanNDaysAgo);
            WriteDays(rule.DaysOffset);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(LessOrEqualCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomLessOrEqual);
            // When the bound is missing, an error is logged and the object is closed without a
            // date key, so reading it back yields a rule built with a null date.
            if (rule.To != null)
            {
                // Only the bound's Origin date data is written, not the RuleDate wrapper around
                // it.
                WriteDateData(rule.To.Value.Origin);
            }
            else
            {
                Debug.LogError($"{nameof(LessOrEqualCustomRule)}.{nameof(rule.To)} is null");
            }
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreOrEqualCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomMoreOrEqual);
            if (rule.From != null)
            {
                WriteDateData(rule.From.Value.Origin);
            }
            else
            {
                Debug.LogError($"{nameof(MoreOrEqualCustomRule)}.{nameof(rule.From)} is null");
            }
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(EqualCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomEqual);
            if (rule.From != null)
            {
                WriteDateData(rule.From.Value.Origin);
            }
            else
            {
                Debug.LogError($"{nameof(EqualCustomRule)}.{nameof(rule.From)} is null");
            }
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomMore);
            if (rule.From != null)
            {
                WriteDateData(rule.From.Value.Origin);
            }
            else
            {
                Debug.LogError($"{nameof(MoreCustomRule)}.{nameof(rule.From)} is null");
            }
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(LessCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomLess);
            if (rule.To != null)
            {
                WriteDateData(rule.To.Value.Origin);
            }
            else
            {
                Debug.LogError($"{nameof(LessCustomRule)}.{nameof(rule.To)} is null");
            }
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(BetweenCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomBetween);
            // From goes under date and To goes under date2. Each is checked separately, so a
            // half-set range still writes the bound that exists.
            if (rule.From != null)
            {
                WriteDateData(rule.From.Value.Origin);
            }
            else
            {
                Debug.LogError($"{nameof(BetweenCustomRule)}.{nameof(rule.From)} is null");
            }
            if (rule.To != null)
            {
                WriteDateData(rule.To.Value.Origin, RuleConverter.Date2Key);
            }
            else
            {
                Debug.LogError($"{nameof(BetweenCustomRule)}.{nameof(rule.To)} is null");
            }
            writer.WriteEndObject();
        }

        private void WriteType(DateFilterRuleType type)
        {
            writer.WritePropertyName(RuleConverter.TypeKey);
            writer.WriteValue(type);
        }

        private void WriteDays(int days)
        {
            writer.WritePropertyName(RuleConverter.DaysKey);
            writer.WriteValue(days);
        }
        
        private void WriteIncludeNow(bool value)
        {
            writer.WritePropertyName(RuleConverter.IncludeNowKey);
            writer.WriteValue(value);
        }

        private void WriteDateData(IDateData dateData)
        {
            WriteDateData(dateData, RuleConverter.DateKey);
        }
        
        private void WriteDateData(IDateData dateData, string key)
        {
            writer.WritePropertyName(key);
            // Serializing through the serializer rather than writing directly to the writer lets
            // the converters registered on it, such as the date data converter, choose the nested
            // shape.
            serializer.Serialize(writer, dateData);
        }
    }
}
