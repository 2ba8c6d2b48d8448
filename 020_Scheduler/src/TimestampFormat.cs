/// <summary>
/// Precision of a timestamp: unspecified, seconds, milliseconds or microseconds.
/// </summary>
public enum TimestampFormat
{
    Unspecified,
    Seconds,
    Milliseconds,
    Microseconds
}
