// Written from its caller (020's MigrateOldTasks): once every project's old scheduled tasks of a
// region are migrated, the region is added to the list "OldTasksMigratedRegions" (';'-separated)
// under the product settings' "Scheduler" key (HKCU), so the migration is known to be done there.
using System;
using System.Linq;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>Adds <paramref name="region"/> to the regions whose old tasks are migrated (kept once).</summary>
        public static void AddRegionToRegistry(string region)
        {
            if (string.IsNullOrEmpty(region))
                return;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegRoot + "\\Scheduler"))
                {
                    var regions = ((key.GetValue("OldTasksMigratedRegions") as string) ?? string.Empty)
                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (regions.Contains(region, StringComparer.OrdinalIgnoreCase))
                        return;
                    regions.Add(region);
                    key.SetValue("OldTasksMigratedRegions", string.Join(";", regions), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                LogLines.Write($"AddRegionToRegistry '{region}': {e.Message}");
            }
        }
    }
}
