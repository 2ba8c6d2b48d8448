// Stand-in for the geometry calls of the native IFC engine's .NET wrapper (IfcEngine.Engine) that 031 calls:
// the body of a product (IfcProductDefinitionShape > IfcShapeRepresentation items: IfcTriangulatedFaceSet,
// IfcFacetedBrep / IfcClosedShell of IfcPolyLoop faces, IfcMappedItem with its IfcRepresentationMap and
// IfcCartesianTransformationOperator3D) placed by the product's IfcLocalPlacement chain, as a vertex buffer
// of 10 doubles a vertex (position, normal, 4 zeros) and an index buffer of triangles, one conceptual face
// per representation item. Curved solids (extrusions, booleans, ...) give no triangles in this stand-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IfcEngine
{
    public static partial class Engine
    {
        static double[] Identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };

        // 3x4 row-major: rows are the world X, Y, Z of the local point (columns: local X axis, Y axis, Z axis, origin).
        static double[] Mul(double[] a, double[] b)
        {
            var r = new double[12];
            for (var row = 0; row < 3; row++)
            {
                for (var col = 0; col < 4; col++)
                    r[row * 4 + col] = a[row * 4] * b[col] + a[row * 4 + 1] * b[4 + col] + a[row * 4 + 2] * b[8 + col];
                r[row * 4 + 3] += a[row * 4 + 3];
            }
            return r;
        }

        static double[] Apply(double[] m, double x, double y, double z) => new[]
        {
            m[0] * x + m[1] * y + m[2] * z + m[3], m[4] * x + m[5] * y + m[6] * z + m[7], m[8] * x + m[9] * y + m[10] * z + m[11]
        };

        static List<double> Numbers(ReadModel m, object v) => (v as List<object>)?.Select(x => x is Typed t ? t.Value : x).Select(x => x is double d ? d : x is long l ? l : 0).ToList() ?? new List<double>();

        static double[] Vec(ReadInstance i, string attr, double[] fallback)
        {
            var r = Ref(i.Model, Attr(i, attr, out _));
            var n = r == null ? null : Numbers(i.Model, Attr(r, r.Entity == "IFCDIRECTION" ? "DirectionRatios" : "Coordinates", out _));
            if (n == null || n.Count == 0) return fallback;
            while (n.Count < 3) n.Add(0);
            return n.ToArray();
        }

        static double[] Norm(double[] v) { var l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]); return l == 0 ? v : new[] { v[0] / l, v[1] / l, v[2] / l }; }

        static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        static double[] Axis2Placement(ReadInstance p)
        {
            if (p == null) return Identity();
            var o = Vec(p, "Location", new double[] { 0, 0, 0 });
            var z = Norm(Vec(p, "Axis", new double[] { 0, 0, 1 }));
            var x = Norm(Vec(p, "RefDirection", new double[] { 1, 0, 0 }));
            var y = Norm(Cross(z, x));
            x = Cross(y, z);
            return new[] { x[0], y[0], z[0], o[0], x[1], y[1], z[1], o[1], x[2], y[2], z[2], o[2] };
        }

        static double[] LocalPlacement(ReadInstance lp, int depth = 0)
        {
            if (lp == null || depth > 64) return Identity();
            var parent = LocalPlacement(Ref(lp.Model, Attr(lp, "PlacementRelTo", out _)), depth + 1);
            return Mul(parent, Axis2Placement(Ref(lp.Model, Attr(lp, "RelativePlacement", out _))));
        }

        static double[] Placement(ReadInstance product) => product == null ? Identity() : LocalPlacement(Ref(product.Model, Attr(product, "ObjectPlacement", out _)));

        static double[] TransformOperator(ReadInstance t)
        {
            if (t == null) return Identity();
            var x = Norm(Vec(t, "Axis1", new double[] { 1, 0, 0 }));
            var y = Norm(Vec(t, "Axis2", new double[] { 0, 1, 0 }));
            var z = Norm(Vec(t, "Axis3", Cross(x, y)));
            var o = Vec(t, "LocalOrigin", new double[] { 0, 0, 0 });
            double S(string a, double f) { var v = Attr(t, a, out _); return v is double d ? d : v is long l ? l : f; }
            var sx = S("Scale", 1); var sy = S("Scale2", sx); var sz = S("Scale3", sx);
            return new[] { x[0] * sx, y[0] * sy, z[0] * sz, o[0], x[1] * sx, y[1] * sy, z[1] * sz, o[1], x[2] * sx, y[2] * sy, z[2] * sz, o[2] };
        }

        static void AddItem(Mesh mesh, ReadInstance item, double[] transform, int depth = 0)
        {
            if (item == null || depth > 16) return;
            var m = item.Model;
            var start = mesh.Indices.Count;
            void Polygon(IList<double[]> points)
            {
                if (points.Count < 3) return;
                var first = mesh.Vertices.Count / 10;
                var n = Norm(Cross(Sub(points[1], points[0]), Sub(points[2], points[0])));
                foreach (var p in points) mesh.Vertices.AddRange(new[] { p[0], p[1], p[2], n[0], n[1], n[2], 0, 0, 0, 0 });
                for (var k = 1; k + 1 < points.Count; k++) mesh.Indices.AddRange(new[] { first, first + k, first + k + 1 });
            }
            switch (item.Entity)
            {
                case "IFCTRIANGULATEDFACESET":
                    var coords = (Attr(Ref(m, Attr(item, "Coordinates", out _)), "CoordList", out _) as List<object>)?.Select(c => Numbers(m, c)).ToList() ?? new List<List<double>>();
                    foreach (var tri in (Attr(item, "CoordIndex", out _) as List<object>) ?? new List<object>())
                    {
                        var idx = Numbers(m, tri).Select(i => (int)i - 1).Where(i => i >= 0 && i < coords.Count).ToList();
                        if (idx.Count == 3) Polygon(idx.Select(i => Apply(transform, coords[i][0], coords[i][1], coords[i].Count > 2 ? coords[i][2] : 0)).ToList());
                    }
                    break;
                case "IFCFACETEDBREP":
                    AddItem(mesh, Ref(m, Attr(item, "Outer", out _)), transform, depth + 1);
                    return;
                case "IFCCLOSEDSHELL":
                case "IFCOPENSHELL":
                    foreach (var f in (Attr(item, "CfsFaces", out _) as List<object>) ?? new List<object>())
                        foreach (var b in (Attr(Ref(m, f), "Bounds", out _) as List<object>) ?? new List<object>())
                        {
                            var loop = Ref(m, Attr(Ref(m, b), "Bound", out _));
                            var pts = ((Attr(loop, "Polygon", out _) as List<object>) ?? new List<object>())
                                .Select(p => Numbers(m, Attr(Ref(m, p), "Coordinates", out _))).Where(p => p.Count >= 2)
                                .Select(p => Apply(transform, p[0], p[1], p.Count > 2 ? p[2] : 0)).ToList();
                            Polygon(pts);
                        }
                    break;
                case "IFCMAPPEDITEM":
                    var map = Ref(m, Attr(item, "MappingSource", out _));
                    var t = Mul(transform, Mul(TransformOperator(Ref(m, Attr(item, "MappingTarget", out _))), Axis2Placement(Ref(m, Attr(map, "MappingOrigin", out _)))));
                    foreach (var i in (Attr(Ref(m, Attr(map, "MappedRepresentation", out _)), "Items", out _) as List<object>) ?? new List<object>())
                        AddItem(mesh, Ref(m, i), t, depth + 1);
                    return;
                default:
                    return;
            }
            if (mesh.Indices.Count > start) mesh.Faces.Add((start, mesh.Indices.Count - start));
        }

        static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        static Mesh MeshOf(IntPtr instance)
        {
            var inst = Get<ReadInstance>(instance);
            if (inst == null) return new Mesh();
            var m = inst.Model;
            lock (m.Meshes)
            {
                if (m.Meshes.TryGetValue(instance, out var cached)) return cached;
                var mesh = new Mesh();
                var transform = Placement(inst);
                foreach (var rep in (Attr(Ref(m, Attr(inst, "Representation", out _)), "Representations", out _) as List<object>) ?? new List<object>())
                {
                    var r = Ref(m, rep);
                    var id = Attr(r, "RepresentationIdentifier", out _) as string;
                    if (id != null && id != "Body") continue;
                    foreach (var item in (Attr(r, "Items", out _) as List<object>) ?? new List<object>())
                        AddItem(mesh, Ref(m, item), transform);
                }
                return m.Meshes[instance] = mesh;
            }
        }

        /// <summary>Tessellates the instance: vertex count, index count and transformation count (1).</summary>
        public static void CalculateInstance(IntPtr instance, ref long vertexCount, ref long indexCount, ref long transformationCount)
        {
            var mesh = MeshOf(instance);
            vertexCount = mesh.Vertices.Count / 10;
            indexCount = mesh.Indices.Count;
            transformationCount = 1;
        }

        public static long getConceptualFaceCnt(IntPtr instance) => MeshOf(instance).Faces.Count;

        public static IntPtr getConceptualFaceEx(IntPtr instance, long index, ref long startIndexTriangles, ref long noIndicesTriangles,
            ref long startIndexLines, ref long noIndicesLines, ref long startIndexPoints, ref long noIndicesPoints,
            ref long startIndexFacePolygons, ref long noIndicesFacePolygons, ref long startIndexConceptualFacePolygons, ref long noIndicesConceptualFacePolygons)
        {
            var faces = MeshOf(instance).Faces;
            if (index < 0 || index >= faces.Count) return IntPtr.Zero;
            startIndexTriangles = faces[(int)index].start;
            noIndicesTriangles = faces[(int)index].count;
            startIndexLines = noIndicesLines = startIndexPoints = noIndicesPoints = 0;
            startIndexFacePolygons = noIndicesFacePolygons = startIndexConceptualFacePolygons = noIndicesConceptualFacePolygons = 0;
            return new IntPtr(index + 1);
        }

        public static void UpdateInstanceVertexBuffer(IntPtr owlInstance, double[] vertexBuffer)
        {
            var v = MeshOf(owlInstance).Vertices;
            v.CopyTo(0, vertexBuffer, 0, Math.Min(v.Count, vertexBuffer.Length));
        }

        /// <summary>Vertices offset .. offset+size-1 (10 doubles each) into the buffer.</summary>
        public static void UpdateInstanceVertexBufferTrimmed(IntPtr owlInstance, double[] vertexBuffer, long offset, long size)
        {
            var v = MeshOf(owlInstance).Vertices;
            var from = (int)Math.Min(offset * 10, v.Count);
            v.CopyTo(from, vertexBuffer, 0, (int)Math.Min(Math.Min(size * 10, v.Count - from), vertexBuffer.Length));
        }

        public static void UpdateInstanceIndexBuffer(IntPtr owlInstance, int[] indexBuffer)
        {
            var i = MeshOf(owlInstance).Indices;
            i.CopyTo(0, indexBuffer, 0, Math.Min(i.Count, indexBuffer.Length));
        }
    }
}
