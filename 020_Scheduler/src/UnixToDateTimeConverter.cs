/*
 * Converts between DateTime values and numeric Unix timestamps in JSON, using a configured unit
 * and a configured time zone. On read, the timestamp is treated as UTC and shifted into that zone.
 * On write, a non-UTC value is interpreted as wall time in that zone before conversion. Null, 0
 * and the default DateTime are treated as equivalent in both directions. The zone can optionally
 * follow changes to the local time zone.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Scheduler.Library.Wrappers;

public class UnixToDateTimeConverter : JsonConverter<DateTime>
{
    public const long MaxPossibleTimestampMs = 253402300799999L;
    public const long MaxPossibleTimestampS = 253402300799L;
    public const long MaxPossibleTimestampMcs = 253402300799999999L;

    /// <summary>
    /// Any format other than Seconds or Microseconds, including Unspecified, uses the millisecond
    /// limit.
    /// </summary>
    public long MaxPossibleTimestamp => TimestampFormat switch
    {
        TimestampFormat.Seconds => MaxPossibleTimestampS,
        TimestampFormat.Microseconds => MaxPossibleTimestampMcs,
        _ => MaxPossibleTimestampMs
    };

    public TimestampFormat TimestampFormat { get; init; }
    public TimeZoneInfo TimeZone { get; private set; }

    public UnixToDateTimeConverter(TimeZoneInfo timeZone, bool keepTimeZoneInSyncWithLocal, TimestampFormat format = TimestampFormat.Milliseconds)
    {
        TimeZone = timeZone;
        this.TimestampFormat = format;
        if (keepTimeZoneInSyncWithLocal)
        {
            // The handler replaces the zone with the current local zone each time the event fires.
            TimeZoneHelper.Instance.TimeZoneChanged += () => TimeZone = TimeZoneInfo.Local;
        }
    }
    
    public DateTime? GetDateTimeNullable(long? timestamp = null)
    {
        // A timestamp of 0 counts as absent, so the epoch instant itself reads back as null.
        if (timestamp == null || timestamp == 0)
            return null;

        var offset = timestamp.Value.GetDateTimeOffset(TimestampFormat);
        return TimeZoneInfo.ConvertTimeFromUtc(offset.UtcDateTime, TimeZone);
    }

    public DateTime GetDateTime(long timestamp)
    {
        var dateTime = GetDateTimeNullable(timestamp);
        return dateTime.GetValueOrDefault();
    }

    public long GetTimestampUtc(DateTime? value)
    {
        if (value == null)
            return 0;

        return GetTimestampUtc(value.Value);
    }

    public long GetTimestampUtc(DateTime value)
    {
        // The default DateTime becomes 0, mirroring the read side.
        if (value == default)
            return 0;

        if (value.Kind == DateTimeKind.Local)
        {
            // ConvertTimeToUtc rejects a Local-kind value unless the source zone is Local.
            // Clearing the kind makes the wall-clock time be read in TimeZone instead.
            value = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        }

        if (value.Kind != DateTimeKind.Utc)
        {
            value = TimeZoneInfo.ConvertTimeToUtc(value, TimeZone);
        }

        return value.ToTimestamp(TimestampFormat);
    }

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            if (reader.TokenType == JsonTokenType.Null)
                return default;

            // A token that is not a number makes TryGetInt64 throw, and the catch below turns that
            // into the default DateTime. Numbers that do not fit in a long return false and also
            // end as default.
            if (reader.TryGetInt64(out var int64))
                    return GetDateTime(int64);
        }
        catch
        {
            // if something wrong - reflect it with default value. do not crush anything
        }

        return default;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        if (value == default)
        {
            // The default DateTime is written as JSON null, which Read turns back into the
            // default.
            writer.WriteNullValue();
        }
        else
        {
            var utc = GetTimestampUtc(value);
            writer.WriteNumberValue(utc);
        }
    }
}
