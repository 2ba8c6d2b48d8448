/*
 * Translates time-zone ids in both directions between the system's local IANA ids and the ids a
 * web service accepts. The supported web ids come from Web.GetWebTimeZoneIdsAsync under
 * RetryHelper, or, if that fails, from the keys of an embedded JSON resource. They feed one shared
 * TimeZoneIdMapping reached through an AsyncLazy. That mapping answers each lookup from two
 * concurrent caches first, then by direct or patched matching, and records each match in both
 * caches. Once the input passes the Try methods' check, a lookup always succeeds: unmatched local
 * ids become UTC, and unmatched web ids pass through unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using amazon.lib;
using ralveto.Utility;
using vim;
using AppOp = vim.AppOp;

namespace Scheduler.Library.Wrappers;

public static class TimeZoneIdConverter
{
    /// <summary>
    /// Unsupported zones come back as UTC rather than throwing, so this throws only for input
    /// rejected by the Try method's check.
    /// </summary>
    public static string ConvertLocalIanaIdToWebIanaId(string localIanaId)
    {
        return TryConvertLocalIanaIdToWebIanaId(localIanaId, out var webIanaId)
            ? webIanaId
            : throw new Exception($"Cannot convert LOCAL IANA id {localIanaId} to WEB IANA id");
    }

    /// <summary>
    /// An unmatched web id is returned as the local id, so this throws only for null or empty
    /// input.
    /// </summary>
    public static string ConvertWebIanaIdToLocalIanaId(string webIanaId)
    {
        return TryConvertWebIanaIdToLocalIanaId(webIanaId, out var localIanaId)
            ? localIanaId
            : throw new Exception($"Cannot convert WEB IANA id {webIanaId} to LOCAL IANA id");
    }

    /// <summary>
    /// Every conversion reads its mapping through this field's Value, so all of them share one
    /// TimeZoneIdMapping and its caches.
    /// </summary>
    public static readonly AsyncLazy<TimeZoneIdMapping> TimeZoneIdMappingCached = AsyncLazy.From(async () => await GetTimeZoneIdMapping().ConfigureAwait(false));

    /// <summary>
    /// TryGetWebIdByLocalId returns true on every path, so false here comes only from the HasValue
    /// check.
    /// </summary>
    public static bool TryConvertLocalIanaIdToWebIanaId(string localIanaId, out string webIanaId)
    {
        if (localIanaId.HasValue())
            return TimeZoneIdMappingCached.Value.TryGetWebIdByLocalId(localIanaId, out webIanaId);

        webIanaId = null;
        return false;
    }

    public static bool TryConvertWebIanaIdToLocalIanaId(string webIanaId, out string localIanaId)
    {
        if (!webIanaId.NullOrEmpty())
            return TimeZoneIdMappingCached.Value.TryGetLocalIdByWebId(webIanaId, out localIanaId);

        localIanaId = null;
        return false;
    }

    /// <summary>
    /// Fetches the web id list and wraps it in a new mapping; nothing is cached here, only through
    /// TimeZoneIdMappingCached.
    /// </summary>
    public static async Task<TimeZoneIdMapping> GetTimeZoneIdMapping()
    {
        var supportedWebZoneIds = await GetWebTimeZoneIdsAsync().ConfigureAwait(false);

        return new TimeZoneIdMapping(supportedWebZoneIds);
    }

    /// <summary>
    /// The server answer is used whenever it is non-null. Single in the file reader sits outside
    /// its try, so a missing or duplicated resource name throws from there instead of reaching this
    /// method's own exception.
    /// </summary>
    private static async Task<List<string>> GetWebTimeZoneIdsAsync()
    {
        //Read web time zones from server. If failed, read from file
        return await ReadWebTimeZoneIdsFromServerAsync().ConfigureAwait(false) ?? await ReadWebTimeZoneIdsFromFileAsync().ConfigureAwait(false)
            ?? throw new Exception("Cannot get web time zones");
    }

    /// <summary>
    /// A non-OK result is turned into an exception so RetryHelper treats it like a failed call.
    /// Once retrying gives up, the error is logged and null signals the file fallback; an OK result
    /// carrying null ids also returns null.
    /// </summary>
    public static async Task<List<string>?> ReadWebTimeZoneIdsFromServerAsync()
    {
        try
        {
            return await RetryHelper.RetryAsync(async () =>
            {
                var (result, timezoneIds) = await Web.GetWebTimeZoneIdsAsync(new AppOp.Context(nameof(TimeZoneIdConverter))).ConfigureAwait(false);

                return result.IsOk
                    ? timezoneIds
                    : throw new Exception(result.info);
            }, 3, 1000)
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Write("Cannot get web time zones, will read from file", e);
            return null;
        }
    }

    /// <summary>
    /// Returns the keys of the resource's data object and discards its values. A missing data
    /// property, a non-object value or bad JSON is caught, logged and returned as null.
    /// </summary>
    public static async Task<List<string>?> ReadWebTimeZoneIdsFromFileAsync()
    {
        var assembly = typeof(TimeZoneIdConverter).Assembly;

        var timeZoneFile = assembly.GetManifestResourceNames()
            .Single(x => x.Contains("web-timezones-supported-object.json"));

        try
        {
            using var timeZonesResourceStream = assembly.GetManifestResourceStream(timeZoneFile);

            using var data = await JsonDocument.ParseAsync(timeZonesResourceStream!).ConfigureAwait(false);

            // nameof ties the looked-up key to TimeZoneResult.data, so the JSON key is "data".
            var dataElement = data.RootElement.GetProperty(nameof(TimeZoneResult.data));

            if (dataElement.ValueKind != JsonValueKind.Object)
                throw new Exception($@"Invalid timezones data: {dataElement}");

            var timeZonesDict = JsonSerializer.Deserialize<Dictionary<string, string>>(dataElement)!;

            return timeZonesDict.Keys.ToList();
        }
        catch (Exception e)
        {
            Log.Write("Cannot read web time zones from file", e);
            return null;
        }
    }

    /// <summary>
    /// Holds the supported web ids and two caches kept in step, so a web id found from a local one
    /// maps straight back. TryAdd keeps the first pair: if two local ids resolve to the same web
    /// id, the reverse cache keeps whichever was seen first.
    /// </summary>
    public class TimeZoneIdMapping
    {
        private readonly string[] _supportedWebZoneIds;
        private readonly ConcurrentDictionary<string, string> _localToWebMapping = new();
        private readonly ConcurrentDictionary<string, string> _webToLocalMapping = new();

        public TimeZoneIdMapping(IEnumerable<string>? supportedWebZoneIds)
        {
            // A null list gives an empty array; then every local id that is not cached falls
            // through to UTC.
            _supportedWebZoneIds = supportedWebZoneIds?.ToArray() ?? Array.Empty<string>();

            Invalidate();
        }

        /// <summary>
        /// Tries the cache, then a case-insensitive match in the supported list, then a match after
        /// patching through LocalIdToWebIdMap, then UTC; the returned id takes the list's spelling.
        /// For Asia/Calcutta, with only Asia/Kolkata in the list, the patched match returns
        /// Asia/Kolkata and caches the pair both ways.
        /// </summary>
        public bool TryGetWebIdByLocalId(string localZoneId, out string? webZoneId)
        {
            webZoneId = _localToWebMapping.GetValueOrDefault(localZoneId);

            if (webZoneId != null) return true;

            webZoneId = _supportedWebZoneIds.FirstOrDefault(t => t.Equals(localZoneId, StringComparison.OrdinalIgnoreCase));

            if (webZoneId != null)
            {
                //Cache result
                _localToWebMapping.TryAdd(localZoneId, webZoneId);
                _webToLocalMapping.TryAdd(webZoneId, localZoneId);
                return true;
            }

            var patchedLocalZoneId = getPatchedLocalId(localZoneId);

            webZoneId = _supportedWebZoneIds.FirstOrDefault(t => t.Equals(patchedLocalZoneId, StringComparison.OrdinalIgnoreCase));

            if (webZoneId != null)
            {
                //Cache result
                _localToWebMapping.TryAdd(localZoneId, webZoneId);
                _webToLocalMapping.TryAdd(webZoneId, localZoneId);
                return true;
            }

            // The UTC fallback is not cached, so each call with this id searches the list and logs
            // again.
            Log.Write($"Cannot find WEB IANA id for LOCAL IANA id {localZoneId}, will use UTC"); //web does not support all local zones

            webZoneId = WebTimeZoneMappingRules.UTC;
            return true;
        }

        /// <summary>
        /// Tries the cache, then the system zone with this id, then the system zone for the id
        /// patched through WebIdToLocalIdMap, then the web id itself. FindSystemTimeZoneById throws
        /// when a zone is missing, and the empty catches turn that into the next step.
        /// </summary>
        public bool TryGetLocalIdByWebId(string webZoneId, out string? localZoneId)
        {
            localZoneId = _webToLocalMapping.GetValueOrDefault(webZoneId);

            if (localZoneId != null) return true;

            //If mapping is not found in cache, try to find it in system time zones
            try
            {
                var currentZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(webZoneId);

                localZoneId = currentZoneInfo.Id;

                //Cache result
                _localToWebMapping.TryAdd(localZoneId, webZoneId);
                _webToLocalMapping.TryAdd(webZoneId, localZoneId);

                return true;
            }
            catch { /* ignored */ }

            var patchedWebId = getPatchedWebId(webZoneId);

            try
            {
                var currentZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(patchedWebId);

                localZoneId = currentZoneInfo.Id;

                _localToWebMapping.TryAdd(localZoneId, webZoneId);
                _webToLocalMapping.TryAdd(webZoneId, localZoneId);

                return true;
            }
            catch { /* ignored */ }

            Log.Write($"Cannot find LOCAL IANA id for WEB IANA id {webZoneId}, will use {webZoneId}");

            // This fallback is not cached, so repeated calls retry both system lookups and log
            // each time.
            localZoneId = webZoneId;
            return true;
        }

        /// <summary>
        /// Clears every learned pair but keeps the supported list, then reseeds the UTC pair. The
        /// constructor calls it, so the seed exists from the start, and because both lookups check
        /// the cache first, the seed wins over the list and system-zone steps.
        /// </summary>
        public void Invalidate()
        {
            _localToWebMapping.Clear();
            _webToLocalMapping.Clear();

            //Need to prevent UTC time zone mapping, otherwise it will be mapped to UTC time zone in system.

            //Etc/UTC should be mapped to UTC time zone
            _localToWebMapping.TryAdd("Etc/UTC", WebTimeZoneMappingRules.UTC);

            //UTC should be mapped to Etc/UTC time zone
            _webToLocalMapping.TryAdd(WebTimeZoneMappingRules.UTC, "Etc/UTC");
        }

        private static string getPatchedLocalId(string localZoneId)
        {
            return WebTimeZoneMappingRules.LocalIdToWebIdMap.GetValueOrDefault(localZoneId) ?? localZoneId;
        }

        private static string getPatchedWebId(string webZoneId)
        {
            return WebTimeZoneMappingRules.WebIdToLocalIdMap.GetValueOrDefault(webZoneId) ?? webZoneId;
        }
    }

    /// <summary>
    /// Patch tables read only after a direct match fails. Both properties build a new dictionary on
    /// every read. The tables are not mirrors: the Etc/GMT entries go only from local to web.
    /// </summary>
    private static class WebTimeZoneMappingRules
    {
        public const string UTC = "UTC";

        /// <remarks>
        /// <see href="https://cldr.unicode.org/development/development-process/design-proposals/updating-bcp-47-timezone-mapping#:~:text=with%20canonical%20mappings">Timezone Mapping</see>
        /// </remarks>
        public static Dictionary<string, string> LocalIdToWebIdMap => new()
        {
            { "Etc/UTC", UTC },
            { "Etc/GMT+11", "Pacific/Niue" },
            { "Etc/GMT+9", "America/Anchorage" },
            { "Etc/GMT+8", "America/Los_Angeles" },
            { "Etc/GMT+2", "America/Miquelon" },
            { "Etc/GMT-12", "Pacific/Fiji" },
            { "Etc/GMT-13", "Pacific/Tongatapu" },
            { "America/Indianapolis", "America/Indiana/Indianapolis" },
            { "America/Buenos_Aires", "America/Argentina/Buenos_Aires" },
            { "Europe/Kiev", "Europe/Kyiv" },
            { "Asia/Calcutta", "Asia/Kolkata" },
            { "Asia/Katmandu", "Asia/Kathmandu" },
            { "Asia/Rangoon", "Asia/Yangon" }
        };

        /// <summary>
        /// Maps newer web spellings back to older ids for the system lookup in
        /// TryGetLocalIdByWebId.
        /// </summary>
        public static Dictionary<string, string> WebIdToLocalIdMap => new()
        {
            { UTC, "Etc/UTC"},
            { "America/Indiana/Indianapolis", "America/Indianapolis" },
            { "America/Argentina/Buenos_Aires", "America/Buenos_Aires" },
            { "Europe/Kyiv", "Europe/Kiev" },
            { "Asia/Kolkata", "Asia/Calcutta" },
            { "Asia/Kathmandu", "Asia/Katmandu" },
            { "Asia/Yangon", "Asia/Rangoon" },
        };
    }
}

/// <summary>
/// The shape of the web time-zone list (the embedded web-timezones-supported-object.json and the
/// user/timezones answer): "data" maps each accepted zone id to its name.
/// </summary>
public class TimeZoneResult
{
    /// <summary>
    /// The file reader uses nameof(data) as the JSON key it looks up, so renaming this property
    /// changes that key.
    /// </summary>
    public Dictionary<string, string>? data { get; set; }
}
