/*
 * Converts TimeSpan to and from JSON strings for System.Text.Json, writing hours and minutes only.
 */
using System.Text.Json.Serialization;
using System.Text.Json;


namespace Scheduler.Tests
{
    public class TimeSpanConverter : JsonConverter<TimeSpan>
    {
        public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                if (reader.TokenType == JsonTokenType.Null)
                    return default;
                if (TimeSpan.TryParse(reader.GetString(), out var timeSpan))
                    return timeSpan;
            }
            catch
            {
            }
            // A null token, unparsable text, or a non-string token that makes GetString throw all
            // yield TimeSpan.Zero.
            return default;
        }

        public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
        {
            // Days and seconds are dropped, so 1 day 2 hours 30 minutes 15 seconds writes "02:30".
            writer.WriteStringValue(value.ToString("hh\\:mm"));
        }
    }

}
