using System.Threading;
using Microsoft.Win32;

namespace GarveNia.Sheets.Printers
{
    class CutePdfSettings
    {
        private const string RegistryKeyPath = @"Software\CutePDF Writer";
        private const string RegistryKeyPath_v4 = @"Software\Acro Software Inc\CPW";

        public CutePdfSettings()
        {
            RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // Either the old key or the v4 key counts as installed, and the suppress method writes
            // to the one that exists.
            var registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
            var registryKey_v4 = Registry.CurrentUser.OpenSubKey(RegistryKeyPath_v4, true);
            Exists = (registryKey != null) || (registryKey_v4 != null);
        }

        public bool Exists { get; }

        // Перенаправление выходного пдф файла. чтобы каждый раз не приходилось выбирать путь
        public static void SuppressCutePdfDialogAndSaveFilePath(string destFileName)
        {
            var registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);

            if (registryKey != null)
            {
                // Waits up to about six seconds for BypassSaveAs to return to "0", which keeps a
                // previous job from being redirected to this file name; after the timeout it goes
                // ahead anyway.
                var colDown = 5;
                while (registryKey.GetValue("BypassSaveAs") as string != "0")
                {
                    Thread.Sleep(1000);
                    colDown--;
                    if (colDown < 0)
                    {
                        break;
                    }
                }
            }
            if (registryKey == null)
            {
                // When the old key is absent the v4 key is written if it exists; otherwise the old
                // key is created, so settings get written even if Exists was false.
                registryKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath_v4, true)
                    ?? Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            }
            registryKey?.SetValue("BypassSaveAs", "1");
            registryKey?.SetValue("OutputFile", destFileName);
        }
    }
}
