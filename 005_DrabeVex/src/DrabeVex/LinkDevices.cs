/*
 * Keeps the list of attached device udids and reports each change through the OnDeviceConnected
 * and OnDeviceDisconnected callbacks. Changes reach connect and disconnect either from Update,
 * which polls libimobiledevice's device list and reconciles the stored list with it, or from
 * iDeviceEventCallBack on add and remove events. Init must succeed before the library is used: it
 * requires the device Windows service to be running, then loads the native libraries.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using amazon.lib;
using System.Collections.Generic;
using PellaTia;
using iMobileDevice;
using iMobileDevice.iDevice;
using iMobileDevice.Lockdown;
using iMobileDevice.Usbmuxd;
using System.Collections.ObjectModel;
using System.ServiceProcess;
using System.Windows;

namespace DrabeVex
{
    public class LinkDevices
    {
        public Action<string> OnDeviceConnected;
        public Action<string> OnDeviceDisconnected;

        /// <summary>
        /// Win32 loader used by Load. SetLastError lets a zero return be explained through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);
        /// <summary>
        /// Changed only under lock(this) in connect and disconnect, and copied under the same lock
        /// in Devices.
        /// </summary>
        List<string> udids = new List<string>();

        /// <summary>
        /// Returns a copy, so callers can iterate it while devices come and go.
        /// </summary>
        public List<string> Devices
        {
            get
            {
                lock (this)
                {
                    return new List<string>(udids);
                }
            }
        }

        public bool IsDeviceConnected
        {
            get
            {
                return (udids.Count > 0);
            }
        }

        /// <summary>
        /// The callback runs after the lock is released, so the lock covers only the list change
        /// and its log line.
        /// </summary>
        void connect(string _udid)
        {
            lock (this)
            {
                Log.Write("iDevice connected : {0}", _udid);
                udids.Add(_udid);
            }

            if (OnDeviceConnected != null)
            {
                OnDeviceConnected(_udid);
            }
        }

        void disconnect(string _udid)
        {
            lock (this)
            {
                Log.Write("iDevice disconnected : {0}", _udid);
                udids.Remove(_udid);
            }

            if (OnDeviceDisconnected != null)
            {
                OnDeviceDisconnected(_udid);
            }
        }

        /// <summary>
        /// Event types other than add and remove are ignored.
        /// </summary>
        void iDeviceEventCallBack(ref iDeviceEvent devEvent, IntPtr userData)
        {
            switch (devEvent.@event)
            {
                case iDeviceEventType.DeviceAdd:
                    connect(devEvent.udidString);
                    break;

                case iDeviceEventType.DeviceRemove:
                    disconnect(devEvent.udidString);
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Example: stored {A, B}, device list {B, C}. C is connected first, so the stored list
        /// becomes {A, B, C}; the counts 2 and 3 differ, so A is found missing and disconnected.
        /// After the adding loop the stored list holds every reported udid, so equal counts mean
        /// nothing has gone and the method returns early. A failed list call changes nothing.
        /// </summary>
        public void Update()
        {
            IiDeviceApi diu = LibiMobileDevice.Instance.iDevice;

            ReadOnlyCollection<string> udids;
            int c = 0;
            var err = diu.idevice_get_device_list(out udids, ref c);
            if (err == iDeviceError.Success)
            {
                if (udids == null || c == 0)
                {
                    if (this.udids.Count > 0)
                    {
                        // Copies the list first because disconnect removes entries from the list
                        // being walked, which would break a foreach over it; rm below serves the
                        // same purpose.
                        List<string> tmpdis = new List<string>(this.udids);
                        foreach (var tmpdi in tmpdis)
                        {
                            disconnect(tmpdi);
                        }
                    }
                }
                else
                {
                    foreach (var di in udids)
                    {
                        if (!this.udids.Contains(di))
                        {
                            connect(di);
                        }
                    }

                    if (udids.Count == this.udids.Count)
                    {
                        return;
                    }

                    List<string> rm = null;
                    foreach (var tmpdi in this.udids)
                    {
                        if (!udids.Contains(tmpdi))
                        {
                            if (rm == null)
                            {
                                rm = new List<string>();
                            }
                            rm.Add(tmpdi);
                        }
                    }
                    if (rm != null)
                    {
                        foreach (var tmpdi in rm)
                        {
                            disconnect(tmpdi);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the service by exact name. If it is present but not running, or absent, a
        /// message box is shown and false is returned. Only a running service leads on to
        /// NativeLibraries.Load.
        /// </summary>
        public bool Init()
        {
            //find Apple Mobile Device Service
            bool foundAMDS = false;
            {
                var scs = ServiceController.GetServices();
                if (scs != null)
                {
                    foreach (var sc in scs)
                    {
                        if (String.Equals(sc.ServiceName, "Apple Mobile Device Service"))
                        {
                            var status = sc.Status;
                            if (status == ServiceControllerStatus.Running)
                            {
                                foundAMDS = true;
                            }
                            else
                            {
                                Log.Write("Service 'Apple Mobile Device Service' status: {0}", status);
                                MessageBox.Show(Resources.AppleMobileDeviceService_not_run, Resources.IpadLink_Title);
                                return false;
                            }
                            break;
                        }
                    }
                }
            }

            if (!foundAMDS)
            {
                Log.Write("Service 'Apple Mobile Device Service' not found");
                MessageBox.Show(Resources.AppleMobileDeviceService_not_found, Resources.IpadLink_Title);
                return false;
            }

            NativeLibraries.Load();

            return true;
        }

        static void LoadNative()
        {
            Load(Path.GetDirectoryName(typeof(NativeLibraries).GetTypeInfo().Assembly.Location));
        }

        /// <summary>
        /// Loads each library from directory/win7-x64/native or directory/win7-x86/native, chosen
        /// by process bitness, in the listed order. A missing folder, a missing file or a failed
        /// LoadLibrary throws and stops the remaining loads; a failed load reports its Win32 error
        /// code.
        /// </summary>
        static void Load(string directory)
        {
            if (directory == null)
                throw new ArgumentNullException(nameof(directory));

            if (!Directory.Exists(directory))
                throw new ArgumentOutOfRangeException($"The directory '{directory}' does not exist.");

            string[] libs = { "msvcr110", "vcruntime140", "zlib", "libiconv", "getopt", "libeay32", "ssleay32", "libxml2", "libimobiledevice" };


            string arch;
            if (Environment.Is64BitProcess)
            {
                arch = Path.Combine(directory, "win7-x64");
            }
            else
            {
                arch = Path.Combine(directory, "win7-x86");
            }

            if (!Directory.Exists(arch))
                throw new ArgumentOutOfRangeException($"The directory '{directory}' does not contain a subdirectory for the current architecture. The directory '{directory}' does not exist.");

            var dir = Path.Combine(arch, "native");

            if (!Directory.Exists(dir))
                throw new ArgumentOutOfRangeException($"The directory '{directory}' does not exist.");

            foreach (var lib in libs)
            {
                var libpath = Path.Combine(dir, $"{lib}.dll");
                if (!File.Exists(libpath))
                    throw new FileNotFoundException($"Could not load the library '{lib}' at '{libpath}', because the file does not exist");

                var addr = LoadLibrary(libpath);
                if (addr == IntPtr.Zero)
                {
                    var errorCode = Marshal.GetLastWin32Error();
                    throw new Exception($"Could not load the library '{lib}' at '{libpath}'. The error code was {errorCode}");
                }
            }
        }
    }
}
