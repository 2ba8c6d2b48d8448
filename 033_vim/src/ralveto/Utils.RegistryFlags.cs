// Written from its callers in 023/022 (IFC export settings): Utils.GetRegistryFlag reads an on/off
// DWORD of the product settings, Utils.SetRegistryFlag stores one (HKCU). Only the members the callers use.
using System;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>An on/off flag (DWORD != 0) under the product settings sub key; <paramref name="defaultValue"/> when unset.</summary>
        public static bool GetRegistryFlag(string subKey, string name, bool defaultValue = false)
            => (RegGetDword(subKey, name) ?? (defaultValue ? 1 : 0)) != 0;

        /// <summary>Stores an on/off flag as a DWORD (1/0) under the product settings sub key of HKCU.</summary>
        public static void SetRegistryFlag(string subKey, string name, bool value)
        {
            var path = string.IsNullOrEmpty(subKey) ? RegRoot : RegRoot + "\\" + subKey;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
                    key?.SetValue(name, value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                LogLines.Write($"SetRegistryFlag '{path}\\{name}': {e.Message}");
            }
        }
    }
}
