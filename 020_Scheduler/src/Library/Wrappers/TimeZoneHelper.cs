/*
 * Provides a replaceable time zone helper and filters for GMT-style zone ids. Instance creates the
 * local implementation lazily, unless SetImplementation supplied another one first. Actualize must
 * be called to notice a system time zone change. It drops the cached zone data, compares the old
 * and new ids, and raises TimeZoneChanged only when they differ.
 */
using amazon.lib;
using TimeZoneConverter;

namespace Scheduler.Library.Wrappers;

/// <summary>
/// When computer's time zone changes,
/// the time zone cached in .net in TimeZone.CurrentTimeZone doesn't update.
/// <see href="https://github.com/dotnet/runtime/issues/1797"/>
/// </summary>
public interface ITimeZoneHelper
{
    event Action? TimeZoneChanged;
    void Actualize();
    string GetCurrentIanaId();
}

public static class TimeZoneHelper
{
    private static ITimeZoneHelper _instance;

    public static ITimeZoneHelper Instance => _instance ??= new LocalImplementation();

    /// <summary>
    /// Passing null makes the next Instance access create a new local implementation.
    /// </summary>
    public static void SetImplementation(ITimeZoneHelper implementation) => _instance = implementation;
    
    /// <summary>
    /// Drops a zone when its Id starts with GMT or Etc/GMT, or when its Windows id converts to such
    /// an IANA id; for example, "Etc/GMT+5" is removed by the first test.
    /// </summary>
    public static IReadOnlyCollection<TimeZoneInfo> NoGmtTimeZones(this IEnumerable<TimeZoneInfo> timeZones) => timeZones
        .Where(t => !(t.Id.IsGmtTimeZoneId() || TZConvert.TryWindowsToIana(t.Id, out var gmtid) && gmtid.IsGmtTimeZoneId())).ToList();

    public static bool IsGmtTimeZoneId(this string timeZoneId) => timeZoneId.StartsWith("GMT") || timeZoneId.StartsWith("Etc/GMT");

    private class LocalImplementation: ITimeZoneHelper
    {
        private const string DefaultIanaId = "Etc/UTC";
        public event Action? TimeZoneChanged;

        void ITimeZoneHelper.Actualize()
        {
            var priorId = TimeZoneInfo.Local.Id;
            TimeZoneInfo.ClearCachedData();
            var currentId = TimeZoneInfo.Local.Id;
            if (currentId != priorId)
            {
                Log.Write($"TimeZone changed from {priorId} to {currentId}");
                TimeZoneChanged?.Invoke();
            }
        }

        /// <summary>
        /// When the local id has no Windows-to-IANA mapping, this logs a line and falls back to
        /// Etc/UTC.
        /// </summary>
        string ITimeZoneHelper.GetCurrentIanaId()
        {
            if (TZConvert.TryWindowsToIana(TimeZoneInfo.Local.Id, out var ianaId))
            {
                return ianaId;
            }
            Log.Write($"Cannot obtain IANA id from {TimeZoneInfo.Local.Id}, use {DefaultIanaId}");
            return DefaultIanaId;
        }
    }
}
