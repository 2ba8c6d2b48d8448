// Stand-in for the reading half of the native IFC engine's .NET wrapper (IfcEngine.Engine) that 031 (IFC
// import) calls: opens a STEP physical file (ISO 10303-21), names attributes by the EXPRESS schema file it
// is opened with (explicit attributes, supertype first), gives entity extents (exact type), inverse
// relations of the usual IFC relationship entities, header items, and the geometry of triangulated face
// sets and faceted breps (IfcPolyLoop faces, fan-triangulated). Strings come back as UTF-16 pointers that
// stay valid until the model is closed. Only the members the callers use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace IfcEngine
{
    public enum ADBType
    {
        ADB_BINARY = 1, ADB_BOOLEAN, ADB_ENUMERATION, ADB_INTEGER, ADB_LOGICAL, ADB_REAL, ADB_STRING, ADB_UNICODE, ADB_INSTANCE, ADB_AGGR
    }

    public static partial class Engine
    {
        class Entity : Node { public ReadModel Model; public string Name; }

        class Enum { public string Text; public Enum(string t) { Text = t; } }

        class Typed { public string Type; public object Value; }

        class ReadInstance : Node { public ReadModel Model; public int Id; public string Entity; public List<object> Values; }

        class ReadModel : Model
        {
            public Dictionary<int, ReadInstance> ById = new Dictionary<int, ReadInstance>();
            public Dictionary<string, Entity> Entities = new Dictionary<string, Entity>();
            public Dictionary<ReadInstance, IntPtr> Handles = new Dictionary<ReadInstance, IntPtr>();
            public List<IntPtr> Strings = new List<IntPtr>();
            public List<object> HeaderValues = new List<object>();
            public Dictionary<IntPtr, Mesh> Meshes = new Dictionary<IntPtr, Mesh>();
            public double[] Placement;
        }

        class Mesh { public List<double> Vertices = new List<double>(); public List<int> Indices = new List<int>(); public List<(int start, int count)> Faces = new List<(int, int)>(); }

        // An inverse attribute: the relationship entity and the attribute of it that points back.
        static readonly Dictionary<string, (string entity, string attribute)> Inverses = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            { "IsDecomposedBy", ("IFCRELAGGREGATES", "RelatingObject") },
            { "Decomposes", ("IFCRELAGGREGATES", "RelatedObjects") },
            { "IsNestedBy", ("IFCRELNESTS", "RelatingObject") },
            { "Nests", ("IFCRELNESTS", "RelatedObjects") },
            { "ContainsElements", ("IFCRELCONTAINEDINSPATIALSTRUCTURE", "RelatingStructure") },
            { "ContainedInStructure", ("IFCRELCONTAINEDINSPATIALSTRUCTURE", "RelatedElements") },
            { "IsDefinedBy", ("IFCRELDEFINESBYPROPERTIES", "RelatedObjects") },
            { "IsTypedBy", ("IFCRELDEFINESBYTYPE", "RelatedObjects") },
            { "HasAssociations", ("IFCRELASSOCIATESMATERIAL", "RelatedObjects") },
            { "StyledByItem", ("IFCSTYLEDITEM", "Item") },
            { "HasOpenings", ("IFCRELVOIDSELEMENT", "RelatingBuildingElement") },
            { "FillsVoids", ("IFCRELFILLSELEMENT", "RelatedBuildingElement") },
        };

        static IntPtr Handle(ReadModel m, ReadInstance i)
        {
            if (i == null) return IntPtr.Zero;
            lock (m.Handles)
                return m.Handles.TryGetValue(i, out var h) ? h : (m.Handles[i] = Add(i));
        }

        static IntPtr EntityHandle(ReadModel m, string name)
        {
            name = name?.ToUpperInvariant();
            if (m == null || string.IsNullOrEmpty(name) || (!m.Attributes.ContainsKey(name) && !m.Instances.Any() && !m.ById.Values.Any(i => i.Entity == name)))
                return IntPtr.Zero;
            lock (m.Entities)
            {
                if (!m.Entities.TryGetValue(name, out var e))
                    m.Entities[name] = e = new Entity { Model = m, Name = name };
                return HandleOf(e);
            }
        }

        static readonly Dictionary<Node, IntPtr> nodeHandles = new Dictionary<Node, IntPtr>();

        static IntPtr HandleOf(Node n)
        {
            lock (nodeHandles)
                return nodeHandles.TryGetValue(n, out var h) ? h : (nodeHandles[n] = Add(n));
        }

        static IntPtr Str(ReadModel m, string s)
        {
            if (s == null) return IntPtr.Zero;
            var p = Marshal.StringToHGlobalUni(s);
            if (m != null) lock (m.Strings) m.Strings.Add(p);
            return p;
        }

        static bool IsA(ReadModel m, string entity, string ancestor)
        {
            for (var e = entity; e != null; e = m.Supertypes.TryGetValue(e, out var s) ? s : null)
                if (e == ancestor) return true;
            return false;
        }

        static List<string> AttributeNames(ReadModel m, string entity)
        {
            var names = new List<string>();
            for (var e = entity; e != null; e = m.Supertypes.TryGetValue(e, out var s) ? s : null)
                if (m.Attributes.TryGetValue(e, out var attrs))
                    names.InsertRange(0, attrs);
            return names;
        }

        /// <summary>Opens a STEP file; the schema file (path as UTF-16 bytes, or null) names the attributes. Zero when the file can't be read.</summary>
        public static IntPtr sdaiOpenModelBNUnicode(long repository, byte[] fileName, byte[] schemaName)
        {
            var path = Unicode(fileName);
            if (!File.Exists(path)) return IntPtr.Zero;
            var m = new ReadModel();
            var schemaPath = schemaName == null ? null : Unicode(schemaName);
            if (!string.IsNullOrEmpty(schemaPath))
            {
                var schemaModel = Get<Model>(sdaiCreateModelBNUnicode(null, schemaName));
                if (schemaModel == null) return IntPtr.Zero;
                m.Schema = schemaModel.Schema;
                m.Attributes = schemaModel.Attributes;
                m.Supertypes = schemaModel.Supertypes;
            }
            var text = File.ReadAllText(path);
            var header = Regex.Match(text, @"HEADER;(.*?)ENDSEC;", RegexOptions.Singleline);
            var data = Regex.Match(text, @"DATA;(.*?)ENDSEC;", RegexOptions.Singleline);
            if (!text.TrimStart().StartsWith("ISO-10303-21;") || !data.Success) return IntPtr.Zero;
            foreach (var record in Records(header.Groups[1].Value))
            {
                var p = 0;
                var name = Regex.Match(record, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
                p = record.IndexOf('(');
                if (p < 0) continue;
                var values = (List<object>)Parse(record, ref p);
                if (name == "FILE_DESCRIPTION" && values.Count > 1) { m.HeaderValues.Add(values[0]); m.HeaderValues.Add(values[1]); }
                else if (name == "FILE_NAME") m.HeaderValues.AddRange(values);
                else if (name == "FILE_SCHEMA") m.HeaderValues.Add(values.FirstOrDefault());
            }
            foreach (var record in Records(data.Groups[1].Value))
            {
                var r = Regex.Match(record, @"^\s*#(\d+)\s*=\s*(\w+)\s*\(", RegexOptions.Singleline);
                if (!r.Success) continue;
                var p = r.Length - 1;
                m.ById[int.Parse(r.Groups[1].Value)] = new ReadInstance { Model = m, Id = int.Parse(r.Groups[1].Value), Entity = r.Groups[2].Value.ToUpperInvariant(), Values = (List<object>)Parse(record, ref p) };
            }
            return Add(m);
        }

        static IEnumerable<string> Records(string text)
        {
            var sb = new StringBuilder();
            var inString = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\'') inString = !inString;
                if (!inString && c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 1;
                    continue;
                }
                if (!inString && c == ';') { yield return sb.ToString(); sb.Clear(); continue; }
                sb.Append(c);
            }
        }

        static object Parse(string s, ref int p)
        {
            while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
            if (p >= s.Length) return null;
            var c = s[p];
            if (c == '(')
            {
                p++;
                var list = new List<object>();
                while (true)
                {
                    while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
                    if (p >= s.Length || s[p] == ')') { p++; return list; }
                    list.Add(Parse(s, ref p));
                    while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
                    if (p < s.Length && s[p] == ',') p++;
                }
            }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                for (p++; p < s.Length; p++)
                {
                    if (s[p] == '\'') { if (p + 1 < s.Length && s[p + 1] == '\'') { sb.Append('\''); p++; continue; } p++; break; }
                    sb.Append(s[p]);
                }
                return Decode(sb.ToString());
            }
            if (c == '$' || c == '*') { p++; return null; }
            if (c == '.')
            {
                var end = s.IndexOf('.', p + 1);
                var e = new Enum(s.Substring(p + 1, end - p - 1));
                p = end + 1;
                return e;
            }
            if (c == '#')
            {
                var start = ++p;
                while (p < s.Length && char.IsDigit(s[p])) p++;
                return int.Parse(s.Substring(start, p - start)) * -1 - 1; // references are kept as negative ints: -(id+1)
            }
            if (char.IsLetter(c))
            {
                var start = p;
                while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_')) p++;
                var type = s.Substring(start, p - start).ToUpperInvariant();
                var inner = Parse(s, ref p) as List<object>;
                return new Typed { Type = type, Value = inner?.FirstOrDefault() };
            }
            {
                var start = p;
                while (p < s.Length && "+-0123456789.Ee".IndexOf(s[p]) >= 0) p++;
                var t = s.Substring(start, p - start);
                if (t.IndexOfAny(new[] { '.', 'E', 'e' }) >= 0) return double.Parse(t, CultureInfo.InvariantCulture);
                return long.Parse(t, CultureInfo.InvariantCulture);
            }
        }

        static string Decode(string s) => Regex.Replace(s.Replace("\\\\", "\\"), @"\\X2\\([0-9A-Fa-f]+)\\X0\\", mt =>
        {
            var hex = mt.Groups[1].Value;
            var sb = new StringBuilder();
            for (var i = 0; i + 4 <= hex.Length; i += 4) sb.Append((char)Convert.ToInt32(hex.Substring(i, 4), 16));
            return sb.ToString();
        });

        static object Resolve(ReadModel m, object v) => v is long l && l < 0 ? null : v;

        static ReadInstance Ref(ReadModel m, object v) => v is int id && id < 0 && m.ById.TryGetValue(-id - 1, out var i) ? i : null;

        /// <summary>The value of a named attribute (explicit, or one of the usual inverse relations).</summary>
        static object Attr(ReadInstance inst, string name, out bool found)
        {
            found = false;
            if (inst == null) return null;
            var m = inst.Model;
            var names = AttributeNames(m, inst.Entity);
            var index = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                found = true;
                return index < inst.Values.Count ? inst.Values[index] : null;
            }
            if (Inverses.TryGetValue(name, out var inverse))
            {
                found = true;
                var refs = new List<object>();
                foreach (var other in m.ById.Values.Where(o => IsA(m, o.Entity, inverse.entity) || (inverse.entity == "IFCRELASSOCIATESMATERIAL" && o.Entity.StartsWith("IFCRELASSOCIATES"))))
                {
                    var v = Attr(other, inverse.attribute, out _);
                    if (Ref(m, v) == inst || (v is List<object> list && list.Any(x => Ref(m, x) == inst)))
                        refs.Add(-other.Id - 1);
                }
                return refs;
            }
            return null;
        }

        static IntPtr Out(ReadModel m, object v, long valueType, out IntPtr value)
        {
            value = IntPtr.Zero;
            if (v is Typed t && valueType != sdaiADB) v = t.Value;
            switch (v)
            {
                case null: return IntPtr.Zero;
                case int _ when valueType == sdaiINSTANCE: value = Handle(m, Ref(m, v)); break;
                case List<object> list when valueType == sdaiAGGR: value = HandleOf(new ReadAggr { Model = m, Items = list }); break;
                case string s when valueType == sdaiUNICODE || valueType == sdaiSTRING: value = Str(m, s); break;
                case Enum e when valueType == sdaiUNICODE || valueType == sdaiSTRING || valueType == sdaiENUM: value = Str(m, e.Text); break;
                case Typed ty when valueType == sdaiADB: value = Add(new Adb { Value = ty.Value, TypePath = ty.Type }); break;
                case long l when valueType == sdaiINTEGER: value = new IntPtr(l); break;
                case long l when valueType == sdaiUNICODE || valueType == sdaiSTRING: value = Str(m, l.ToString(CultureInfo.InvariantCulture)); break;
                case double d when valueType == sdaiUNICODE || valueType == sdaiSTRING: value = Str(m, d.ToString("R", CultureInfo.InvariantCulture)); break;
                default: return IntPtr.Zero;
            }
            return value == IntPtr.Zero ? IntPtr.Zero : new IntPtr(1);
        }

        class ReadAggr : Node { public ReadModel Model; public List<object> Items; }

        public static IntPtr sdaiGetAttrBN(IntPtr instance, byte[] attributeName, long valueType, out IntPtr value)
        {
            var inst = Get<ReadInstance>(instance);
            return Out(inst?.Model, Attr(inst, Unicode(attributeName), out _), valueType, out value);
        }

        // The real-valued read has an extra defaulted parameter only so that `out var` picks the handle form above.
        public static IntPtr sdaiGetAttrBN(IntPtr instance, byte[] attributeName, long valueType, out double value, int unused = 0)
        {
            var inst = Get<ReadInstance>(instance);
            var v = Attr(inst, Unicode(attributeName), out _);
            if (v is Typed t) v = t.Value;
            value = v is double d ? d : v is long l ? l : 0;
            return v is double || v is long ? new IntPtr(1) : IntPtr.Zero;
        }

        public static long sdaiGetMemberCount(IntPtr aggregate) => Get<ReadAggr>(aggregate)?.Items.Count ?? 0;

        public static IntPtr engiGetAggrElement(IntPtr aggregate, long index, long valueType, out IntPtr value)
        {
            var a = Get<ReadAggr>(aggregate);
            value = IntPtr.Zero;
            if (a == null || index < 0 || index >= a.Items.Count) return IntPtr.Zero;
            var item = a.Items[(int)index];
            if (item is ReadInstance ri) { value = Handle(a.Model, ri); return value; }
            return Out(a.Model, item, valueType, out value);
        }

        public static IntPtr engiGetAggrElement(IntPtr aggregate, long index, long valueType, out double value, int unused = 0)
        {
            var a = Get<ReadAggr>(aggregate);
            var v = a != null && index >= 0 && index < a.Items.Count ? a.Items[(int)index] : null;
            if (v is Typed t) v = t.Value;
            value = v is double d ? d : v is long l ? l : 0;
            return v is double || v is long ? new IntPtr(1) : IntPtr.Zero;
        }

        /// <summary>The instances of exactly that entity (not of its subtypes, as the engine gives them), in file order.</summary>
        public static IntPtr sdaiGetEntityExtentBN(IntPtr model, byte[] entityName) => Extent(Get<ReadModel>(model), Unicode(entityName).ToUpperInvariant());

        public static IntPtr sdaiGetEntityExtent(IntPtr model, IntPtr entity) => Extent(Get<ReadModel>(model), Get<Entity>(entity)?.Name);

        static IntPtr Extent(ReadModel m, string entity)
        {
            if (m == null || entity == null) return IntPtr.Zero;
            var items = m.ById.Values.OrderBy(i => i.Id).Where(i => i.Entity == entity).Cast<object>().ToList();
            return HandleOf(new ReadAggr { Model = m, Items = items });
        }

        public static IntPtr sdaiGetEntity(IntPtr model, byte[] entityName) => EntityHandle(Get<ReadModel>(model), Unicode(entityName));

        public static IntPtr sdaiGetInstanceType(IntPtr instance)
        {
            var i = Get<ReadInstance>(instance);
            return i == null ? IntPtr.Zero : EntityHandle(i.Model, i.Entity);
        }

        public static IntPtr engiGetEntityName(IntPtr entity, long valueType, out IntPtr name)
        {
            var e = Get<Entity>(entity);
            name = e == null ? IntPtr.Zero : Str(e.Model, e.Name);
            return name;
        }

        public static IntPtr engiGetEntityParent(IntPtr entity)
        {
            var e = Get<Entity>(entity);
            return e != null && e.Model.Supertypes.TryGetValue(e.Name, out var s) ? EntityHandle(e.Model, s) : IntPtr.Zero;
        }

        static List<string> EntityNames(ReadModel m) => m.Attributes.Keys.Union(m.ById.Values.Select(i => i.Entity)).OrderBy(n => n, StringComparer.Ordinal).ToList();

        public static long engiGetEntityCount(IntPtr model) { var m = Get<ReadModel>(model); return m == null ? 0 : EntityNames(m).Count; }

        public static IntPtr engiGetEntityElement(IntPtr model, long index)
        {
            var m = Get<ReadModel>(model);
            var names = m == null ? new List<string>() : EntityNames(m);
            return index >= 0 && index < names.Count ? EntityHandle(m, names[(int)index]) : IntPtr.Zero;
        }

        /// <summary>Header items: 0 description(s), 1 implementation level, 2 name, 3 time stamp, 4 author(s),
        /// 5 organization(s), 6 preprocessor, 7 originating system, 8 authorization, 9 schema(s). Zero when the item is there.</summary>
        public static IntPtr GetSPFFHeaderItem(IntPtr model, long itemIndex, long itemSubIndex, long valueType, out IntPtr value)
        {
            var m = Get<ReadModel>(model);
            value = IntPtr.Zero;
            if (m == null || itemIndex < 0 || itemIndex >= m.HeaderValues.Count) return new IntPtr(1);
            var v = m.HeaderValues[(int)itemIndex];
            if (v is List<object> list) v = itemSubIndex < list.Count ? list[(int)itemSubIndex] : null;
            else if (itemSubIndex != 0) v = null;
            if (!(v is string s)) return new IntPtr(1);
            value = Str(m, s);
            return IntPtr.Zero;
        }

        public static void sdaiCloseModel(long model) => sdaiCloseModel(new IntPtr(model));

        public static ADBType sdaiGetADBType(IntPtr adb)
        {
            switch (Get<Adb>(adb)?.Value)
            {
                case double _: return ADBType.ADB_REAL;
                case long _: return ADBType.ADB_INTEGER;
                case Enum e: return e.Text == "T" || e.Text == "F" || e.Text == "U" ? ADBType.ADB_LOGICAL : ADBType.ADB_ENUMERATION;
                case string _: return ADBType.ADB_UNICODE;
                default: return 0;
            }
        }

        public static IntPtr sdaiGetADBTypePath(IntPtr adb, long typeNameNumber, out IntPtr path)
        {
            path = Marshal.StringToHGlobalUni(Get<Adb>(adb)?.TypePath);
            return path;
        }

        public static IntPtr sdaiGetADBValue(IntPtr adb, ADBType valueType, out double value)
        {
            var v = Get<Adb>(adb)?.Value;
            value = v is double d ? d : v is long l ? l : 0;
            return new IntPtr(1);
        }

        public static IntPtr sdaiGetADBValue(IntPtr adb, ADBType valueType, out long value)
        {
            var v = Get<Adb>(adb)?.Value;
            value = v is long l ? l : v is double d ? (long)d : 0;
            return new IntPtr(1);
        }

        // Engine settings that only change how the native engine tessellates: kept, not used by this stand-in.
        static long stringUnicode, filterSetting, filterMask, formatSetting, formatMask, circleSegmentCount, smallCircleSegmentCount;
        public static void setStringUnicode(IntPtr unicode) => stringUnicode = unicode.ToInt64();
        public static void setFilter(IntPtr model, long setting, long mask) { filterSetting = setting; filterMask = mask; }
        public static void setFormat(IntPtr model, long setting, long mask) { formatSetting = setting; formatMask = mask; }
        public static void circleSegments(long circles, long smallCircles) { circleSegmentCount = circles; smallCircleSegmentCount = smallCircles; }
        public static void SetDefaultColor(IntPtr model, uint ambient, uint diffuse, uint emissive, uint specular) { }
        public static void cleanMemory(IntPtr model, long mode) { var m = Get<ReadModel>(model); if (m != null) lock (m.Meshes) m.Meshes.Clear(); }

        /// <summary>The model's global placement, 12 doubles (3x3 rotation rows, then the offset).</summary>
        public static void getGlobalPlacement(IntPtr model, ref double first)
        {
            var m = Get<ReadModel>(model);
            var values = m?.Placement ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
            unsafe { fixed (double* src = values) fixed (double* dst = &first) for (var i = 0; i < 12; i++) dst[i] = src[i]; }
        }

        public static void setGlobalPlacement(IntPtr model, ref double first)
        {
            var m = Get<ReadModel>(model);
            if (m == null) return;
            m.Placement = new double[12];
            unsafe { fixed (double* src = &first) for (var i = 0; i < 12; i++) m.Placement[i] = src[i]; }
        }

        /// <summary>The geometry handle of an instance (the same handle here).</summary>
        public static IntPtr owlGetInstance(IntPtr model, IntPtr instance, out IntPtr owlInstance) { owlInstance = instance; return owlInstance; }

        /// <summary>The placement of a product (its IfcLocalPlacement chain of IfcAxis2Placement3D): rows 1-3 the X, Y, Z axes, row 4 the origin.</summary>
        public static void getInstanceTransformationMatrix(IntPtr model, IntPtr instance,
            out double _11, out double _12, out double _13, out double _14,
            out double _21, out double _22, out double _23, out double _24,
            out double _31, out double _32, out double _33, out double _34,
            out double _41, out double _42, out double _43, out double _44)
        {
            var t = Placement(Get<ReadInstance>(instance));
            _11 = t[0]; _12 = t[1]; _13 = t[2]; _14 = 0;
            _21 = t[4]; _22 = t[5]; _23 = t[6]; _24 = 0;
            _31 = t[8]; _32 = t[9]; _33 = t[10]; _34 = 0;
            _41 = t[3]; _42 = t[7]; _43 = t[11]; _44 = 1;
        }
    }
}
