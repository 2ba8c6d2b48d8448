/*
 * Holds a fixed calendar day as a local-midnight DateTime that equals only another absolute date
 * with the same value, steps in whole days and writes itself as a JSON object flagged not
 * relative.
 */
using System;
using Newtonsoft.Json;
using DateData.Serialization;

namespace Date
{
    public class AbsoluteDateData : IDateData
    {
        public DateTime Value { get; }

        public AbsoluteDateData(DateTime dt) {
            // SpecifyKind relabels without converting, so the calendar day of the input is kept
            // whatever its original kind.
            Value = DateTime.SpecifyKind(dt.Date, DateTimeKind.Local);
        }
        
        public AbsoluteDateData(int year, int month, int day) {
            Value = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Local);
        }

        public bool IsSame(IDateData other) {
            if (!(other is AbsoluteDateData dateData)) {
                return false;
            }
            
            return Value == dateData.Value;
        }

        public DateTime AddUnit(int amount) {
            return Value.AddDays(amount);
        }
        
        public void Serializer(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteIsRelative(false);
            writer.WriteDateTime(Value);
            writer.WriteEndObject();
        }
    }
}
