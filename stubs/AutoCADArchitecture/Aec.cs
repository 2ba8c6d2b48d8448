// Stand-in for the AutoCAD Architecture / MEP .NET API (Autodesk.Aec.*): drawing setup units, multi-view
// blocks, material definitions with display overrides, property data, MEP part data, the modeler body
// and the AEC project (sheets). Objects hold their values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Aec
{
    public enum BuiltInUnit { Unknown = 0, Inches = 1, Feet = 2, Yards = 3, Miles = 4, Millimeters = 5, Centimeters = 6, Meters = 7, Kilometers = 8, Micrometers = 9 }
}

namespace Autodesk.Aec.ApplicationServices
{
    /// <summary>Per-drawing AEC settings, stored once in the named objects dictionary.</summary>
    public sealed class DrawingSetupVariables : DBObject
    {
        public const string DictionaryKey = "AEC_VARS_DWG_SETUP";
        public BuiltInUnit LinearUnit { get; set; } = BuiltInUnit.Millimeters;
        /// <summary>The drawing's instance; created (with default values) when it is missing and createIfNone is set.</summary>
        public static ObjectId GetInstance(Database db, bool createIfNone)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            if (nod.Contains(DictionaryKey)) return nod.GetAt(DictionaryKey);
            if (!createIfNone) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.KeyNotFound, DictionaryKey);
            return nod.SetAt(DictionaryKey, new DrawingSetupVariables());
        }
    }
}

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>Base of placed AEC entities.</summary>
    public abstract class Geo : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public ObjectId StyleId { get; set; }
        public string Description { get; set; } = "";
        public Point3d Location { get; set; }
    }

    /// <summary>A multi-view block: a placed block definition.</summary>
    public class MultiViewBlockReference : Geo
    {
        public ObjectId BlockDefId { get; set; }
    }

    public sealed class OverrideDisplayProperties
    {
        public OverrideDisplayProperties(ObjectId displayPropertyId) { DisplayPropertyId = displayPropertyId; }
        public ObjectId DisplayPropertyId { get; }
    }
    public sealed class OverrideCollection : List<OverrideDisplayProperties> { }

    public class DisplayProperties : DBObject { }
    public sealed class DisplayPropertiesMaterial : DisplayProperties
    {
        public ObjectId SurfaceRenderingMaterialId { get; set; }
    }

    /// <summary>An AEC material definition: display overrides per display representation.</summary>
    public sealed class MaterialDefinition : DBObject
    {
        public string Name { get; set; } = "";
        public OverrideCollection Overrides { get; } = new OverrideCollection();
    }

    public class DictionaryRecord : DBObject
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    /// <summary>Extended (property-data) objects attached to an object: its extension dictionary's entries.</summary>
    public static class PropertyDataServices
    {
        public static ObjectIdCollection ExtractExtendedObjects(ObjectId id)
        {
            var result = new ObjectIdCollection();
            if (id.IsNull) return result;
            var obj = id.GetObject(OpenMode.ForRead);
            if (obj.ExtensionDictionary.IsNull) return result;
            foreach (DBDictionaryEntry e in (DBDictionary)obj.ExtensionDictionary.GetObject(OpenMode.ForRead)) result.Add(e.Value);
            return result;
        }
    }
}

namespace Autodesk.Aec.Building.DatabaseServices
{
    public enum CatalogDataType { String = 0, Double = 1, Integer = 2, Bool = 3 }

    /// <summary>An MEP part's catalogue record, attached to the part.</summary>
    public class DictionaryRecord : Autodesk.Aec.DatabaseServices.DictionaryRecord
    {
        public List<Autodesk.Aec.Building.ApplicationServices.DataField> Fields { get; } = new List<Autodesk.Aec.Building.ApplicationServices.DataField>();
    }
}

namespace Autodesk.Aec.Building.ApplicationServices
{
    using Autodesk.Aec.Building.DatabaseServices;

    public sealed class DataField
    {
        public string Name { get; set; } = "";
        public bool Visible { get; set; } = true;
        public CatalogDataType Type { get; set; }
        public object Value { get; set; }
        public double ValueDouble => Convert.ToDouble(Value);
        public int ValueInteger => Convert.ToInt32(Value);
        public bool ValueBoolean => Convert.ToBoolean(Value);
        public string ValueString => Value?.ToString() ?? "";
    }

    public sealed class DataFieldCollection : List<DataField> { }

    public sealed class PartData
    {
        public DataFieldCollection DataFields { get; } = new DataFieldCollection();
        public DataField[] GetAllDataFields() => DataFields.ToArray();
    }

    public static class PartManager
    {
        /// <summary>The part data of a catalogue record: its data fields.</summary>
        public static PartData GetPartData(DictionaryRecord record)
        {
            var data = new PartData();
            data.DataFields.AddRange(record.Fields);
            return data;
        }
    }
}

namespace Autodesk.Aec.Modeler
{
    public sealed class Vertex
    {
        public Vertex(Point3d point) { Point = point; }
        public Point3d Point { get; }
    }
    public sealed class Edge
    {
        public Edge(Vertex vertex) { Vertex = vertex; }
        public Vertex Vertex { get; }
    }
    public sealed class Face
    {
        public Face(params Point3d[] loop) { Edges = loop.Select(p => new Edge(new Vertex(p))).ToArray(); }
        public Edge[] Edges { get; private set; }
        internal IEnumerable<Face> Triangulate()
        {
            for (int i = 1; i + 1 < Edges.Length; i++) yield return new Face(Edges[0].Vertex.Point, Edges[i].Vertex.Point, Edges[i + 1].Vertex.Point);
        }
    }
    /// <summary>A boundary body of planar faces (each face an outer loop of vertices).</summary>
    public sealed class Body
    {
        public List<Face> Faces { get; } = new List<Face>();
        /// <summary>Splits every face into a fan of triangles.</summary>
        public void TriangulateAllFaces()
        {
            var tris = Faces.SelectMany(f => f.Edges.Length <= 3 ? new[] { f } : f.Triangulate()).ToList();
            Faces.Clear(); Faces.AddRange(tris);
        }
    }
}

namespace Autodesk.Aec.Project
{
    public sealed class ProjectFileName
    {
        public ProjectFileName(string path) { Path = path; }
        public string Path { get; }
    }

    /// <summary>A file of an AEC project (sheet, view, construct), or a category folder.</summary>
    public class ProjectFile
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public bool IsCategory { get; set; }
        public string DrawingFullPath { get; set; } = "";
        public string FileFullPath => DrawingFullPath;
        public bool DwgExists => File.Exists(DrawingFullPath);
        public string FileLogicalPath { get; set; } = "";
    }

    public class Project
    {
        public string Name { get; set; } = "";
        public List<ProjectFile> Sheets { get; } = new List<ProjectFile>();
        public ProjectFile[] GetSheets() => Sheets.ToArray();
    }

    /// <summary>The open AEC projects; a project is registered by the host under its .apj path.</summary>
    public class ProjectBaseManager
    {
        private readonly Dictionary<string, Project> m_projects = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);
        public ProjectFileName CurrentProjectFileName { get; set; }
        public bool HasCurrentProject => CurrentProjectFileName != null;
        public void Register(string path, Project project) { m_projects[path] = project; CurrentProjectFileName = new ProjectFileName(path); }
        public Project OpenProject(OpenMode mode, string path)
        {
            if (path != null && m_projects.TryGetValue(path, out var p)) return p;
            throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.FileNotFound, path ?? "");
        }
    }

    public sealed class ProjectBaseServices
    {
        public static ProjectBaseServices Service { get; } = new ProjectBaseServices();
        public ProjectBaseManager ProjectManager { get; } = new ProjectBaseManager();
    }
}
