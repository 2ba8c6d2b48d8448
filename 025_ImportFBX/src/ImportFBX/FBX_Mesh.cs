/*
 * Converts an FBX mesh into engine mesh data. It builds triangle indices grouped into per-material
 * surfaces, positions and optional texture coordinates, then hands the finished mesh to a
 * callback. When the face count passes the per-mesh limit and every polygon is a triangle, the
 * work is handed to MeshData.SplitMesh. SplitMesh calls back into FillSplittedMesh for each
 * polygon range. CreateNewSurface and MergeNewSurface share the Indexes list and the surface list:
 * a surface spans the faces added since its first_face. skinMaterials gains one material id per
 * surface, in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using FbxWrapper;
using vim;
using vim.Vimexp2;
using vimexp;
using ralveto.db;
using System.IO.MemoryMappedFiles;
using System.IO;
using static ralveto.Utils;
using Guid = vimexp.Guid;

namespace ImportFBX
{
    public class FBX_Mesh : vMesh
    {
        /// <summary>
        /// Keeps the source arrays and material ids so that FillSplittedMesh can read any polygon
        /// range after the constructor returns.
        /// </summary>
        private class FBXMeshSource
        {
            public Mesh fmesh;
            public FbxWrapper.Vector3[] verts;
            public FbxWrapper.Polygon[] pols;
            public Guid FakeId;
            public List<Guid> mat_guids;
        }

        public FBX_Mesh() : base() { }

        /// <summary>
        /// An empty vertex array only logs and returns, so createObjectFunc is never called for
        /// that mesh.
        /// </summary>
        public FBX_Mesh(Mesh fmesh, MeshData meshData, Guid FakeId, List<Guid> mat_guids, bool render_appearance, double maxFarSceneDistSq, Action<vMesh> createObjectFunc)
        {
            var verts = fmesh.Vertices;
            
            if (verts.Length == 0) {
                Log.Write("mesh.numVerts = 0");
                return;
            }
            var splitted_has_uv = true;

            // Meshes with more than 1,000,000 vertices get progress logging, a stopwatch and the
            // memory-mapped texture-coordinate path.
            var is_huge = verts.Length > 1000000;

            // A null resource in a using statement is legal, and nothing is disposed when the mesh
            // is not huge.
            using ( is_huge ? new ralveto.Utils.LogStopwatch("process huge mesh") : null )
            {
                if (is_huge)
                    Log.Write("getting indices...");
                var pols = fmesh.Polygons;
                // With no polygons and a vertex count that divides by 3, each three consecutive
                // vertices form a triangle. For example, 9 vertices give indices 0 to 8 and one
                // surface of 3 faces using FakeId. Without polygons and with a count that does not
                // divide by 3, the other branch adds no indices and no surfaces.
                if (pols.Length == 0 && (verts.Length % 3) == 0)
                {
                    Indexes.Capacity = verts.Length;
                
                    for (var i = 0; i < verts.Length; i++) {
                        Indexes.Add((uint)i);
                    }

                    meshData.skinMaterials.Add(FakeId);


                    var s = new SurfaceDef();
                    s.first_face = 0;
                    s.face_count = this.Indexes.Count / 3;
                    data.surfaces.Add(s);
                }

                else
                {



                    uint totalNumIndexes = 0;
                
                    foreach (var polygon in pols) {

                        var arrayLen = (uint)polygon.Indices.Length;


                        // Accumulation stops once the counted faces exceed the limit. The total is
                        // therefore only exact when it stays within the limit, and otherwise it
                        // just marks the overflow and sizes the capacity.
                        if (totalNumIndexes / 3 <= MeshData.maxFacesPerMesh) {
                            totalNumIndexes += arrayLen;
                        }
                        
                        // Any polygon that is not a triangle turns splitting off for the whole
                        // mesh, which is then built as one mesh however large it is.
                        if ( arrayLen != 3 ) {
                            if ( splitted_has_uv ) {
                                Log.WriteOnce("ACHTUNG!!! polygon.Indices.Length != 3. Splitting disabled");
                                splitted_has_uv = false;
                            }
                        }
                    }



                    if (splitted_has_uv && totalNumIndexes / 3 > MeshData.maxFacesPerMesh)
                    {

                        var meshSrc = new FBXMeshSource() {FakeId = FakeId, fmesh = fmesh, mat_guids = mat_guids, pols = pols, verts = verts};

                        // The progress callback reports each message and returns the cancel flag,
                        // so a cancel can stop the split.
                        meshData.SplitMesh<FBX_Mesh>(pols.Length, meshSrc, render_appearance, maxFarSceneDistSq, createObjectFunc, (msg) => {
                            vizFBX_Loader.pb.SetInfo(msg, false);
                            return vizFBX_Loader.pb.isCanceled;
                        }
                        );
                        // The split path returns before positions are added and before
                        // createObjectFunc runs on this instance. Only the split parts reach the
                        // callback.
                        return;

                    }
                    else
                    {
                        Indexes.Capacity = (int)totalNumIndexes;

                        for (var polygonInd = 0; polygonInd < pols.Length; polygonInd++)
                        {
                            var polygon = pols[polygonInd];
                            var matInd = fmesh.GetMaterialId((int)polygonInd);
                            // Clamps the material id into the list's range. With 3 materials, 5
                            // becomes 2 and -1 becomes 0. With an empty list the result is -1, but
                            // that value is never used as an index, because both the merge test
                            // and CreateNewSurface check Count first.
                            matInd = matInd < 0 ? 0 : matInd > mat_guids.Count - 1 ? mat_guids.Count - 1 : matInd;


                            if (polygonInd == 0)
                            {
                                CreateNewSurface(matInd, mat_guids, FakeId, meshData, polygon);
                            }
                            else // same as creation of new surface because we include different materials as well in the surface
                            {
                                // Consecutive polygons that share a material extend the current
                                // surface, and a material change starts a new one. With no
                                // materials, everything merges into the first FakeId surface.
                                if (mat_guids.Count == 0 || mat_guids[matInd] == meshData.skinMaterials.Last())
                                {
                                    MergeNewSurface(polygon);
                                }
                                else
                                {
                                    CreateNewSurface(matInd, mat_guids, FakeId, meshData, polygon);
                                }
                            }
                        }
                    }
                    
                }

                if (is_huge)
                    Log.Write($"getting {verts.Length} verts...");
                // Positions are stored in source order, so the polygon indices written above refer
                // to them directly.
                GrowPositions(verts.Length);

                foreach (var v in verts)
                    AddPoint(v.X, v.Y, v.Z, true);

                if (render_appearance)
                {
                    if (is_huge)
                        Log.Write("getting texCoords...");
                    // Called with null destinations and an end of -1, the result is used as the
                    // total texture-coordinate count.
                    var num_tc = fmesh.GetTexCoords(null, null, 0, -1);

                    void SetData()
                    {
                        // The guard keeps num_tc * 2 within int range for the capacity and the
                        // element count below.
                        if (num_tc > int.MaxValue / 2)
                        {
                            Log.Write("num tc more than int.MaxValue/2");
                            throw new ArgumentException("num tc more than int.MaxValue/2");
                        }
                        // Two values are reserved per texture coordinate.
                        UV0.Capacity = (int)num_tc * 2;
                        fmesh.GetTexCoords(UV0, null, 0, -1);
                    }


                


                    
                    // The in-memory path is used when there are no coordinates, when the mesh is
                    // not huge, or when the skip flag is set.
                    if ( num_tc <= 0 || !is_huge || GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.ImportFBX_SkipMMAP))
                        SetData();
                    else
                    {
                        Log.Write("use memory map");

                        try
                        {

                            // Two values of 4 bytes are stored per coordinate. For example, 1,000
                            // coordinates give a length of 8,000 bytes and a num of 2,000.
                            var ms = new MMF_Storage()
                            {
                                offset = 0,
                                length = 4 * num_tc * 2,
                                num = (int)num_tc * 2,
                                filePath = Path.GetTempFileName()
                            };
                            // The file from GetTempFileName starts empty, and passing ms.length as
                            // the capacity makes the file at least that large.
                            using (var mmf = MemoryMappedFile.CreateFromFile(ms.filePath, FileMode.Open, ms.MapName, ms.length))
                            using (var view_accessor = mmf.CreateViewAccessor(ms.offset, ms.length))
                            {
                                fmesh.GetTexCoords(null, view_accessor, 0, -1);
                                if (is_huge)
                                    Log.Write("flushing mmap file...");
                                view_accessor.Flush();
                            }

                            // On success the coordinates live in the temp file, and uvStorage
                            // describes where they are.
                            uvStorage = ms;
                        } catch (Exception e)
                        {
                            Log.WriteError("createing uvStorage", e);
                            Log.Write("try to fill uv in memory..");
                            SetData();
                        }

                    }
                }

                CheckFarMesh(maxFarSceneDistSq);

                if (is_huge)
                    Log.Write("compute guid...");
                CalculateGuid();

                // The mesh is handed to the caller only after its bounds check and guid are
                // computed.
                createObjectFunc(this);
            }
        }



        /// <summary>
        /// Fills one split part with polygons [start_poly, start_poly + num_polys) and uses the
        /// same surface grouping rules as the constructor. The first polygon of the range always
        /// opens a new surface.
        /// </summary>
        protected override bool FillSplittedMesh(object meshSrc, MeshSplitInfo msi, bool render_appearance, bool async)
        {
            var startPoly = msi.start_poly;
            var numPolys = msi.num_polys;
            var strokesData = msi.meshData;
            var endPoly = startPoly + numPolys;
            // Three entries are reserved per polygon, which is exact only because splitting is
            // allowed only for all-triangle meshes.
            Indexes.Capacity = (int)numPolys * 3;

            var msrc = meshSrc as FBXMeshSource;


            var pols = msrc.pols;
            var FakeId = msrc.FakeId;
            var mat_guids = msrc.mat_guids;
            var verts = msrc.verts;
            

            for (var polygonInd = startPoly; polygonInd < endPoly; polygonInd++)
            {
                var polygon = pols[polygonInd];

                var matInd = msrc.fmesh.GetMaterialId((int)polygonInd);
                matInd = matInd < 0 ? 0 : matInd > mat_guids.Count - 1 ? mat_guids.Count - 1 : matInd;


                if (polygonInd == startPoly)
                {
                    CreateNewSurface(matInd, mat_guids, FakeId, strokesData, polygon);
                }
                else // same as creation of new surface because we include different materials as well in the surface
                {
                    if (mat_guids.Count == 0 || mat_guids[matInd] == strokesData.skinMaterials.Last())
                    {
                        MergeNewSurface(polygon);
                    }
                    else
                    {
                        CreateNewSurface(matInd, mat_guids, FakeId, strokesData, polygon);
                    }
                }

                // Each polygon corner adds its own point, in polygon order, so vertices shared
                // between polygons are repeated in the part.
                foreach (var vid in polygon.Indices)
                {
                    var v = verts[vid];
                    AddPoint(v.X, v.Y, v.Z, false);
                }
            }
    

            if (render_appearance)
            {
                // Texture coordinates are read for the same polygon range as the positions.
                msrc.fmesh.GetTexCoords(UV0, null, startPoly, endPoly);
            }


            // The index list built while grouping surfaces is cleared before returning, while the
            // surface records are kept.
            Indexes.Clear();

            return true;

        }

        /// <summary>
        /// Appends one material id to skinMaterials (or FakeId when there are no materials) and
        /// opens a surface at the current face count. It fan-triangulates the polygon from its
        /// first corner: a polygon with n corners gives n - 2 triangles. For example, quad a,b,c,d
        /// gives (a,b,c) and (a,c,d).
        /// </summary>
        public void CreateNewSurface(int matIdx, List<Guid> mat_guids, Guid FakeId, MeshData meshData, FbxWrapper.Polygon polygon, bool noIndices = false)
        {
            if (mat_guids.Count > 0)
            {
                meshData.skinMaterials.Add(mat_guids[matIdx]);
            }
            else
            {
                meshData.skinMaterials.Add(FakeId);
            }

            var s = new SurfaceDef();
            s.first_face = (int)this.Indexes.Count / 3;

            if (!noIndices) {
                for (var i = 0; i < polygon.Indices.Length - 2; i++) {
                    Indexes.Add((uint)polygon.Indices[0]);
                    Indexes.Add((uint)polygon.Indices[i + 1]);
                    Indexes.Add((uint)polygon.Indices[i + 2]);
                }
            }

            // The face count covers only the triangles added since first_face. With noIndices set,
            // it is 0.
            s.face_count = this.Indexes.Count / 3 - s.first_face;
            data.surfaces.Add(s);


        }

        /// <summary>
        /// Fan-triangulates into the last surface and updates that surface's face count, so at
        /// least one surface must already exist.
        /// </summary>
        public void MergeNewSurface(FbxWrapper.Polygon polygon, bool noIndices = false)
        {
            if (!noIndices)
            {
                for (var i = 0; i < polygon.Indices.Length - 2; i++)
                {
                    Indexes.Add((uint)polygon.Indices[0]);
                    Indexes.Add((uint)polygon.Indices[i + 1]);
                    Indexes.Add((uint)polygon.Indices[i + 2]);
                }
            }
            
            // With first_face 10 and 36 indices, the count becomes 36/3 - 10 = 2.
            data.surfaces.Last().face_count = this.Indexes.Count / 3 - data.surfaces.Last().first_face;
        }



    }
}
