// Stand-in for Tekla.Structures.Catalogs and Tekla.Structures.Dialog's ProfileConversion (Tekla Open API):
// the user-property and material catalogs the host fills.
using System.Collections;
using System.Collections.Generic;

namespace Tekla.Structures.Catalogs
{
    public class UserPropertyItem
    {
        public string Name = "";
        public PropertyTypeEnum Type;
    }

    public class MaterialItem
    {
        public string MaterialName = "";
        public bool Select(string name) { var m = CatalogHandler.Materials.Find(x => x.MaterialName == name); if (m == null) return false; MaterialName = m.MaterialName; return true; }
    }

    public class UserPropertyItemEnumerator : IEnumerator
    {
        readonly List<UserPropertyItem> items; int pos = -1;
        internal UserPropertyItemEnumerator(List<UserPropertyItem> items) { this.items = items; }
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        public UserPropertyItem Current => items[pos];
        object IEnumerator.Current => Current;
    }

    public class MaterialItemEnumerator : IEnumerator
    {
        readonly List<MaterialItem> items; int pos = -1;
        internal MaterialItemEnumerator(List<MaterialItem> items) { this.items = items; }
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        /// <summary>The current item; before the first MoveNext, an empty item to select into.</summary>
        public MaterialItem Current => pos >= 0 && pos < items.Count ? items[pos] : new MaterialItem();
        object IEnumerator.Current => Current;
    }

    public class CatalogHandler
    {
        public static readonly List<UserPropertyItem> UserProperties = new List<UserPropertyItem>();
        public static readonly List<MaterialItem> Materials = new List<MaterialItem>();
        public bool GetConnectionStatus() => Model.Model.Store.Connected;
        public UserPropertyItemEnumerator GetUserPropertyItems() => new UserPropertyItemEnumerator(UserProperties);
        public MaterialItemEnumerator GetMaterialItems() => new MaterialItemEnumerator(Materials);
        public PrinterItemEnumerator GetPrinterItems() => new PrinterItemEnumerator(CatalogHandlerPrinters.Printers);
    }
}

namespace Tekla.Structures.Dialog
{
    public static class ProfileConversion
    {
        /// <summary>Profile strings are kept in millimetres here; the string converts to itself.</summary>
        public static bool ConvertToCurrentUnits(string profile, ref string converted)
        {
            if (string.IsNullOrEmpty(profile)) return false;
            converted = profile;
            return true;
        }
    }
}
