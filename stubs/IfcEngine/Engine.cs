// Stand-in for the native IFC engine's .NET wrapper (IfcEngine.Engine, the sdai* calls of the
// RDF IFC engine) that 018 (IFC export) calls. Keeps an in-memory model and writes it out as a
// plain STEP physical file (ISO 10303-21). Attributes are written in the order the EXPRESS schema
// file the model was made from declares them (ENTITY ... SUBTYPE OF ...); for an entity the schema
// file doesn't declare, in the order they were put. Only the members the callers use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IfcEngine
{
    public static partial class Engine
    {
        public const long sdaiADB = 1;
        public const long sdaiAGGR = sdaiADB + 1;
        public const long sdaiBINARY = sdaiAGGR + 1;
        public const long sdaiBOOLEAN = sdaiBINARY + 1;
        public const long sdaiENUM = sdaiBOOLEAN + 1;
        public const long sdaiINSTANCE = sdaiENUM + 1;
        public const long sdaiINTEGER = sdaiINSTANCE + 1;
        public const long sdaiLOGICAL = sdaiINTEGER + 1;
        public const long sdaiREAL = sdaiLOGICAL + 1;
        public const long sdaiSTRING = sdaiREAL + 1;
        public const long sdaiUNICODE = sdaiSTRING + 1;
        public const string MODEL_VIEW = "MODEL_VIEW";

        abstract class Node { }

        class Model : Node
        {
            public string Schema = "";
            public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>();
            public Dictionary<string, string> Supertypes = new Dictionary<string, string>();
            public List<Instance> Instances = new List<Instance>();
            public SortedDictionary<int, SortedDictionary<int, string>> Header = new SortedDictionary<int, SortedDictionary<int, string>>();
            public long TimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        class Instance : Node
        {
            public Model Model;
            public int Id;
            public string Entity;
            public List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();
        }

        class Aggr : Node { public List<object> Items = new List<object>(); }

        class Adb : Node { public object Value; public string TypePath; }

        class Raw { public string Text; public Raw(string t) { Text = t; } }

        static readonly Dictionary<long, Node> nodes = new Dictionary<long, Node>();
        static long nextHandle = 0x1000;

        static IntPtr Add(Node n)
        {
            lock (nodes)
            {
                var h = ++nextHandle;
                nodes[h] = n;
                return new IntPtr(h);
            }
        }

        static T Get<T>(IntPtr h) where T : Node
        {
            lock (nodes)
                return nodes.TryGetValue(h.ToInt64(), out var n) ? n as T : null;
        }

        static string Unicode(byte[] b) => b == null ? "" : Encoding.Unicode.GetString(b).TrimEnd('\0');

        /// <summary>Makes a model for the EXPRESS schema in the file (the path as UTF-16 bytes); zero when it can't be read.</summary>
        public static IntPtr sdaiCreateModelBNUnicode(object repository, byte[] schemaFileName)
        {
            var path = Unicode(schemaFileName);
            if (!File.Exists(path))
                return IntPtr.Zero;
            var text = File.ReadAllText(path);
            var m = new Model();
            var schema = Regex.Match(text, @"\bSCHEMA\s+(\w+)\s*;", RegexOptions.IgnoreCase);
            m.Schema = schema.Success ? schema.Groups[1].Value.ToUpperInvariant() : Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
            foreach (Match e in Regex.Matches(text, @"\bENTITY\s+(\w+)(.*?)\bEND_ENTITY\s*;", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                var name = e.Groups[1].Value.ToUpperInvariant();
                var body = e.Groups[2].Value;
                var sub = Regex.Match(body, @"SUBTYPE\s+OF\s*\(\s*(\w+)", RegexOptions.IgnoreCase);
                if (sub.Success)
                    m.Supertypes[name] = sub.Groups[1].Value.ToUpperInvariant();
                var explicitPart = Regex.Split(body, @"\b(?:DERIVE|INVERSE|WHERE|UNIQUE)\b", RegexOptions.IgnoreCase)[0];
                var head = explicitPart.IndexOf(';');
                m.Attributes[name] = Regex.Matches(head < 0 ? "" : explicitPart.Substring(head + 1), @"^\s*(\w+)\s*:", RegexOptions.Multiline)
                    .Cast<Match>().Select(a => a.Groups[1].Value).ToList();
            }
            return Add(m);
        }

        public static void SetSPFFHeaderItem(IntPtr model, long itemIndex, long itemSubIndex, long valueType, byte[] value) => SetHeader(model, itemIndex, itemSubIndex, Unicode(value));

        public static void SetSPFFHeaderItem(IntPtr model, long itemIndex, long itemSubIndex, long valueType, string value) => SetHeader(model, itemIndex, itemSubIndex, value);

        static void SetHeader(IntPtr model, long itemIndex, long itemSubIndex, string value)
        {
            var m = Get<Model>(model);
            if (m == null) return;
            if (!m.Header.TryGetValue((int)itemIndex, out var items))
                m.Header[(int)itemIndex] = items = new SortedDictionary<int, string>();
            items[(int)itemSubIndex] = value;
        }

        public static long getTimeStamp(IntPtr model) => Get<Model>(model)?.TimeStamp ?? 0;

        /// <summary>A new instance of the entity; zero when the schema doesn't declare it.</summary>
        public static IntPtr sdaiCreateInstanceBN(IntPtr model, string entityName)
        {
            var m = Get<Model>(model);
            var name = entityName?.ToUpperInvariant();
            if (m == null || string.IsNullOrEmpty(name) || (m.Attributes.Count > 0 && !m.Attributes.ContainsKey(name)))
                return IntPtr.Zero;
            var inst = new Instance { Model = m, Entity = name };
            lock (m.Instances)
            {
                m.Instances.Add(inst);
                inst.Id = m.Instances.Count;
            }
            return Add(inst);
        }

        static void Put(IntPtr instance, string attributeName, object value)
        {
            var inst = Get<Instance>(instance);
            if (inst == null) return;
            inst.Values.RemoveAll(v => string.Equals(v.Key, attributeName, StringComparison.OrdinalIgnoreCase));
            inst.Values.Add(new KeyValuePair<string, object>(attributeName, value));
        }

        static object Value(long valueType, string value) => valueType == sdaiENUM || valueType == sdaiBOOLEAN || valueType == sdaiLOGICAL ? new Raw("." + value + ".") : (object)value;

        static object Handle(long valueType, IntPtr value) => value == IntPtr.Zero ? null : (object)Get<Node>(value);

        public static void sdaiPutAttrBN(IntPtr instance, string attributeName, long valueType, byte[] value) => Put(instance, attributeName, Unicode(value));
        public static void sdaiPutAttrBN(IntPtr instance, string attributeName, long valueType, string value) => Put(instance, attributeName, Value(valueType, value));
        public static void sdaiPutAttrBN(IntPtr instance, string attributeName, long valueType, IntPtr value) => Put(instance, attributeName, Handle(valueType, value));
        public static void sdaiPutAttrBN(IntPtr instance, string attributeName, long valueType, ref double value) => Put(instance, attributeName, value);
        public static void sdaiPutAttrBN(IntPtr instance, string attributeName, long valueType, ref long value) => Put(instance, attributeName, value);
        public static void sdaiPutAttrBN(IntPtr instance, string attributeName, long valueType, ref int value) => Put(instance, attributeName, (long)value);

        /// <summary>A new empty aggregate held by the attribute of the instance.</summary>
        public static IntPtr sdaiCreateAggrBN(IntPtr instance, string attributeName)
        {
            var aggr = new Aggr();
            Put(instance, attributeName, aggr);
            return Add(aggr);
        }

        /// <summary>A new empty aggregate, not yet held anywhere (appended to another aggregate by the caller).</summary>
        public static IntPtr sdaiCreateAggr(IntPtr instance, IntPtr attribute) => Add(new Aggr());

        static void Append(IntPtr aggregate, object value) => Get<Aggr>(aggregate)?.Items.Add(value);

        public static void sdaiAppend(IntPtr aggregate, long valueType, IntPtr value) => Append(aggregate, Handle(valueType, value));
        public static void sdaiAppend(IntPtr aggregate, long valueType, long value) => Append(aggregate, Handle(valueType, new IntPtr(value)));
        public static void sdaiAppend(IntPtr aggregate, long valueType, ref double value) => Append(aggregate, value);
        public static void sdaiAppend(IntPtr aggregate, long valueType, ref long value) => Append(aggregate, value);
        public static void sdaiAppend(IntPtr aggregate, long valueType, ref int value) => Append(aggregate, (long)value);
        public static void sdaiAppend(IntPtr aggregate, long valueType, string value) => Append(aggregate, Value(valueType, value));
        public static void sdaiAppend(IntPtr aggregate, long valueType, byte[] value) => Append(aggregate, Unicode(value));

        /// <summary>A typed value (select value); its type name is set with sdaiPutADBTypePath.</summary>
        public static IntPtr sdaiCreateADB(long valueType, ref double value) => Add(new Adb { Value = value });
        public static IntPtr sdaiCreateADB(long valueType, ref long value) => Add(new Adb { Value = value });
        public static IntPtr sdaiCreateADB(long valueType, ref int value) => Add(new Adb { Value = (long)value });
        public static IntPtr sdaiCreateADB(long valueType, string value) => Add(new Adb { Value = Value(valueType, value) });
        public static IntPtr sdaiCreateADB(long valueType, byte[] value) => Add(new Adb { Value = Unicode(value) });

        public static void sdaiPutADBTypePath(IntPtr adb, long pathCount, string typePath)
        {
            var a = Get<Adb>(adb);
            if (a != null) a.TypePath = typePath?.ToUpperInvariant();
        }

        /// <summary>Writes the model as a STEP physical file (the path as UTF-16 bytes).</summary>
        public static void sdaiSaveModelBNUnicode(IntPtr model, byte[] fileName)
        {
            var m = Get<Model>(model);
            if (m == null) return;
            string h(int i, int s) => m.Header.TryGetValue(i, out var items) && items.TryGetValue(s, out var v) ? v : null;
            string list(int i) => "(" + string.Join(",", m.Header.TryGetValue(i, out var items) ? items.Values.Where(v => v != null).Select(Str) : new string[0]) + ")";
            var sb = new StringBuilder();
            sb.Append("ISO-10303-21;\nHEADER;\n");
            sb.Append($"FILE_DESCRIPTION({list(0)},{Str(h(1, 0) ?? "2;1")});\n");
            sb.Append($"FILE_NAME({Str(h(2, 0) ?? "")},{Str(h(3, 0) ?? "")},{list(4)},{list(5)},{Str(h(6, 0) ?? "")},{Str(h(7, 0) ?? "")},{Str(h(8, 0) ?? "")});\n");
            sb.Append($"FILE_SCHEMA(({Str(h(9, 0) ?? m.Schema)}));\nENDSEC;\nDATA;\n");
            lock (m.Instances)
                foreach (var inst in m.Instances)
                    sb.Append('#').Append(inst.Id).Append('=').Append(inst.Entity).Append('(').Append(string.Join(",", Ordered(m, inst).Select(Write))).Append(");\n");
            sb.Append("ENDSEC;\nEND-ISO-10303-21;\n");
            File.WriteAllText(Unicode(fileName), sb.ToString(), new UTF8Encoding(false));
        }

        public static void sdaiCloseModel(IntPtr model)
        {
            lock (nodes)
                foreach (var k in nodes.Where(n => n.Value == Get<Model>(model) || (n.Value is Instance i && i.Model == Get<Model>(model))).Select(n => n.Key).ToList())
                    nodes.Remove(k);
        }

        static IEnumerable<object> Ordered(Model m, Instance inst)
        {
            var names = new List<string>();
            for (var e = inst.Entity; e != null; e = m.Supertypes.TryGetValue(e, out var s) ? s : null)
                if (m.Attributes.TryGetValue(e, out var attrs))
                    names.InsertRange(0, attrs);
            if (names.Count == 0)
                return inst.Values.Select(v => v.Value);
            return names.Select(n => inst.Values.FirstOrDefault(v => string.Equals(v.Key, n, StringComparison.OrdinalIgnoreCase)).Value);
        }

        static string Str(string s)
        {
            var sb = new StringBuilder("'");
            foreach (var c in s ?? "")
            {
                if (c == '\'') sb.Append("''");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 32 || c > 126) sb.Append("\\X2\\").Append(((int)c).ToString("X4")).Append("\\X0\\");
                else sb.Append(c);
            }
            return sb.Append('\'').ToString();
        }

        static string Write(object v)
        {
            switch (v)
            {
                case null: return "$";
                case Raw r: return r.Text;
                case string s: return Str(s);
                case double d: var t = d.ToString("R", CultureInfo.InvariantCulture); return t.Contains(".") ? t : t.Contains("E") ? t.Replace("E", ".E") : t + ".";
                case long l: return l.ToString(CultureInfo.InvariantCulture);
                case Instance i: return "#" + i.Id;
                case Aggr a: return "(" + string.Join(",", a.Items.Select(Write)) + ")";
                case Adb a: return (a.TypePath ?? "") + "(" + Write(a.Value) + ")";
                default: return "$";
            }
        }
    }
}
