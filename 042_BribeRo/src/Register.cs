/*
 * Reads integer settings stored under a fixed per-user registry key.
 */
using Microsoft.Win32;

namespace BribeRo;

public static class Register
{
    public const string LinearUnitsKey = "LinearUnits_h296641101";
    public const string AngularUnitsKey = "AngularUnits_h2644871698";

    public static int GetIntRegistryValue(string name)
    {
        using (RegistryKey? registry = Registry.CurrentUser.OpenSubKey("Software\\Daltalia\\Beldelin"))
        {
            // A missing key or value yields 0, and a stored non-integer value throws
            // InvalidCastException.
            return (int?)registry?.GetValue(name) ?? default;
        }
    }
    
}
