// Written from its callers (031's Importer and IfcEntityExport, 037's ElveBex export): the folder of the
// collision-category lists. An importer or plug-in writes the categories it treats as collision categories
// into a file named after itself ("IFC.txt", "Revit_ENU.txt"); the IFC import reads back the files whose
// names start with "ifc", one lower-cased category a line.
using System.Collections.Generic;
using System.IO;
using amazon.lib;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>The collision-category lists, in the working folder.</summary>
        public static string CollisionCategoriesDir => Path.Combine(GlobalConfig.WorkingFolder, "CollisionCategories");

        /// <summary>Writes the categories, one a line, to &lt;CollisionCategoriesDir&gt;/&lt;name&gt;.txt; a failure is logged.</summary>
        public static void PrintCollisionCats(string name, IEnumerable<string> categories)
        {
            try
            {
                Directory.CreateDirectory(CollisionCategoriesDir);
                File.WriteAllLines(Path.Combine(CollisionCategoriesDir, name + ".txt"), categories);
            }
            catch (IOException e)
            {
                Log.WriteException(nameof(PrintCollisionCats), e);
            }
        }
    }
}
