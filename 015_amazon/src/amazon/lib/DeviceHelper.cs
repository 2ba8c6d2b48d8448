using static amazon.lib.RevisionControl;
using Scheduler.Library.Wrappers;

namespace amazon.lib
{
    /// <summary>
    /// Both conversions return a new Device and leave the input unchanged. An id that cannot be
    /// converted is kept as it is and logged, and no exception is thrown.
    /// </summary>
    public static class DeviceHelper
    {
        /// <summary>
        /// Converts LOCAL IANA timezone id to WEB IANA. Should be used in Low Level calls.
        /// </summary>
        /// <param name="device">device with timezone in LOCAL IANA (ex. "shanghai/asia/medfors")</param>
        /// <returns></returns>
        public static Device ConvertToDeviceWithWebTimeZone(this Device device)
        {
            if (!TimeZoneIdConverter.TryConvertLocalIanaIdToWebIanaId(device.timezone, out var webIanaId))
            {
                Log.Write($"Cannot convert device timezone {device.timezone} to WEB IANA id, will be used {device.timezone}");
                webIanaId = device.timezone;
            }

            Device res = new Device() { deviceId = device.deviceId, name = device.name, timezone = webIanaId };
            return res;
        }

        /// <summary>
        /// Converts WEB IANA to LOCAL IANA timezone id. Should be used in RCs callbacks.
        /// </summary>
        /// <param name="device">device with timezone in WEB IANA</param>
        /// <returns></returns>
        public static Device ConvertFromDeviceWithWebTimeZone(this Device device)
        {
            if (!TimeZoneIdConverter.TryConvertWebIanaIdToLocalIanaId(device.timezone, out var localIanaId))
            {
                Log.Write($"Cannot convert device timezone {device.timezone} to LOCAL IANA id, will be used {device.timezone}");
                localIanaId = device.timezone;
            }

            Device res = new Device() { deviceId = device.deviceId, name = device.name, timezone = localIanaId };
            return res;
        }
    }
}
