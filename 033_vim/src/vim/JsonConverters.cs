/*
 * A System.Text.Json converter for DateTime that reads dates with the invariant culture and writes
 * them as "yyyy-MM-dd HH:mm:ss", dropping fractional seconds and any time zone.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace vim
{
    public static class JsonConverters
    {
        public static readonly DateTime dateZero = new DateTime(2000, 1, 1);
        public class CloudDateTimeConverter : JsonConverter<DateTime>
        {
            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                if (DateTime.TryParse(reader.GetString(),
                                    CultureInfo.InvariantCulture.DateTimeFormat,
                                    DateTimeStyles.None,
                                    out var dt))
                {
                    // A value equal to dateZero (midnight, 1 January 2000) becomes
                    // DateTime.MinValue, as does a string that fails to parse. Both end up as the
                    // same empty date.
                    if (dt == dateZero)
                        dt = DateTime.MinValue;
                    return dt;
                }
                return DateTime.MinValue;
            }

            public override void Write(Utf8JsonWriter writer, DateTime dateTimeValue, JsonSerializerOptions options) =>
                writer.WriteStringValue(
                    dateTimeValue.ToString(@"yyyy-MM-dd HH:mm:ss",
                                            CultureInfo.InvariantCulture));
        }
    }
}
