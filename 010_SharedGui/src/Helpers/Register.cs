/*
 * Reads one integer value from a fixed subkey under the current user's registry hive.
 */
using Microsoft.Win32;

namespace SharedGui.Helpers
{
    public static class Register
    {
        private const string RevitRegistryPath = @"Software\Daltalia\Beldelin";
        public const string LinearUnitsKey = "LinearUnits_h296641101";
        public const string AngularUnitsKey = "AngularUnits_h2644871698";

        public static int GetIntRegistryValue(string name)
        {
            using (var cuKey = Registry.CurrentUser.OpenSubKey(RevitRegistryPath))
            {
                // A missing subkey or value yields 0; a value of a non-integer type makes the cast
                // throw.
                var registryValue = (int?) cuKey?.GetValue(name);
                return registryValue ?? default(int);
            }
        }
    }
}
