/*
 * Builds a sheet image file name from a category, the sheet's number and name, and an extension,
 * optionally prefixed by a value taken from the sheet's description entries.
 */
using ralveto;
using vim;


// ReSharper disable once CheckNamespace
namespace vimexp
{
    public static class SViewPoints
    {
        public static string getSheetImageFileName(SSheet s, string SheetCategoryName, string? sheetExt)
        {
            string? pattern = null;
            if (s.desc?.descriptions is not null)
            {
                // The key is matched exactly, non-breaking spaces included; the first matching
                // entry supplies the prefix.
                const string SheetAssemblyNameKey = "IDENTITY DATA\u00A0\u00A0\u00A0Assembly: Name";

                EntryStringString? SheetOriginalName = s.desc.descriptions.Find(it => it.key == SheetAssemblyNameKey);
                if (SheetOriginalName is not null)
                    pattern = SheetOriginalName.value;
            }
            sheetExt ??= SSheet.IMAGE_EXT;

            // E.g. ("Arch", "A101", "Plan", ".png") gives " - Arch - A101 - Plan.png" when
            // GetValidFileName leaves the parts unchanged, and a prefix P gives " - P - Arch -
            // A101 - Plan.png".
            string sheetNameFormat = " - {0} - {1} - {2}{3}";
            if (!string.IsNullOrEmpty(pattern))
                sheetNameFormat = " - " + pattern + sheetNameFormat;

            // The values are copied into locals because GetValidFileName takes them by ref;
            // s.number and s.name are not changed.
            string sheetNumber = s.number;
            string sheetName = s.name;
            return string.Format(sheetNameFormat,
                SheetCategoryName,
                ralveto.Utils.GetValidFileName(ref sheetNumber),
                ralveto.Utils.GetValidFileName(ref sheetName),
                sheetExt);
        }
    }
}
