/*
 * Maps a LocalizedString to and from a plain JSON string. It reads the token text into the
 * LocalizedString constructor and writes its Value back out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Wrappers;

public class LocalizedStingConverter : JsonConverter<LocalizedString>
{
    public override LocalizedString Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        new (reader.GetString());

    public override void Write(
        Utf8JsonWriter writer,
        LocalizedString value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value );
}
