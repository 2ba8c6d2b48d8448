/*
 * Carries framed messages between this program and one mobile device, identified by its udid, over
 * a libimobiledevice connection. Start opens a device handle, reads a display name once, connects
 * to a fixed device port and starts a background thread. That thread reads frames and hands each
 * one to the base class's OnMessage, while Post writes frames in the same 8-byte-header format.
 * Every send, receive or connect error funnels into opDisconnected, which under lock(this) clears
 * isConnected once, frees the native handles, and then notifies the base class and refreshes the
 * GUI.
 */
using System;
using iMobileDevice;
using ralveto;
using amazon.lib;
using System.Threading;
using iMobileDevice.Lockdown;

namespace DrabeVex
{
    public class LinkDevice : QuavoBex.Link
    {
        /// <summary>
        /// Shared by every instance: each device whose name cannot be read takes the next number,
        /// so the first two become "Device 1" and "Device 2".
        /// </summary>
        static int unknown_name = 1;
        string udid;
        string name;
        iMobileDevice.iDevice.iDeviceHandle handle;
        iMobileDevice.iDevice.iDeviceConnectionHandle connection;
        bool isConnected = false;

        /// <summary>
        /// Falls back to the udid until Start has stored a device name.
        /// </summary>
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                {
                    return udid;
                }
                return name;
            }
        }
        public override bool IsConnected
        {
            get
            {
                return isConnected;
            }
        }

        /// <summary>
        /// Only the caller that finds isConnected true does the teardown, so the reader thread,
        /// Post and Stop can all fail together without closing handles or raising OnDisconnected
        /// twice. Callers such as Stop and run already hold this lock, which C# monitors allow to
        /// be re-entered.
        /// </summary>
        void opDisconnected()
        {
            lock (this)
            {
                if (isConnected)
                {
                    isConnected = false;
                    close();
                }
                else
                {
                    return;
                }
            }
            Log.Write("LinkDevice {0}: Stoped.", Name);
            App.AddLog(string.Format("{0}: Evvirel Disconnected", Name));
            base.OnDisconnected();
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                var window = (MainWindow)System.Windows.Application.Current.MainWindow;
                if (window != null)
                {
                    window.UpdateGui();
                }
            }));
        }

        /// <summary>
        /// Writes one frame: an 8-byte header with the id in bytes 0 to 3 and the payload size in
        /// bytes 4 to 7, both least significant byte first, followed by the payload. Example: id
        /// 0x01020304 with 300 bytes gives 04 03 02 01 2C 01 00 00. A null msg sends a header with
        /// size 0 and no payload. Holding the lock keeps the header and payload of concurrent posts
        /// from interleaving.
        /// </summary>
        public override void Post(int id, byte[] msg)
        {
            try
            {
                lock (this)
                {
                    if (!isConnected)
                    {
                        return;
                    }

                    int sz = 0;
                    if (msg != null)
                    {
                        sz = msg.Length;
                    }

                    byte[] hdr = new byte[8];
                    hdr[0] = (byte)((id >> 0) & 0xff);
                    hdr[1] = (byte)((id >> 8) & 0xff);
                    hdr[2] = (byte)((id >> 16) & 0xff);
                    hdr[3] = (byte)((id >> 24) & 0xff);
                    hdr[4] = (byte)((sz >> 0) & 0xff);
                    hdr[5] = (byte)((sz >> 8) & 0xff);
                    hdr[6] = (byte)((sz >> 16) & 0xff);
                    // The size's top bit is masked off, matching the 0x7F000000 mask in read, so
                    // sizes are limited to 31 bits.
                    hdr[7] = (byte)((sz >> 24) & 0x7f);

                    iMobileDevice.iDevice.IiDeviceApi iDeviceApi = LibiMobileDevice.Instance.iDevice;

                    uint sent = 0;
                    var err = iDeviceApi.idevice_connection_send(connection, hdr, (uint)hdr.Length, ref sent);
                    if (err != iMobileDevice.iDevice.iDeviceError.Success)
                    {
                        Log.Write("idevice send error: {0}", err.ToString());
                        // A failed send tears the link down, so later posts return at the
                        // isConnected check.
                        opDisconnected();
                    }
                    else
                    {
                        if (!isConnected)
                        {
                            return;
                        }

                        if (sz != 0)
                        {
                            err = iDeviceApi.idevice_connection_send(connection, msg, (uint)msg.Length, ref sent);
                            if (err != iMobileDevice.iDevice.iDeviceError.Success)
                            {
                                Log.Write("idevice send error: {0}", err.ToString());
                                opDisconnected();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
                opDisconnected();
            }
        }
        /// <summary>
        /// Fills buf completely by looping until every requested byte has arrived. Each receive
        /// asks only for the bytes still missing and waits with uint.MaxValue as its timeout.
        /// Example: an 8-byte header arriving as 3 and then 5 bytes is copied to offsets 0 and 3. A
        /// zero-byte receive simply loops, an empty buf returns true at once, and false means the
        /// link was or has become disconnected.
        /// </summary>
        bool readBuffer(byte[] buf)
        {
            int cur = buf.Length;
            if (cur > 0)
            {
                int available = 0;
                iMobileDevice.iDevice.IiDeviceApi iDeviceApi = LibiMobileDevice.Instance.iDevice;
                while (cur > 0)
                {
                    if (!isConnected)
                    {
                        return false;
                    }

                    uint recv = 0;
                    byte[] tmp = new byte[buf.Length - available];
                    var err = iDeviceApi.idevice_connection_receive_timeout(connection, tmp, (uint)tmp.Length, ref recv, uint.MaxValue);
                    if (err != iMobileDevice.iDevice.iDeviceError.Success)
                    {
                        Log.Write("idevice receive error: {0}, {1} != {2}", err.ToString(), recv, tmp.Length);
                        opDisconnected();
                        return false;
                    }
                    else if (recv > 0)
                    {
                        Array.Copy(tmp, 0, buf, available, recv);
                        available += (int)recv;
                        cur -= (int)recv;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Decodes the header written by Post and returns the next frame's payload and id. A frame
        /// of size 0 yields an empty array, not null, so run keeps going; null means the link is
        /// down.
        /// </summary>
        byte[] read(out int id)
        {
            id = 0;
            if (!isConnected)
            {
                return null;
            }

            try
            {
                byte[] hdr = new byte[8];
                if (!readBuffer(hdr))
                {
                    return null;
                }
                int tmpid = hdr[0];
                tmpid |= (hdr[1] << 8) & 0xFF00;
                tmpid |= (hdr[2] << 16) & 0xFF0000;
                // unchecked is needed because 0xFF000000 does not fit in an int; the id's top byte
                // lands in the sign bit.
                tmpid |= (hdr[3] << 24) & unchecked((int)0xFF000000);
                id = tmpid;
                int sz = hdr[4];
                sz |= (hdr[5] << 8) & 0xFF00;
                sz |= (hdr[6] << 16) & 0xFF0000;
                sz |= (hdr[7] << 24) & 0x7F000000;
                byte[] msg = new byte[sz];
                if (!readBuffer(msg))
                {
                    return null;
                }
                return msg;
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
                opDisconnected();
                return null;
            }
        }

        /// <summary>
        /// Disposes the connection before the device handle it was opened on. With no connection
        /// nothing is disposed, which is why Start disposes the handle itself when connecting
        /// fails.
        /// </summary>
        void close()
        {
            lock (this)
            {
                var iDeviceApi = LibiMobileDevice.Instance.iDevice;
                if (connection != null)
                {

                    connection.Dispose();

                    connection = null;

                    Log.Write("LinkDevice: Closed.");

                    handle.Dispose();
                    handle = null;
                }
            }
        }

        /// <summary>
        /// Body of the background reader thread. It dispatches frames in arrival order until read
        /// returns null or OnMessage throws, and the finally block makes sure a still-connected
        /// link is torn down and reported.
        /// </summary>
        void run()
        {
            try
            {
                while (isConnected)
                {
                    int id;
                    byte[] msg = read(out id);
                    if (msg == null)
                    {
                        break;
                    }
                    OnMessage(id, msg);
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
            finally
            {
                lock (this)
                {
                    if (isConnected)
                    {
                        opDisconnected();
                    }
                }
            }
        }

        public override void Stop()
        {
            lock (this)
            {
                if (isConnected)
                {
                    opDisconnected();
                }
            }
        }

        /// <summary>
        /// Returns true at once when already connected, so repeated calls are harmless. The name
        /// lookup runs only while name is empty, so a restart keeps the earlier name and skips the
        /// lookup, its Connected log line and that GUI refresh.
        /// </summary>
        public bool Start()
        {
            lock(this)
            {
                if (isConnected)
                {
                    return true;
                }

                var iDeviceApi = LibiMobileDevice.Instance.iDevice;

                {
                    var err = iDeviceApi.idevice_new(out handle, udid);
                    if (err != iMobileDevice.iDevice.iDeviceError.Success)
                    {
                        Log.Write("iDevice {0} idevice_new error : {1}", udid, err.ToString());
                        return false;
                    }
                }
                if (string.IsNullOrEmpty(name))
                {
                    iMobileDevice.Lockdown.LockdownClientHandle client;
                    var lockdownApi = LibiMobileDevice.Instance.Lockdown;
                    // The lockdown client is used only to read the device name and is disposed
                    // right afterwards.
                    if (lockdownApi.lockdownd_client_new(handle, out client, "Evvirel") == LockdownError.Success)
                    {
                        lockdownApi.lockdownd_get_device_name(client, out name);
                        client.Dispose();
                    }
                    else
                    {
                        name = string.Format("Device {0}", unknown_name++);
                    }
                    Log.Write("LinkDevice {0}: Connected.", Name);
                    App.AddLog(string.Format("{0}: Connected", Name));
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        var window = (MainWindow)System.Windows.Application.Current.MainWindow;
                        if (window != null)
                        {
                            window.UpdateGui();
                        }
                    }));
                }

                {
                    // Connects to device port 21012. UnknownError failures are left out of the log
                    // but still dispose the handle, so the next Start begins again from
                    // idevice_new.
                    var err = iDeviceApi.idevice_connect(handle, 21012, out connection);
                    if (err != iMobileDevice.iDevice.iDeviceError.Success)
                    {
                        if (err != iMobileDevice.iDevice.iDeviceError.UnknownError)
                        {
                            Log.Write("iDevice {0} idevice_connect error : {1}", Name, err.ToString());
                        }
                        handle.Dispose();
                        handle = null;
                        return false;
                    }
                }
                // Set before the thread starts because run loops only while isConnected is true.
                isConnected = true;

                {
                    Thread thread = new Thread(run);
                    thread.IsBackground = true;
                    thread.Start();
                }

                Log.Write("LinkDevice {0}: Started.", Name);
                App.AddLog(string.Format("{0}: Evvirel Connected", Name));

                base.OnConnected();

                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    var window = (MainWindow)System.Windows.Application.Current.MainWindow;
                    if (window != null)
                    {
                        window.UpdateGui();
                    }
                }));

                return true;
            }
        }

        public LinkDevice(string udid)
        {
            this.udid = udid;
        }
    }
}
