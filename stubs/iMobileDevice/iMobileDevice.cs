// Stand-in for imobiledevice-net (iMobileDevice namespaces, the managed binding of libimobiledevice), which NuGet here
// doesn't serve. Only the members 005_DrabeVex calls. No USB: devices are plain in-memory entries (StandIn.Attach), and a
// connection to a device port is a pair of byte queues, the device side read/written through iDeviceConnectionHandle.Device*.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using iMobileDevice.iDevice;
using iMobileDevice.Lockdown;

namespace iMobileDevice
{
    public class LibiMobileDevice
    {
        public static LibiMobileDevice Instance { get; } = new LibiMobileDevice();
        public IiDeviceApi iDevice { get; } = new iDeviceApi();
        public ILockdownApi Lockdown { get; } = new LockdownApi();
    }

    public static class NativeLibraries
    {
        // the native libimobiledevice is not loaded: the stand-in has no native part
        public static void Load() { }
    }

    /// <summary>Devices "plugged in" to the stand-in; a device listens on the ports it is given.</summary>
    public static class StandIn
    {
        internal static readonly Dictionary<string, StandInDevice> Devices = new Dictionary<string, StandInDevice>();

        public static StandInDevice Attach(string udid, string name, params ushort[] ports)
        {
            lock (Devices) { return Devices[udid] = new StandInDevice { Udid = udid, Name = name, Ports = new HashSet<ushort>(ports) }; }
        }

        public static void Detach(string udid) { lock (Devices) Devices.Remove(udid); }
    }

    public class StandInDevice
    {
        public string Udid;
        public string Name;
        public HashSet<ushort> Ports;
        public readonly BlockingCollection<iDeviceConnectionHandle> Accepted = new BlockingCollection<iDeviceConnectionHandle>();
    }
}

namespace iMobileDevice.Usbmuxd
{
    public enum UsbmuxdError { Success = 0 }
}

namespace iMobileDevice.iDevice
{
    public enum iDeviceError { Success = 0, InvalidArg = -1, UnknownError = -2, NoDevice = -3, NotEnoughData = -4, SslError = -6, Timeout = -7 }

    public enum iDeviceEventType { DeviceAdd = 1, DeviceRemove = 2, DevicePaired = 3 }

    public struct iDeviceEvent
    {
        public iDeviceEventType @event;
        public string udidString;
    }

    public class iDeviceHandle : IDisposable
    {
        internal StandInDevice Device;
        public bool IsClosed { get; private set; }
        public void Dispose() { IsClosed = true; }
    }

    public class iDeviceConnectionHandle : IDisposable
    {
        // host -> device and device -> host byte streams
        public readonly BlockingCollection<byte> ToDevice = new BlockingCollection<byte>();
        public readonly BlockingCollection<byte> FromDevice = new BlockingCollection<byte>();
        public bool IsClosed { get; private set; }

        public void DeviceWrite(byte[] data) { foreach (var b in data) FromDevice.Add(b); }

        public byte[] DeviceRead(int count)
        {
            var r = new byte[count];
            for (int i = 0; i < count; i++) r[i] = ToDevice.Take();
            return r;
        }

        public void Dispose()
        {
            IsClosed = true;
            ToDevice.CompleteAdding();
            FromDevice.CompleteAdding();
        }
    }

    public interface IiDeviceApi
    {
        iDeviceError idevice_get_device_list(out ReadOnlyCollection<string> devices, ref int count);
        iDeviceError idevice_new(out iDeviceHandle device, string udid);
        iDeviceError idevice_connect(iDeviceHandle device, ushort port, out iDeviceConnectionHandle connection);
        iDeviceError idevice_connection_send(iDeviceConnectionHandle connection, byte[] data, uint len, ref uint sentBytes);
        iDeviceError idevice_connection_receive_timeout(iDeviceConnectionHandle connection, byte[] data, uint len, ref uint recvBytes, uint timeout);
    }

    public class iDeviceApi : IiDeviceApi
    {
        public iDeviceError idevice_get_device_list(out ReadOnlyCollection<string> devices, ref int count)
        {
            lock (StandIn.Devices) devices = StandIn.Devices.Keys.ToList().AsReadOnly();
            count = devices.Count;
            return iDeviceError.Success;
        }

        public iDeviceError idevice_new(out iDeviceHandle device, string udid)
        {
            StandInDevice d;
            lock (StandIn.Devices) StandIn.Devices.TryGetValue(udid ?? "", out d);
            device = d == null ? null : new iDeviceHandle { Device = d };
            return d == null ? iDeviceError.NoDevice : iDeviceError.Success;
        }

        public iDeviceError idevice_connect(iDeviceHandle device, ushort port, out iDeviceConnectionHandle connection)
        {
            connection = null;
            if (device == null || device.IsClosed) return iDeviceError.InvalidArg;
            if (!device.Device.Ports.Contains(port)) return iDeviceError.UnknownError; // nothing listens on the port
            connection = new iDeviceConnectionHandle();
            device.Device.Accepted.Add(connection);
            return iDeviceError.Success;
        }

        public iDeviceError idevice_connection_send(iDeviceConnectionHandle connection, byte[] data, uint len, ref uint sentBytes)
        {
            sentBytes = 0;
            if (connection == null || connection.IsClosed) return iDeviceError.InvalidArg;
            for (int i = 0; i < len; i++) connection.ToDevice.Add(data[i]);
            sentBytes = len;
            return iDeviceError.Success;
        }

        public iDeviceError idevice_connection_receive_timeout(iDeviceConnectionHandle connection, byte[] data, uint len, ref uint recvBytes, uint timeout)
        {
            recvBytes = 0;
            if (connection == null) return iDeviceError.InvalidArg;
            byte b;
            try
            {
                if (!connection.FromDevice.TryTake(out b, timeout == uint.MaxValue ? -1 : (int)Math.Min(timeout, int.MaxValue)))
                    return connection.FromDevice.IsCompleted ? iDeviceError.UnknownError : iDeviceError.Timeout;
            }
            catch (InvalidOperationException) { return iDeviceError.UnknownError; }
            data[recvBytes++] = b;
            while (recvBytes < len && connection.FromDevice.TryTake(out b)) data[recvBytes++] = b;
            return iDeviceError.Success;
        }
    }
}

namespace iMobileDevice.Lockdown
{
    public enum LockdownError { Success = 0, InvalidArg = -1, UnknownError = -256 }

    public class LockdownClientHandle : IDisposable
    {
        internal StandInDevice Device;
        public void Dispose() { }
    }

    public interface ILockdownApi
    {
        LockdownError lockdownd_client_new(iDeviceHandle device, out LockdownClientHandle client, string label);
        LockdownError lockdownd_get_device_name(LockdownClientHandle client, out string deviceName);
    }

    public class LockdownApi : ILockdownApi
    {
        public LockdownError lockdownd_client_new(iDeviceHandle device, out LockdownClientHandle client, string label)
        {
            client = device == null ? null : new LockdownClientHandle { Device = device.Device };
            return client == null ? LockdownError.InvalidArg : LockdownError.Success;
        }

        public LockdownError lockdownd_get_device_name(LockdownClientHandle client, out string deviceName)
        {
            deviceName = client?.Device?.Name;
            return deviceName == null ? LockdownError.UnknownError : LockdownError.Success;
        }
    }
}
