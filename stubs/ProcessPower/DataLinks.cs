// Stand-in for the Plant 3D data-links API (Autodesk.ProcessPower.DataLinks / PnP3dDataLinks): links
// between drawing objects and rows of the project database, with the row properties held in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>Links drawing objects to project-database rows; each row is a property list.</summary>
    public class DataLinksManager
    {
        private readonly Dictionary<ObjectId, int> m_links = new Dictionary<ObjectId, int>();
        private readonly Dictionary<int, List<KeyValuePair<string, string>>> m_rows = new Dictionary<int, List<KeyValuePair<string, string>>>();
        private int m_nextRow = 1;

        public string Name { get; set; } = "PnPDataLinks";

        /// <summary>Creates a row holding the properties and links the object to it; returns the row id.</summary>
        public int Link(ObjectId id, IEnumerable<KeyValuePair<string, string>> properties)
        {
            int row = m_nextRow++;
            m_rows[row] = new List<KeyValuePair<string, string>>(properties);
            m_links[id] = row;
            return row;
        }
        public bool HasLinks(ObjectId id) => m_links.ContainsKey(id);
        public int FindAcPpRowId(ObjectId id) => m_links.TryGetValue(id, out var row) ? row : -1;
        public List<KeyValuePair<string, string>> GetAllProperties(int rowId, bool displayNames)
            => m_rows.TryGetValue(rowId, out var p) ? new List<KeyValuePair<string, string>>(p) : new List<KeyValuePair<string, string>>();
        public StringCollection GetProperties(int rowId, StringCollection names, bool displayNames)
        {
            var result = new StringCollection();
            var all = GetAllProperties(rowId, displayNames);
            foreach (string n in names) { string v = null; foreach (var kv in all) if (kv.Key == n) v = kv.Value; result.Add(v); }
            return result;
        }
        public ObjectId[] FindAcPpObjectIds(int rowId)
        {
            var ids = new List<ObjectId>();
            foreach (var kv in m_links) if (kv.Value == rowId) ids.Add(kv.Key);
            return ids.ToArray();
        }
    }
}

namespace Autodesk.ProcessPower.PnP3dDataLinks
{
    /// <summary>The 3D piping flavour of the data-links manager.</summary>
    public class DataLinksManager3d : DataLinks.DataLinksManager
    {
        public static DataLinksManager3d Get3dManager(DataLinks.DataLinksManager dlm) => dlm as DataLinksManager3d;
    }
}

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>Row id of a project-database row.</summary>
    public struct PnPRowId
    {
        public PnPRowId(int value) { Value = value; }
        public int Value { get; }
    }
}

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>A part catalogue's value-unit pair.</summary>
    public enum Units { None = 0, Inch = 1, Millimeter = 2 }
}
