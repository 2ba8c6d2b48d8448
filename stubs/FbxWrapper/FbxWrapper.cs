// Stand-in for FbxWrapper, the managed wrapper over the Autodesk FBX SDK that 025 ImportFBX reads models with.
// Only the members 025 calls. It reads ASCII FBX 7.x files (Objects, Connections, GlobalSettings): models with their
// local transforms, mesh geometry (vertices, polygons, per-polygon materials, UVs), materials with their textures and
// camera/light attributes. Binary FBX files are not read: Scene.Import gives null for them, as for any file it can't parse.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

namespace FbxWrapper
{
    public struct Vector2 { public double X, Y; public Vector2(double x, double y) { X = x; Y = y; } }

    public struct Vector3 { public double X, Y, Z; public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; } }

    /// <summary>Row-vector matrix: rows 0..2 are the axes, row 3 the translation.</summary>
    public struct Matrix4
    {
        public double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4 Identity => new Matrix4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        double this[int r, int c]
        {
            get { switch (r * 4 + c) { case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03; case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13; case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23; case 12: return m30; case 13: return m31; case 14: return m32; default: return m33; } }
            set { switch (r * 4 + c) { case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break; case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break; case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break; case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break; } }
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            var r = new Matrix4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }

        public Vector3 Transform(Vector3 v) => new Vector3(v.X * m00 + v.Y * m10 + v.Z * m20 + m30, v.X * m01 + v.Y * m11 + v.Z * m21 + m31, v.X * m02 + v.Y * m12 + v.Z * m22 + m32);

        /// <summary>FBX order for Euler XYZ in degrees: scale, then rotate about X, Y, Z, then translate.</summary>
        internal static Matrix4 FromTRS(Vector3 t, Vector3 rDeg, Vector3 s)
        {
            Matrix4 Rot(int axis, double deg)
            {
                var m = Identity; var a = deg * Math.PI / 180; double c = Math.Cos(a), sn = Math.Sin(a);
                int i = (axis + 1) % 3, j = (axis + 2) % 3;
                m[i, i] = c; m[i, j] = sn; m[j, i] = -sn; m[j, j] = c;
                return m;
            }
            var sc = new Matrix4 { m00 = s.X, m11 = s.Y, m22 = s.Z, m33 = 1 };
            var tr = Identity; tr.m30 = t.X; tr.m31 = t.Y; tr.m32 = t.Z;
            return sc * Rot(0, rDeg.X) * Rot(1, rDeg.Y) * Rot(2, rDeg.Z) * tr;
        }
    }

    public enum NodeAttributeType { eUnknown, eNull, eMesh, eCamera, eLight }

    public class NodeAttribute { public NodeAttributeType Type { get; internal set; } }

    public class Polygon { public int[] Indices { get; internal set; } }

    public class MaterialWrap
    {
        public string Name { get; internal set; }
        public Vector3 Diffuse { get; internal set; } = new Vector3(0.8, 0.8, 0.8);
        public string DiffuseTexture { get; internal set; }
        public string BumpTexture { get; internal set; }
        public double BumpAmount { get; internal set; } = 1;
        public bool isNormalMap { get; internal set; }
        public Vector2 Scale { get; internal set; } = new Vector2(1, 1);
        public double Transparent { get; internal set; }
    }

    public class Mesh
    {
        public bool isCreated { get; internal set; }
        public Vector3[] Vertices { get; internal set; } = new Vector3[0];
        public Polygon[] Polygons { get; internal set; } = new Polygon[0];
        internal int[] materialIds = new int[0];
        internal bool materialsAllSame;
        // UV per polygon corner (in corner order), when the file has a UV layer
        internal Vector2[] cornerUVs;

        /// <summary>Material slot of a polygon (index into the node's materials); -1 when the mesh has none.</summary>
        public int GetMaterialId(int polygon)
        {
            if (materialIds.Length == 0) return -1;
            if (materialsAllSame || polygon >= materialIds.Length) return materialIds[0];
            return materialIds[polygon];
        }

        /// <summary>
        /// Texture coordinates (u, v per coordinate). For the whole mesh (start 0, end -1) one per vertex, in vertex order;
        /// for a polygon range one per polygon corner. Writes them to uv and/or to the view (floats) and gives their count;
        /// with neither it only counts. 0 when the mesh has no UVs.
        /// </summary>
        public long GetTexCoords(List<double> uv, MemoryMappedViewAccessor view, int start, int end)
        {
            if (cornerUVs == null) return 0;
            var coords = new List<Vector2>();
            if (end < 0)
            {
                var perVertex = new Vector2[Vertices.Length];
                int c = 0;
                foreach (var p in Polygons)
                    foreach (var i in p.Indices) { if (c < cornerUVs.Length) perVertex[i] = cornerUVs[c]; c++; }
                coords.AddRange(perVertex);
            }
            else
            {
                int c = 0;
                for (int pi = 0; pi < Polygons.Length && pi < end; pi++)
                    foreach (var i in Polygons[pi].Indices)
                    {
                        if (pi >= start) coords.Add(c < cornerUVs.Length ? cornerUVs[c] : default);
                        c++;
                    }
            }
            long pos = 0;
            foreach (var t in coords)
            {
                if (uv != null) { uv.Add(t.X); uv.Add(t.Y); }
                if (view != null) { view.Write(pos, (float)t.X); view.Write(pos + 4, (float)t.Y); pos += 8; }
            }
            return coords.Count;
        }
    }

    public class SceneNode
    {
        public string Name { get; internal set; }
        public Matrix4 Transform3D { get; internal set; } = Matrix4.Identity;
        public Matrix4 GeometryTransform3D { get; internal set; } = Matrix4.Identity;
        public Matrix4 World3D { get; internal set; } = Matrix4.Identity;
        public Mesh Mesh { get; internal set; } = new Mesh();
        internal readonly List<MaterialWrap> materials = new List<MaterialWrap>();
        internal readonly List<SceneNode> children = new List<SceneNode>();
        internal readonly List<NodeAttribute> attributes = new List<NodeAttribute>();
        public IEnumerable<MaterialWrap> Materials => materials;
        public IEnumerable<SceneNode> ChildNodes => children;
        public IEnumerable<NodeAttribute> Attributes => attributes;
    }

    public class Scene
    {
        public SceneNode RootNode { get; private set; }
        /// <summary>Unit name of the file's system unit ("Centimeters", "Meters", ...).</summary>
        public string UnitType { get; private set; } = "Centimeters";
        public Vector3 Min { get; private set; }
        public Vector3 Max { get; private set; }

        /// <summary>Reads an ASCII FBX file; null when it can't be read.</summary>
        public static Scene Import(string path)
        {
            try
            {
                var text = File.ReadAllText(path);
                if (text.StartsWith("Kaydara FBX Binary", StringComparison.Ordinal)) return null;
                var top = AsciiNode.Parse(text);
                if (!top.Any(n => n.Name == "Objects")) return null;
                return Build(top);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Bounding box of all mesh vertices in world coordinates.</summary>
        public void ComputeBBox()
        {
            double[] mn = { double.MaxValue, double.MaxValue, double.MaxValue }, mx = { double.MinValue, double.MinValue, double.MinValue };
            void Visit(SceneNode n)
            {
                var m = n.GeometryTransform3D * n.World3D;
                foreach (var v in n.Mesh.Vertices)
                {
                    var w = m.Transform(v);
                    mn[0] = Math.Min(mn[0], w.X); mn[1] = Math.Min(mn[1], w.Y); mn[2] = Math.Min(mn[2], w.Z);
                    mx[0] = Math.Max(mx[0], w.X); mx[1] = Math.Max(mx[1], w.Y); mx[2] = Math.Max(mx[2], w.Z);
                }
                foreach (var c in n.children) Visit(c);
            }
            Visit(RootNode);
            if (mn[0] > mx[0]) { Min = Max = new Vector3(); return; }
            Min = new Vector3(mn[0], mn[1], mn[2]); Max = new Vector3(mx[0], mx[1], mx[2]);
        }

        static Scene Build(List<AsciiNode> top)
        {
            var scene = new Scene { RootNode = new SceneNode { Name = "RootNode" } };
            var unit = top.FirstOrDefault(n => n.Name == "GlobalSettings")?.P70("UnitScaleFactor");
            if (unit != null) scene.UnitType = UnitName(unit[0]);

            var objects = top.First(n => n.Name == "Objects").Children;
            var byId = new Dictionary<long, object>();
            var textures = new Dictionary<long, string>();
            foreach (var o in objects)
            {
                if (o.Props.Count < 1 || !long.TryParse(o.Props[0], out var id)) continue;
                var name = o.Props.Count > 1 ? o.Props[1].Split(new[] { "::" }, StringSplitOptions.None).Last() : "";
                var kind = o.Props.Count > 2 ? o.Props[2] : "";
                switch (o.Name)
                {
                case "Model":
                    var node = new SceneNode { Name = name };
                    node.Transform3D = Matrix4.FromTRS(o.P70Vec("Lcl Translation", 0), o.P70Vec("Lcl Rotation", 0), o.P70Vec("Lcl Scaling", 1));
                    node.GeometryTransform3D = Matrix4.FromTRS(o.P70Vec("GeometricTranslation", 0), o.P70Vec("GeometricRotation", 0), o.P70Vec("GeometricScaling", 1));
                    if (kind == "Camera") node.attributes.Add(new NodeAttribute { Type = NodeAttributeType.eCamera });
                    else if (kind == "Light") node.attributes.Add(new NodeAttribute { Type = NodeAttributeType.eLight });
                    byId[id] = node;
                    break;
                case "Geometry":
                    byId[id] = ReadMesh(o);
                    break;
                case "Material":
                    var mat = new MaterialWrap { Name = name };
                    var d = o.P70("DiffuseColor") ?? o.P70("Diffuse");
                    if (d != null && d.Length >= 3) mat.Diffuse = new Vector3(d[0], d[1], d[2]);
                    var tr = o.P70("TransparencyFactor");
                    if (tr != null) mat.Transparent = tr[0];
                    var bump = o.P70("BumpFactor");
                    if (bump != null) mat.BumpAmount = bump[0];
                    byId[id] = mat;
                    break;
                case "Texture":
                    textures[id] = o.Child("RelativeFilename")?.Props.FirstOrDefault() ?? o.Child("FileName")?.Props.FirstOrDefault();
                    break;
                case "NodeAttribute":
                    byId[id] = new NodeAttribute { Type = kind == "Camera" ? NodeAttributeType.eCamera : kind == "Light" ? NodeAttributeType.eLight : NodeAttributeType.eNull };
                    break;
                }
            }

            var connections = top.FirstOrDefault(n => n.Name == "Connections")?.Children ?? new List<AsciiNode>();
            foreach (var c in connections.Where(c => c.Name == "C" && c.Props.Count >= 3))
            {
                if (!long.TryParse(c.Props[1], out var child) || !long.TryParse(c.Props[2], out var parent)) continue;
                object p = parent == 0 ? scene.RootNode : byId.TryGetValue(parent, out var po) ? po : null;
                if (textures.TryGetValue(child, out var file) && p is MaterialWrap m)
                {
                    var slot = c.Props.Count > 3 ? c.Props[3] : "DiffuseColor";
                    if (slot.StartsWith("Diffuse")) m.DiffuseTexture = file;
                    else if (slot == "NormalMap") { m.BumpTexture = file; m.isNormalMap = true; }
                    else if (slot.StartsWith("Bump")) m.BumpTexture = file;
                    continue;
                }
                if (!byId.TryGetValue(child, out var co) || !(p is SceneNode pn)) continue;
                switch (co)
                {
                case SceneNode n: pn.children.Add(n); break;
                case Mesh mesh: pn.Mesh = mesh; break;
                case MaterialWrap mw: pn.materials.Add(mw); break;
                case NodeAttribute a: if (!pn.attributes.Any(x => x.Type == a.Type)) pn.attributes.Add(a); break;
                }
            }

            void World(SceneNode n, Matrix4 parent)
            {
                n.World3D = n.Transform3D * parent;
                foreach (var c in n.children) World(c, n.World3D);
            }
            World(scene.RootNode, Matrix4.Identity);
            return scene;
        }

        static string UnitName(double cm)
        {
            if (Math.Abs(cm - 100) < 1e-6) return "Meters";
            if (Math.Abs(cm - 0.1) < 1e-9) return "Millimeters";
            if (Math.Abs(cm - 2.54) < 1e-6) return "Inches";
            if (Math.Abs(cm - 30.48) < 1e-6) return "Feet";
            if (Math.Abs(cm - 160934.4) < 1e-3) return "Miles";
            if (Math.Abs(cm - 1) < 1e-9) return "Centimeters";
            return "Custom";
        }

        static Mesh ReadMesh(AsciiNode g)
        {
            var mesh = new Mesh { isCreated = true };
            var v = g.Child("Vertices")?.Numbers() ?? new double[0];
            mesh.Vertices = Enumerable.Range(0, v.Length / 3).Select(i => new Vector3(v[3 * i], v[3 * i + 1], v[3 * i + 2])).ToArray();
            var idx = g.Child("PolygonVertexIndex")?.Numbers() ?? new double[0];
            var pols = new List<Polygon>(); var cur = new List<int>();
            foreach (var d in idx)
            {
                var i = (int)d;
                // a negative index closes the polygon: the vertex is ~i
                if (i < 0) { cur.Add(~i); pols.Add(new Polygon { Indices = cur.ToArray() }); cur.Clear(); }
                else cur.Add(i);
            }
            mesh.Polygons = pols.ToArray();

            var lm = g.Child("LayerElementMaterial");
            if (lm != null)
            {
                mesh.materialIds = (lm.Child("Materials")?.Numbers() ?? new double[0]).Select(x => (int)x).ToArray();
                mesh.materialsAllSame = lm.Child("MappingInformationType")?.Props.FirstOrDefault() == "AllSame";
            }
            var luv = g.Child("LayerElementUV");
            var uv = luv?.Child("UV")?.Numbers();
            if (uv != null)
            {
                var uvs = Enumerable.Range(0, uv.Length / 2).Select(i => new Vector2(uv[2 * i], uv[2 * i + 1])).ToArray();
                var byVertex = luv.Child("MappingInformationType")?.Props.FirstOrDefault()?.StartsWith("ByVert") == true
                    || luv.Child("MappingInformationType")?.Props.FirstOrDefault() == "ByControlPoint";
                var uvIndex = luv.Child("UVIndex")?.Numbers();
                var corners = new List<Vector2>();
                int c = 0;
                foreach (var p in mesh.Polygons)
                    foreach (var vi in p.Indices)
                    {
                        var k = byVertex ? vi : c;
                        if (uvIndex != null && luv.Child("ReferenceInformationType")?.Props.FirstOrDefault() != "Direct" && k < uvIndex.Length) k = (int)uvIndex[k];
                        corners.Add(k >= 0 && k < uvs.Length ? uvs[k] : default);
                        c++;
                    }
                mesh.cornerUVs = corners.ToArray();
            }
            return mesh;
        }
    }

    /// <summary>One node of the ASCII FBX tree: "Name: prop, prop, ... { children }".</summary>
    class AsciiNode
    {
        public string Name;
        public List<string> Props = new List<string>();
        public List<AsciiNode> Children = new List<AsciiNode>();

        public AsciiNode Child(string name) => Children.FirstOrDefault(c => c.Name == name);

        /// <summary>Numbers of an array node ("*N { a: ... }") or of the node's own properties.</summary>
        public double[] Numbers()
        {
            var src = Child("a")?.Props ?? Props;
            return src.Where(p => !p.StartsWith("*")).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>Numbers of a Properties70 entry (P: "name", "type", "label", "flags", values...).</summary>
        public double[] P70(string name)
        {
            var p = Child("Properties70")?.Children.FirstOrDefault(c => c.Name == "P" && c.Props.Count > 0 && c.Props[0] == name);
            return p?.Props.Skip(4).Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();
        }

        public Vector3 P70Vec(string name, double dflt)
        {
            var v = P70(name);
            return v != null && v.Length >= 3 ? new Vector3(v[0], v[1], v[2]) : new Vector3(dflt, dflt, dflt);
        }

        // token kinds: k key ("Name:"), s string, w word/number, { } , and n newline
        static List<(char kind, string text)> Tokenize(string s)
        {
            var t = new List<(char, string)>();
            for (int i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                if (ch == ';') { while (i < s.Length && s[i] != '\n') i++; t.Add(('n', "")); }
                else if (ch == '\n') t.Add(('n', ""));
                else if (char.IsWhiteSpace(ch)) continue;
                else if (ch == '{' || ch == '}' || ch == ',') t.Add((ch, ch.ToString()));
                else if (ch == '"')
                {
                    var sb = new StringBuilder();
                    for (i++; i < s.Length && s[i] != '"'; i++) sb.Append(s[i]);
                    t.Add(('s', sb.ToString()));
                }
                else
                {
                    int b = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != ',' && s[i] != '{' && s[i] != '}' && s[i] != '"' && s[i] != ':') i++;
                    if (i < s.Length && s[i] == ':') t.Add(('k', s.Substring(b, i - b)));
                    else { t.Add(('w', s.Substring(b, i - b))); i--; }
                }
            }
            return t;
        }

        public static List<AsciiNode> Parse(string text)
        {
            var tokens = Tokenize(text);
            int pos = 0;
            return ParseList(tokens, ref pos);
        }

        static List<AsciiNode> ParseList(List<(char kind, string text)> t, ref int pos)
        {
            var list = new List<AsciiNode>();
            while (pos < t.Count)
            {
                var (kind, text) = t[pos];
                if (kind == '}') { pos++; break; }
                if (kind != 'k') { pos++; continue; }
                var node = new AsciiNode { Name = text };
                pos++;
                bool afterComma = false;
                while (pos < t.Count)
                {
                    var tk = t[pos];
                    if (tk.kind == 'n') { pos++; if (afterComma) continue; break; }
                    if (tk.kind == ',') { afterComma = true; pos++; continue; }
                    if (tk.kind == '{') { pos++; node.Children = ParseList(t, ref pos); break; }
                    if (tk.kind == 'k' || tk.kind == '}') break;
                    node.Props.Add(tk.text); afterComma = false; pos++;
                }
                list.Add(node);
            }
            return list;
        }
    }
}
