/*
 * Provides Unix-time helpers at microsecond precision on top of the 100-nanosecond tick unit,
 * along with the seconds and millisecond bounds that DateTimeExtensions uses to guess a
 * timestamp's unit.
 */
using System;

public static class DateTimeOffsetExtensions
{
    private static readonly DateTimeOffset UnixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The bounds come from DateTimeOffset's own min and max. The comparisons below are strict, so
    /// those exact extremes count as outside the range.
    /// </summary>
    private static readonly long _unixMinSeconds = DateTimeOffset.MinValue.ToUnixTimeSeconds();
    private static readonly long _unixMaxSeconds = DateTimeOffset.MaxValue.ToUnixTimeSeconds();
    public static readonly long UnixMinMilliseconds = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    public static readonly long UnixMaxMilliseconds = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    const long TicksPerMicrosecond = 10;

    public static long ToUnixTimeMicroseconds(this DateTimeOffset timestamp)
    {
        // Ticks are 100 ns, so dividing by 10 gives microseconds. Integer division drops leftover
        // ticks, rounding toward zero on both sides of the epoch.
        return (timestamp - UnixEpoch).Ticks / TicksPerMicrosecond;
    }

    public static DateTimeOffset FromUnixTimeMicroseconds(long timestamp)
    {
        // For example, 1_500_000 µs becomes 15_000_000 ticks, which is 1.5 seconds after the
        // epoch.
        long ticks = timestamp * TicksPerMicrosecond;
        return UnixEpoch.AddTicks(ticks);
    }

    public static bool IsInSecondsLimits(this long timestamp)
        => _unixMinSeconds < timestamp && timestamp < _unixMaxSeconds;

    public static bool IsInMillisecondsLimits(this long timestamp)
        => UnixMinMilliseconds < timestamp && timestamp < UnixMaxMilliseconds;

    /// <summary>
    /// Uses the same 10-ticks-per-microsecond scale as the conversions above.
    /// </summary>
    public static DateTime AddMicroseconds(this DateTime dateTime, long microseconds)
        => dateTime.AddTicks(microseconds * TicksPerMicrosecond);
}
