/*
 * Collects machine details into one shared static SystemInfo by running WMI queries for the
 * operating system, processor and video controllers. Each GetHardwareInfo call builds a new
 * instance whose constructor refills that shared object in a fixed order and then returns the same
 * object, so every caller holds one reference that later calls overwrite. Each query step catches
 * its own failures and writes fallback values, so one failing query does not stop the others. When
 * a query returns several records, the last record's values remain.
 */
namespace amazon.lib.v2
{
    using System;
    using System.Globalization;
    using System.Management;
    using SystemInfo = ralveto.Utils.SystemInfo;

    public class HardwareInfoWin32
    {
        /// <summary>
        /// Shared by all instances; every construction writes into this object rather than a new
        /// one.
        /// </summary>
        static private SystemInfo si = new SystemInfo();
        private ManagementObjectSearcher find;

        public static SystemInfo GetHardwareInfo()
        {
            // The instance is created only for its constructor's side effects on si.
            HardwareInfoWin32 platform = new HardwareInfoWin32();

            return si;
        }


        private static string QueryWin32OperatingSystem
        {
            get { return "SELECT * FROM Win32_OperatingSystem"; }
        }

        private static string QueryWin32Processor
        {
            get { return "SELECT * FROM Win32_Processor"; }
        }

        private static string QueryWin32_VideoController
        {
            get { return "SELECT * FROM Win32_VideoController"; }
        }

        public HardwareInfoWin32()
        {
            si.device_model = "desktop";
            si.os = System.Environment.OSVersion.ToString();
            si.system_language = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            // Each step replaces the searcher held in find with its own.
            GetMemoryInformation();
            GetProcessorInformation();
            GetVideoInformation();
        }

        private void GetMemoryInformation()
        {
            try
            {
                find = new ManagementObjectSearcher(QueryWin32OperatingSystem);

                foreach (ManagementObject record in find.Get())
                {
                    // TotalVisibleMemorySize is in kilobytes, so dividing by 1024 gives megabytes,
                    // e.g. 16777216 becomes "16384".
                    var totalMemory = (ulong)record["TotalVisibleMemorySize"];

                    si.system_memory = (totalMemory / 1024).ToString();
                    si.word_length = record["OSArchitecture"].ToString();
                    si.uniqId = record["InstallDate"].ToString();
                }
            }
            catch
            {
                si.system_memory = "0";
                si.word_length = "32";
                si.uniqId = "undefinedGuid";
            }
        }

        private void GetProcessorInformation()
        {
            try
            {
                find = new ManagementObjectSearcher("root\\CIMV2", QueryWin32Processor);

                foreach (ManagementObject record in find.Get())
                {
                    // With several processor records, only the last name is kept.
                    si.processor = record["Name"].ToString();
                }
            }
            catch
            {
                si.processor = "n/a";
            }
        }

        private void GetVideoInformation()
        {
            // Counts records processed; if an exception interrupts the loop, the count so far is
            // kept.
            int adapters = 0;

            try
            {
                find = new ManagementObjectSearcher(QueryWin32_VideoController);

                foreach (ManagementObject record in find.Get())
                {
                    object propVal;

                    propVal = record["AdapterRAM"];

                    // A null property is skipped and leaves whatever value an earlier adapter or
                    // earlier call stored.
                    if (propVal != null)
                    {
                        uint vram = (uint)propVal;

                        // AdapterRAM is in bytes; dividing by 1048576 gives megabytes, e.g.
                        // 2147483648 becomes "2048".
                        si.video_memory = (vram / (1024 * 1024)).ToString();
                    }

                    propVal = record["Caption"];

                    if (propVal != null)
                    {
                        si.video_name = propVal.ToString();
                    }

                    propVal = record["VideoModeDescription"];

                    if (propVal != null)
                    {
                        si.video_resolution = propVal.ToString();
                    }

                    propVal = record["DriverVersion"];

                    if (propVal != null)
                    {
                        // The driver version string is stored in the video_opengl field.
                        si.video_opengl = propVal.ToString();
                    }

                    adapters++;
                }
            }
            catch (Exception e)
            {
                Log.Write($"Failed to GetVideoInformation: '{e.Message}'");
                si.video_memory = "0";
                si.video_name = "n/a";
                si.video_resolution = "640x480";
                si.video_opengl = "n/a";
            }

            // Zero or several adapters are only logged, not treated as errors; with several, each
            // field holds the last non-null value seen.
            if (adapters != 1)
            {
                Log.Write($"GetVideoInformation: {adapters} adapters found");
            }
        }
    }
}
