// Written from its callers: no file of the tree holds DorviLin.DeviceInfo. The hub (029), the
// export supervisor (016) and the crash report (033 Exceptions.cs) ask it for the free memory.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DorviLin
{
    public static class DeviceInfo
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        /// <summary>
        /// Available physical memory in bytes, or 0 when the system doesn't tell.
        /// </summary>
        public static long GetAvailMem()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                    return GlobalMemoryStatusEx(ref status) ? (long)status.ullAvailPhys : 0;
                }
                // Linux (Mono): MemAvailable in /proc/meminfo, in kB.
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    if (!line.StartsWith("MemAvailable:")) continue;
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    return long.Parse(parts[1]) * 1024;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
    }
}
