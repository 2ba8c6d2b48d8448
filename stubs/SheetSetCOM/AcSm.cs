// Stand-in for the Sheet Set Manager COM interop (ACSMCOMPONENTS24Lib): the manager keeps the open sheet-set
// databases (process-wide, like the COM singleton); a database holds one sheet set of subsets and sheets.
// OpenDatabase reads a sheet set written as XML:
//   <SheetSet Name=".."><Subset Name=".."><Sheet Name=".." Number=".." Layout=".." File=".."/></Subset>...</SheetSet>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ACSMCOMPONENTS24Lib
{
    public interface IAcSmPersist
    {
        string GetTypeName();
        IAcSmPersist GetOwner();
    }

    public interface IAcSmComponent : IAcSmPersist
    {
        string GetName();
        void SetName(string name);
        string GetDesc();
    }

    public interface IAcSmEnumComponent
    {
        IAcSmComponent Next();
        void Reset();
    }

    public interface IAcSmEnumDatabase
    {
        AcSmDatabase Next();
        void Reset();
    }

    public interface IAcSmObjectId
    {
        string GetHandle();
    }

    internal sealed class ObjectIdImpl : IAcSmObjectId
    {
        private readonly string m_handle;
        public ObjectIdImpl(string handle) { m_handle = handle; }
        public string GetHandle() => m_handle;
    }

    internal sealed class ComponentEnum : IAcSmEnumComponent
    {
        private readonly List<IAcSmComponent> m_items; private int m_pos;
        public ComponentEnum(IEnumerable<IAcSmComponent> items) { m_items = items.ToList(); }
        public IAcSmComponent Next() => m_pos < m_items.Count ? m_items[m_pos++] : null;
        public void Reset() { m_pos = 0; }
    }

    public abstract class AcSmComponentBase : IAcSmComponent
    {
        private static int s_nextHandle = 1;
        private readonly IAcSmObjectId m_id = new ObjectIdImpl((s_nextHandle++).ToString("X"));
        public IAcSmPersist Owner { get; internal set; }
        public string Name { get; set; } = "";
        public string Desc { get; set; } = "";
        public abstract string GetTypeName();
        public IAcSmPersist GetOwner() => Owner;
        public string GetName() => Name;
        public void SetName(string name) { Name = name; }
        public string GetDesc() => Desc;
        public IAcSmObjectId GetObjectId() => m_id;
    }

    /// <summary>Reference from a sheet to a layout in a drawing file.</summary>
    public class AcSmAcDbLayoutReference
    {
        public AcSmAcDbLayoutReference(string fileName, string layoutName) { FileName = fileName; Name = layoutName; }
        public string FileName { get; }
        public string Name { get; }
        public string GetFileName() => FileName;
        public string GetName() => Name;
    }

    public class AcSmSheet : AcSmComponentBase
    {
        public string Number { get; set; } = "";
        public string Title { get; set; } = "";
        public AcSmAcDbLayoutReference Layout { get; set; }
        public override string GetTypeName() => "AcSmSheet";
        public string GetNumber() => Number;
        public string GetTitle() => Title;
        public AcSmAcDbLayoutReference GetLayout() => Layout;
    }

    /// <summary>A group of sheets and nested subsets.</summary>
    public class AcSmSubset : AcSmComponentBase
    {
        public List<AcSmComponentBase> Components { get; } = new List<AcSmComponentBase>();
        public override string GetTypeName() => "AcSmSubset";
        public IAcSmEnumComponent GetSheetEnumerator() => new ComponentEnum(Components);
        public T Add<T>(T c) where T : AcSmComponentBase { c.Owner = this; Components.Add(c); return c; }
    }

    public class AcSmSheetSet : AcSmSubset
    {
        public override string GetTypeName() => "AcSmSheetSet";
    }

    public class AcSmDatabase : IAcSmPersist
    {
        public AcSmDatabase(string fileName, AcSmSheetSet sheetSet) { FileName = fileName; SheetSet = sheetSet; sheetSet.Owner = this; }
        public string FileName { get; }
        public AcSmSheetSet SheetSet { get; }
        public string GetFileName() => FileName;
        public string GetName() => SheetSet.Name;
        public AcSmSheetSet GetSheetSet() => SheetSet;
        public string GetTypeName() => "AcSmDatabase";
        public IAcSmPersist GetOwner() => null;

        /// <summary>Reads the XML form described at the top of this file.</summary>
        public static AcSmDatabase Load(string fileName)
        {
            var root = XDocument.Load(fileName).Root;
            var set = new AcSmSheetSet { Name = (string)root.Attribute("Name") ?? Path.GetFileNameWithoutExtension(fileName) };
            string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            Fill(set, root, dir);
            return new AcSmDatabase(Path.GetFullPath(fileName), set);
        }
        private static void Fill(AcSmSubset target, XElement e, string dir)
        {
            foreach (var c in e.Elements())
            {
                if (c.Name.LocalName == "Subset") Fill(target.Add(new AcSmSubset { Name = (string)c.Attribute("Name") ?? "" }), c, dir);
                else if (c.Name.LocalName == "Sheet")
                {
                    string file = (string)c.Attribute("File") ?? "";
                    if (file != "" && !Path.IsPathRooted(file)) file = Path.Combine(dir, file);
                    target.Add(new AcSmSheet
                    {
                        Name = (string)c.Attribute("Name") ?? "", Number = (string)c.Attribute("Number") ?? "", Title = (string)c.Attribute("Title") ?? "",
                        Layout = new AcSmAcDbLayoutReference(file, (string)c.Attribute("Layout") ?? ""),
                    });
                }
            }
        }
    }

    internal sealed class DatabaseEnum : IAcSmEnumDatabase
    {
        private readonly List<AcSmDatabase> m_items; private int m_pos;
        public DatabaseEnum(IEnumerable<AcSmDatabase> items) { m_items = items.ToList(); }
        public AcSmDatabase Next() => m_pos < m_items.Count ? m_items[m_pos++] : null;
        public void Reset() { m_pos = 0; }
    }

    /// <summary>The sheet set manager: the sheet-set databases open in this process.</summary>
    public class AcSmSheetSetMgr
    {
        private static readonly List<AcSmDatabase> s_open = new List<AcSmDatabase>();
        public IAcSmEnumDatabase GetDatabaseEnumerator() { lock (s_open) return new DatabaseEnum(s_open); }
        /// <summary>Opens (or returns the already open) sheet-set database of the file.</summary>
        public AcSmDatabase OpenDatabase(string fileName, bool failIfAlreadyOpen)
        {
            lock (s_open)
            {
                var open = s_open.FirstOrDefault(d => string.Equals(d.FileName, Path.GetFullPath(fileName), StringComparison.OrdinalIgnoreCase));
                if (open != null)
                {
                    if (failIfAlreadyOpen) throw new InvalidOperationException("sheet set already open: " + fileName);
                    return open;
                }
                if (!File.Exists(fileName)) throw new FileNotFoundException("sheet set not found", fileName);
                var db = AcSmDatabase.Load(fileName);
                s_open.Add(db);
                return db;
            }
        }
        public void Close(AcSmDatabase db) { lock (s_open) s_open.Remove(db); }
        public void CloseAll() { lock (s_open) s_open.Clear(); }
    }

    public class AcSmSheetSetMgrClass : AcSmSheetSetMgr { }
}
